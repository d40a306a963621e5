namespace Selbebex.Core.Auth;

/// <summary>Persists the auth session between launches.</summary>
public interface ISessionStore
{
    StoredSession Load();

    void Save(StoredSession session);
    /// <summary>
    /// Removes the persisted session; HasSession then reports none.
    /// </summary>
    void Delete();

    /// <summary>Cheap existence check without opening the stored session.</summary>
    bool HasSession();
}
