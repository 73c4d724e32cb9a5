namespace Application.TORRALIX.Common.Config;

/// <summary>
/// Base of the settings types, each kept as JSON in Settings/&lt;type name&gt;.json beside the program.
/// </summary>
public abstract class SettingsBase
{
    public string GetSettingsFilePath() => Path.Combine(AppContext.BaseDirectory, "Settings", GetType().Name + ".json");
}
