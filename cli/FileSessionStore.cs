namespace VeldeRia.Cli;

/// <summary>
/// Keeps one stored value in a file: Read gives its text or null, Write(null) removes it.
/// </summary>
public sealed class FileSessionStore(string path) : ISessionStore
{
    public string? Read() => File.Exists(path) ? File.ReadAllText(path) : null;

    public void Write(string? token)
    {
        if (token is null)
        {
            File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, token);
    }
}
