namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// The process wiring: the painter the client builds from its shared service. Null until then, and after
/// teardown.
/// </summary>
internal static class WeatherRuntime
{
    /// <summary>
    /// Set and cleared by the client, so callers must handle null.
    /// </summary>
    public static WeatherPainter? Painter { get; set; }
}
