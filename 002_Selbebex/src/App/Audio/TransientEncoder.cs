using System.IO;

namespace Selbebex.App.Audio;

// Turns a recorded PCM16 mono take into the bytes that travel to the server.
// The server's cost meter estimates duration from the file's moov/mvhd box, so
// a payload without it bills as duration 0 ⇒ cost 0 regardless of actual
// audio length. Encoding happens in a transaction-local temp file the caller
// never keeps.
public static class TransientEncoder
{
    public static Task<byte[]> EncodeToBytesAsync(byte[] pcm16Mono, int sampleRate) =>
        Task.Run(() =>
        {
            var tempPath = Path.Combine(Path.GetTempPath(), $"selbebex-take-{Guid.NewGuid():N}.m4a");
            try
            {
                // The bitrate argument is 32000.
                var enc = AacEncoder.Encode(pcm16Mono, sampleRate, tempPath, 32000);
                if (!enc.Ok) throw new InvalidOperationException(enc.Failure ?? "encoder failed");
                // A missing server-visible duration counts as failure even when encoding
                // succeeded, so a payload that would bill as zero is never returned.
                if (enc.ServerVisibleDuration == null)
                    throw new InvalidOperationException("m4a not server-parseable (no moov/mvhd) — would bill as cost 0");
                return File.ReadAllBytes(tempPath);
            }
            finally
            {
                // Deletion failures are swallowed so they never hide the encode result or
                // exception.
                try { File.Delete(tempPath); } catch { /* transient; the OS collects */ }
            }
        });
}
