using System.Text.Json;

namespace Selbebex.Core.Auth;

// session store: JSON-serializes a StoredSession, protects the json with the data protector, and writes the blob via a temp file + move so a crash mid-write never leaves a torn file.
// the cache lives only in this process. Save swaps the cache to the value it just wrote, Delete caches null, and an undecodable blob caches null too.
public sealed class ProtectedSessionStore : ISessionStore
{
    // a hostile or runaway blob grows the JSON deserialize allocation, so cap the read well above any real session file before unprotecting it
    private const long MaxFileBytes = 16 * 1024;

    private readonly string _path;
    private readonly IDataProtector _protector;
    // valid is separate from the cached value because the session file is legitimately absent: a null value means "not on disk", which is still a valid cached result
    private StoredSession? _cached;
    private bool _cacheValid;
    private readonly object _gate = new();

    public ProtectedSessionStore(string path, IDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public StoredSession? Load()
    {
        lock (_gate)
        {
            if (_cacheValid)
            {
                return _cached;
            }
        }

        // decode off the lock so a concurrent caller never waits on the blob read and unprotect
        var loaded = LoadFromDisk();
        lock (_gate)
        {
            // A Save or Delete that finished while the file was being read holds the newer value.
            if (!_cacheValid)
            {
                _cached = loaded;
                _cacheValid = true;
            }

            return _cached;
        }
    }

    public void Save(StoredSession session)
    {
        // Saves hold the gate, so two of them never share the temp file and the cache keeps the
        // value that reached the disk last.
        lock (_gate)
        {
            try
            {
                // GetFullPath makes sure a bare file name still has a directory, so the non-null
                // assertion holds.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var json = JsonSerializer.SerializeToUtf8Bytes(session);
                var blob = _protector.Protect(json);

                var tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, blob);
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception e)
            {
                // only the exception type is surfaced, so the message never carries a token value
                throw new SessionStoreException($"session save failed: {e.GetType().Name}", e);
            }

            // The cache is updated only after the move succeeds, so a failed save leaves the previous
            // cached value in place.
            _cached = session;
            _cacheValid = true;
        }
    }

    public void Delete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
            // missing file or sharing violation is not a failure for a delete
        }
        finally
        {
            // the caller asked for signed-out state, so the cache must read as absent whether or not the disk delete succeeded
            lock (_gate)
            {
                _cached = null;
                _cacheValid = true;
            }
        }
    }

    public bool HasSession() => Load() is not null;

    // reads and unprotects the session file; any failure collapses to null, so a blob the protector cannot decrypt stays absent.
    private StoredSession? LoadFromDisk()
    {
        StoredSession? result;
        try
        {
            // size-check before the read so an oversize blob is rejected without buffering it
            var info = new FileInfo(_path);
            // A missing or oversize file reads as no session, the same as an undecryptable blob.
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                return null;
            }

            var blob = File.ReadAllBytes(_path);
            var json = _protector.Unprotect(blob);
            result = JsonSerializer.Deserialize<StoredSession>(json);
        }
        catch
        {
            result = null;
        }

        return result;
    }
}
