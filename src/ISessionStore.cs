namespace VeldeRia;

/// <summary>
/// Platform-supplied credential persistence for the session token.
/// </summary>
public interface ISessionStore
{
    /// <summary>Returns the stored session token, or null if none.</summary>
    string? Read();

    /// <summary>Persists the token (overwrites any prior value).</summary>
    void Write(string token);
}
