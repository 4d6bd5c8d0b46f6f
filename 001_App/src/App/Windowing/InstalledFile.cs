namespace App.Windowing;

/// <summary>
/// A synced file that could not be applied, with the reason (a status code such as "in_use",
/// optionally followed by detail).
/// </summary>
public sealed class InstalledFile
{
    private readonly string relativePath;
    private readonly string reason;

    public InstalledFile(string relativePath, string reason)
    {
        this.relativePath = relativePath;
        this.reason = reason;
    }

    public string GetRelativePath() => relativePath;

    public string GetReason() => reason;
}
