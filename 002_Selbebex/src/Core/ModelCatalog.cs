using System.IO;
using System.Text.Json;

namespace Selbebex.Core;

/// <summary>
/// Catalog row for a downloadable whisper.cpp ggml model, as listed in models.json.
/// </summary>
public sealed record ModelEntry(
    string Id,
    string DisplayName,
    int SizeMB,
    string Url,
    string Language,
    bool Default,
    bool RequiresPro = false);

/// <summary>
/// Loads the model catalog from models.json, falling back to a built-in list.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// Case-insensitive so lower-camel JSON keys such as "id" or "sizeMB" bind to the record's
    /// PascalCase parameters.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static List<ModelEntry>? _cached;

    public static IReadOnlyList<ModelEntry> All
    {
        get
        {
            // Loaded once on first access and reused for the process lifetime, so edits to
            // models.json need a restart to show up.
            if (_cached is not null) return _cached;
            _cached = Load();
            return _cached;
        }
    }

    public static ModelEntry? FindById(string id) =>
        All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Load never returns an empty list, so First() has an entry to fall back on when no row is
    /// flagged Default.
    /// </summary>
    public static ModelEntry DefaultModel =>
        All.FirstOrDefault(m => m.Default) ?? All.First();

    /// <summary>
    /// The id is used verbatim as the file name, so "ggml-base.en" maps to "ggml-base.en.bin".
    /// </summary>
    public static string PathFor(string modelId) =>
        Path.Combine(AppPaths.ModelsDir, modelId + ".bin");

    public static bool IsDownloaded(string modelId) =>
        File.Exists(PathFor(modelId));

    /// <summary>
    /// True when this model can only transcribe English (catalog entry language is "en",
    /// or, for models not in the catalog, the id ends in .en). Used to force language=en
    /// so it does not waste time auto-detecting per audio clip.
    /// </summary>
    public static bool IsEnglishOnly(string modelId)
    {
        // A blank id is never treated as English-only.
        if (string.IsNullOrWhiteSpace(modelId)) return false;
        var entry = FindById(modelId);
        // A catalog row's Language wins over the id suffix, so a listed model is never judged by
        // its name.
        if (entry is not null)
            return string.Equals(entry.Language, "en", StringComparison.OrdinalIgnoreCase);
        return modelId.EndsWith(".en", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every downloaded <c>{id}.bin</c> in <see cref="AppPaths.ModelsDir"/>, whether or not it appears in models.json.
    /// Allows testing or loading any file you copied there (e.g. experimental ggml weights).
    /// </summary>
    public static IEnumerable<string> ListDownloadedFiles()
    {
        // A missing models folder yields an empty sequence instead of throwing.
        if (!Directory.Exists(AppPaths.ModelsDir)) yield break;
        foreach (var path in Directory.EnumerateFiles(AppPaths.ModelsDir, "*.bin"))
            yield return path;
    }

    private static List<ModelEntry> Load()
    {
        // Probe a few likely locations next to the executable.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "models.json"),
            Path.Combine(AppContext.BaseDirectory, "shared", "models.json"),
        };

        // Walk up from the exe folder so development builds still find the repo's shared/models.json.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Depth 0 is the exe folder itself, so eight folders are probed, stopping early at the
        // root.
        for (var depth = 0; depth < 8 && dir is not null; depth++, dir = dir.Parent)
            candidates.Add(Path.Combine(dir.FullName, "shared", "models.json"));

        foreach (var path in candidates)
        {
            try
            {
                // Candidates are tried in order and the first one that parses to a non-empty list
                // wins.
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A file without a "models" array, or with an empty one, is skipped rather than
                // accepted.
                if (!doc.RootElement.TryGetProperty("models", out var modelsEl)) continue;
                var items = JsonSerializer.Deserialize<List<ModelEntry>>(modelsEl.GetRawText(), _opts);
                if (items is { Count: > 0 })
                {
                    Log.Info("Loaded {0} models from {1}", items.Count, path);
                    return items;
                }
            }
            catch (Exception ex)
            {
                // Unreadable or malformed files are only logged, so one bad candidate never blocks
                // later ones.
                Log.Warn("Failed to read model catalog at {0}: {1}", path, ex.Message);
            }
        }

        Log.Warn("Falling back to embedded model catalog");
        // Built-in list keeps the catalog non-empty and marks exactly one Default.
        return new List<ModelEntry>
        {
            new("ggml-tiny.en",   "Tiny (English)",        75, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.en.bin",        "en",   false, false),
            new("ggml-base.en",   "Base (English)",       142, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.en.bin",        "en",   true,  false),
            new("ggml-small.en",  "Small (English)",      466, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.en.bin",       "en",   false, false),
            new("ggml-medium.en", "Medium (English)",    1500, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium.en.bin",      "en",   false, true),
            new("ggml-base",      "Base (multilingual)",  142, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin",           "auto", false, false),
            new("ggml-small",     "Small (multilingual)", 466, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin",          "auto", false, false),
            new("ggml-large-v3-turbo", "Large v3 Turbo (multilingual)", 1620, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo.bin", "auto", false, true),
        };
    }
}
