using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbebex.Core.Api;

/// <summary>Per-call transcription options. All optional.</summary>
public sealed record TranscribeOptions(
    string? Language = null,
    string? Prompt = null,
    string? AudioRmsBucket = null,
    string? RequestKey = null,
    string? DictationId = null,
    int? ChunkIndex = null);
