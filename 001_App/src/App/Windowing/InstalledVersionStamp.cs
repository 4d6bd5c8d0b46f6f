namespace App.Windowing;

/// <summary>
/// Remembers which game version the shell last saw: the install's version file is compared with
/// the copy kept in the shell's data folder, and a change is logged and recorded there.
/// </summary>
public sealed class InstalledVersionStamp
{
    private const string StampFileName = "installed-version.txt";

    private readonly string versionFile;
    private readonly App.Configuration.ILogSink log;

    public InstalledVersionStamp(string versionFile, App.Configuration.ILogSink log)
    {
        this.versionFile = versionFile;
        this.log = log;
    }

    /// <summary>
    /// Records the install's version in <paramref name="dataDirectory"/>; when it differs from the one
    /// recorded before, logs the change and tells <paramref name="changed"/> (previous, current).
    /// </summary>
    public void Record(string dataDirectory, Action<string?, string>? changed)
    {
        if (!File.Exists(versionFile))
        {
            return;
        }

        var current = File.ReadAllText(versionFile).Trim();
        var stamp = Path.Combine(dataDirectory, StampFileName);
        var previous = File.Exists(stamp) ? File.ReadAllText(stamp).Trim() : null;
        if (previous == current)
        {
            return;
        }

        log.WriteInfo($"Game version {previous ?? "(none)"} -> {current}");
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(stamp, current);
        changed?.Invoke(previous, current);
    }
}
