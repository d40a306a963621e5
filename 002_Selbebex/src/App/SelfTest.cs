using System.IO;
using Selbebex.App.Audio;
using Selbebex.Core.Config;
using Selbebex.Core.Diagnostics;

namespace Selbebex.App;

/// <summary>
/// <c>--selftest</c>: verifies the shipped payload with no network, no mic and no UI — the
/// environment is usable and the bundled AAC encoder produces a server-parseable file. Runs
/// before the single-instance lock and the app log; its lines go to their own log in the temp
/// folder. Exit code 0 only when every check passes, 1 otherwise.
/// </summary>
internal static class SelfTest
{
    private const int SampleRate = 16000;
    private static readonly TimeSpan ToneLength = TimeSpan.FromSeconds(2);
    private const double DurationTolerance = 0.25;

    public static int Run(string[] args, AppEnvironment env, AppEnvironment buildDefault)
    {
        try
        {
            using var log = new Log(Path.Combine(Path.GetTempPath(), "selbebex-selftest.log"));
            log.Line($"Selbebex {EntryPoint.AppVersion} selftest; args={string.Join(' ', args)}");
            var ok = CheckEnvironment(log, env, buildDefault);
            ok &= CheckEncoder(log);
            log.Line(ok ? "selftest passed" : "selftest failed");
            return ok ? 0 : 1;
        }
        catch
        {
            // Not even the log could be written.
            return 1;
        }
    }

    private static bool CheckEnvironment(Log log, AppEnvironment env, AppEnvironment buildDefault)
    {
        log.Section("environment");
        log.Line($"env={env.Name} buildDefault={buildDefault.Name} isBuildDefault={env == buildDefault}");
        var ok = Uri.TryCreate(env.ApiBaseUrl, UriKind.Absolute, out var api)
            && (api.Scheme == Uri.UriSchemeHttp || api.Scheme == Uri.UriSchemeHttps);
        log.Result("api base url", ok, env.ApiBaseUrl);
        if (env == AppEnvironment.Local) return ok;

        // Every hosted environment signs in through GoTrue and updates from its web app.
        foreach (var (check, value) in new[]
        {
            ("supabase url", env.SupabaseUrl),
            ("supabase anon key", env.SupabaseAnonKey),
            ("update feed", env.UpdateFeedUrl),
        })
        {
            var set = value.Length > 0;
            log.Result(check, set, set ? "set" : "empty");
            ok &= set;
        }
        return ok;
    }

    /// <summary>Encodes a tone through the same encoder call the take uses.</summary>
    private static bool CheckEncoder(Log log)
    {
        log.Section("aac encoder");
        var path = Path.Combine(Path.GetTempPath(), $"selbebex-selftest-{Guid.NewGuid():N}.m4a");
        try
        {
            AacEncoder.Log = log.Line;
            var result = AacEncoder.Encode(AacEncoder.Tone(SampleRate, ToneLength), SampleRate, path, 32000);
            log.Result("encode", result.Ok, result.Failure ?? $"{result.Bytes} bytes");
            if (!result.Ok) return false;

            var mono = result.NegotiatedChannels == 1;
            log.Result("mono", mono, $"channels={result.NegotiatedChannels}");
            var duration = result.ServerVisibleDuration;
            var durationOk = duration is { } d && Math.Abs(d - ToneLength.TotalSeconds) <= DurationTolerance;
            log.Result("server-visible duration", durationOk, $"{duration?.ToString("0.000") ?? "none"} s for {ToneLength.TotalSeconds} s");
            var moov = result.TopLevelBoxes.Contains("moov");
            log.Result("moov box", moov, string.Join(",", result.TopLevelBoxes));
            return mono && durationOk && moov;
        }
        catch (Exception ex)
        {
            log.Error("encode", ex);
            return false;
        }
        finally
        {
            AacEncoder.Log = null;
            try { File.Delete(path); } catch { /* temp file; the OS collects it */ }
        }
    }
}
