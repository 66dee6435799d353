namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>The units a forecast is asked for and reported in.</summary>
public enum WeatherUnits
{
    Metric,
    Imperial,
}

/// <summary>What a weather zone shows besides the current conditions.</summary>
public enum WeatherStyle
{
    /// <summary>The current conditions only.</summary>
    Current,

    /// <summary>The next hours.</summary>
    Hourly,

    /// <summary>The next days.</summary>
    Daily,
}

/// <summary>A forecast request: a place in microdegrees and the units.</summary>
public sealed record WeatherQuery(int LatE6, int LonE6, WeatherUnits Units);

/// <summary>The conditions now; <see cref="WeatherCode"/> is the WMO code the source reports.</summary>
public sealed record CurrentWeather(double Temperature, double ApparentTemperature, int WeatherCode, bool IsDay)
{
    public WeatherCondition Condition => WeatherConditions.FromWmo(WeatherCode);
}

/// <summary>One day's forecast.</summary>
public sealed record DailyForecast(DateOnly Date, int WeatherCode, double High, double Low, int? PrecipitationChance)
{
    public WeatherCondition Condition => WeatherConditions.FromWmo(WeatherCode);
}

/// <summary>One hour's forecast, in the source's local time.</summary>
public sealed record HourlyForecast(DateTime Time, double Temperature, int WeatherCode, bool IsDay, int? PrecipitationChance)
{
    public WeatherCondition Condition => WeatherConditions.FromWmo(WeatherCode);
}

/// <summary>The conditions the palette and the icons distinguish.</summary>
public enum WeatherCondition
{
    Clear,
    PartlyCloudy,
    Cloudy,
    Fog,
    Rain,
    Snow,
    Storm,
}

/// <summary>WMO 4677 weather interpretation codes, as Open-Meteo reports them.</summary>
public static class WeatherConditions
{
    public static WeatherCondition FromWmo(int code) => code switch
    {
        0 or 1 => WeatherCondition.Clear,
        2 => WeatherCondition.PartlyCloudy,
        3 => WeatherCondition.Cloudy,
        45 or 48 => WeatherCondition.Fog,
        >= 51 and <= 67 or >= 80 and <= 82 => WeatherCondition.Rain,
        >= 71 and <= 77 or 85 or 86 => WeatherCondition.Snow,
        >= 95 => WeatherCondition.Storm,
        _ => WeatherCondition.Cloudy,
    };
}

/// <summary>The face a text op asks for: display numerals or body text.</summary>
public enum SceneFont
{
    Numeric,
    Body,
}

/// <summary>How a text op's X anchors the line.</summary>
public enum SceneAlign
{
    Left,
    Center,
    Right,
}

/// <summary>Where forecasts come from.</summary>
public interface IWeatherSource
{
    Task<WeatherSnapshot> FetchAsync(WeatherQuery query, CancellationToken ct);
}
