/*
 * Reads and writes AppSettings as indented JSON, with enums stored as names. Loading turns a
 * missing file, a null result or a JSON, IO or access error into default settings tagged with a
 * source and, for failures, a warning; only a successful read is passed through Normalized. Saving
 * writes a temporary sibling file and moves it over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbebex.Core.Settings;

public sealed record LoadedSettings(AppSettings Settings, SettingsSource Source, string? Warning = null);

/// <summary>
/// Settings persistence.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static LoadedSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new LoadedSettings(new AppSettings(), SettingsSource.Missing);
            }

            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json);
            if (settings is null)
            {
                // A file containing the JSON literal null deserializes to null rather than
                // throwing.
                return new LoadedSettings(new AppSettings(), SettingsSource.CorruptFellBack, "file deserialized to null");
            }

            return new LoadedSettings(settings.Normalized(), SettingsSource.Loaded);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new LoadedSettings(new AppSettings(), SettingsSource.CorruptFellBack, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    public static void Save(string path, AppSettings settings)
    {
        // GetFullPath gives a bare file name a directory; GetDirectoryName would otherwise return
        // an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        // Atomic replace so a crash mid-write never corrupts the live file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
