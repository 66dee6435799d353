namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>Whether the consent screen must be shown.</summary>
public enum TermsDecision
{
    MustShow,
    Skip,
}

/// <summary>How the terms gate ended.</summary>
public enum TermsOutcome
{
    AlreadyAccepted,
    Declined,
    Accepted,

    /// <summary>Accepted, but the record could not be written: the screen asks again next start.</summary>
    AcceptedNotSaved,
}
