/*
 * Caches one instance per settings type, read from its JSON file on first Load or created new when
 * the file is absent. Save writes that same cached instance back, so edits made to a loaded object
 * are what gets saved.
 */
using System.Text.Json;
using Application.TORRALIX.Common.Config;

namespace Application.TORRALIX.Common;

/// <summary>
/// Loads each settings type once, from its file or new when the file is absent, and saves it.
/// </summary>
public sealed class ApplicationSettingsService
{
    private static readonly JsonSerializerOptions s_options = new() { WriteIndented = true };
    /// <summary>
    /// Keyed by the settings type; every Load&lt;T&gt; of a type returns the same object.
    /// </summary>
    private readonly Dictionary<Type, SettingsBase> m_settings = new();

    public T Load<T>() where T : SettingsBase, new()
    {
        lock (m_settings)
        {
            // Under the lock, two first loads running at once read the file only once.
            if (!m_settings.TryGetValue(typeof(T), out var settings))
            {
                var path = new T().GetSettingsFilePath();
                settings = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), s_options)! : new T();
                m_settings[typeof(T)] = settings;
            }
            return (T)settings;
        }
    }

    public void Save<T>() where T : SettingsBase, new()
    {
        var settings = Load<T>();
        var path = settings.GetSettingsFilePath();
        // Creates the Settings folder, which does not exist before the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, s_options));
    }
}
