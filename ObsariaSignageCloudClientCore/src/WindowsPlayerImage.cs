namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The cheap "is this really a managed player image" test: MZ + 'PE\0\0' magic, then
/// managed-ness from the optional-header data directory 14 (CLR), size != 0, followed by a product
/// version comparison.</summary>
public static class WindowsPlayerImage
{
    /// <summary>Read prefix per file: the PE headers sit within the first 4 KB.</summary>
    public const int PrefixBytes = 4096;

    public const string NotPe = "image_not_pe";
    public const string NotManaged = "image_not_managed_player";
    public const string VersionUnreadable = "image_version_unreadable";
    public const string VersionMismatch = "image_version_mismatch";

    /// <summary>prefix: the first PrefixBytes; productVersion: FileVersionInfo.ProductVersion or null;
    /// expectedVersion: the offered version. Null = launchable MAGIC+VERSION pass.</summary>
    public static string? RefusalFor(byte[]? prefix, string? productVersion, string expectedVersion)
    {
        string? imageRefusal = ImageRefusal(prefix);
        if (imageRefusal is not null)
        {
            return imageRefusal;
        }
        return VersionRefusal(productVersion, expectedVersion);
    }

    /// <summary>The folder layout: the player exe must be a PE and the app host (dll) a MANAGED PE;
    /// the version is checked against the exe's ProductVersion.</summary>
    public static string? FolderRefusalFor(byte[]? exePrefix, string? exeProductVersion, byte[]? dllPrefix, string expectedVersion)
    {
        // A folder with NO player exe is refused as not a PE too.
        string? exeRefusal = ImageRefusal(exePrefix);
        // A dll-less style exe that is PE but not managed is accepted, since the managed check
        // applies to the dll; any other exe refusal ends the check.
        if (exeRefusal is not null and not NotManaged)
        {
            return exeRefusal;
        }
        string? dllRefusal = ImageRefusal(dllPrefix);
        if (dllRefusal is not null)
        {
            // Every dll failure other than not-a-PE is reported as not-managed.
            return dllRefusal == NotPe ? NotPe : NotManaged;
        }
        return VersionRefusal(exeProductVersion, expectedVersion);
    }

    private static string? VersionRefusal(string? productVersion, string expectedVersion)
    {
        string? trimmed = productVersion?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return VersionUnreadable;
        }
        // Versions are compared after trimming and ignoring case only; "1.2" and "1.2.0" count as
        // a mismatch.
        return string.Equals(trimmed, expectedVersion.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null : VersionMismatch;
    }

    private static string? ImageRefusal(byte[]? prefix)
    {
        // 64 bytes is the smallest prefix that holds the DOS header, including the e_lfanew field
        // at 0x3C.
        if (prefix is null || prefix.Length < 64 || prefix[0] != (byte)'M' || prefix[1] != (byte)'Z')
        {
            return NotPe;
        }
        int lfanew = BitConverter.ToInt32(prefix, 0x3C);
        // Keeping at least 256 bytes after e_lfanew makes the reads below stay inside the prefix.
        // The CLR directory entry ends at most at lfanew + 24 + 112 + 120 = lfanew + 256 for
        // PE32+.
        if (lfanew < 64 || lfanew > prefix.Length - 256)
        {
            return NotPe;
        }
        if (prefix[lfanew] != (byte)'P' || prefix[lfanew + 1] != (byte)'E' || prefix[lfanew + 2] != 0 || prefix[lfanew + 3] != 0)
        {
            return NotPe;
        }
        // COFF header (20 bytes) → optional header: PE32 (0x10B) data dirs at 96, PE32+ (0x20B) at 112.
        int optionalOffset = lfanew + 24;
        ushort magic = BitConverter.ToUInt16(prefix, optionalOffset);
        int dataDirsOffset = magic switch
        {
            0x10B => optionalOffset + 96,
            0x20B => optionalOffset + 112,
            _ => -1,
        };
        if (dataDirsOffset < 0)
        {
            return NotPe;
        }
        int clrRva = BitConverter.ToInt32(prefix, dataDirsOffset + 14 * 8);
        int clrSize = BitConverter.ToInt32(prefix, dataDirsOffset + 14 * 8 + 4);
        // Both the RVA and the size of directory 14 must be non-zero to count as managed.
        return clrRva != 0 && clrSize != 0 ? null : NotManaged;
    }
}
