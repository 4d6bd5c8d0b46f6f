using System.Globalization;
using App.Configuration;
using App.Windowing;
using Localization;

namespace App.Services;

/// <summary>
/// Keeps the game's match folders tidy. A file it cannot delete yet (the game may still hold it)
/// goes on the leftover-files list, which is kept on disk and tried again at start, at exit and
/// when the last lease is released. While a lease is held a game is running, and the list waits.
/// </summary>
public sealed class HousekeepingService
{
    /// <summary>The replay the game plays from the replay folder when it is given one to watch.</summary>
    public const string ReplayFileName = "playback.icx";

    /// <summary>The results file the game writes in the replay folder when a run ends.</summary>
    public const string ResultsFileName = "spawn.results";

    /// <summary>The session folder's lock and state files of a running spawn.</summary>
    public const string SessionLockFileName = "spawn.lock";

    public const string SessionStateFileName = "spawn.json";

    /// <summary>The direct-connection log the game's client writes beside cncnet.log.</summary>
    public const string DirectLogFileName = "cncnet_direct.log";

    private readonly GameInstall _install;
    private readonly ILogSink _log;
    private readonly bool _deleteLocalRecordings;
    private readonly string _listPath;
    private readonly HashSet<string> _leftovers = new(StringComparer.Ordinal);
    private readonly HashSet<object> _leases = [];
    private readonly object _gate = new();

    /// <param name="deleteLocalRecordings">A finished game's replays are deleted instead of kept in the replay cache.</param>
    /// <param name="listPath">Where the leftover-files list is kept; by default in the session folder.</param>
    public HousekeepingService(GameInstall install, ILogSink log, bool deleteLocalRecordings, string? listPath = null)
    {
        _install = install;
        _log = log;
        _deleteLocalRecordings = deleteLocalRecordings;
        _listPath = listPath ?? ListPathOf(install);
    }

    /// <summary>The leftover-files list kept at its default place for the install.</summary>
    public static IReadOnlyList<string> LeftoverFiles(GameInstall install) =>
        File.Exists(ListPathOf(install)) ? File.ReadAllLines(ListPathOf(install)).Where(line => line.Length > 0).ToList() : [];

    private static string ListPathOf(GameInstall install) =>
        Path.Combine(install.InstallPath(), Messages.SessionsFolderName(), "leftovers.txt");

    /// <summary>
    /// After a game: its replay, aux and extra files move into the replay cache under the game's
    /// id, where the next watch of that game finds them. With deleteLocalRecordings they are
    /// deleted instead, with the game's own recordings.
    /// </summary>
    public Task ProcessGameAsync(int gameId, CancellationToken ct = default) => Task.Run(() =>
    {
        string id = gameId.ToString(CultureInfo.InvariantCulture);
        foreach (var (name, suffix) in new[]
                 {
                     (Messages.ReplayFileName(), Messages.ReplayCacheSuffix()),
                     (Messages.AuxFileName(), Messages.AuxCacheSuffix()),
                     (Messages.ExtraFileName(), Messages.ExtraCacheSuffix()),
                 })
        {
            string source = Path.Combine(ReplayFolder, name);
            if (_deleteLocalRecordings || !File.Exists(source))
            {
                TryDelete(source);
                continue;
            }

            try
            {
                File.Move(source, Path.Combine(ReplayFolder, Messages.CachePrefix() + id + suffix), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.WriteWarning($"Housekeeping: could not cache {source}: {ex.Message}");
            }
        }

        if (_deleteLocalRecordings)
        {
            foreach (var suffix in new[] { Messages.pn(), Messages.pj(), Messages.pU() })
            {
                TryDelete(Path.Combine(ReplayFolder, Messages.ed() + id + suffix));
            }
        }
    }, ct);

    /// <summary>After a run: deletes the run's results and played replay, then tries the leftovers.</summary>
    public Task RunAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        TryDelete(Path.Combine(ReplayFolder, ResultsFileName));
        TryDelete(Path.Combine(ReplayFolder, ReplayFileName));
        Sweep();
    }, ct);

    /// <summary>Writes the leftover-files list to disk, or removes it when the list is empty.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            if (_leftovers.Count == 0)
            {
                if (File.Exists(_listPath))
                {
                    File.Delete(_listPath);
                }
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_listPath)!);
            File.WriteAllLines(_listPath, _leftovers);
        }
    }

    /// <summary>Reads the leftover-files list an earlier session kept.</summary>
    public void Load()
    {
        if (!File.Exists(_listPath))
        {
            return;
        }
        lock (_gate)
        {
            _leftovers.UnionWith(File.ReadAllLines(_listPath).Where(line => line.Length > 0));
        }
    }

    /// <summary>Held while a game runs, until its results are read.</summary>
    public object AcquireLease()
    {
        var lease = new object();
        lock (_gate)
        {
            _leases.Add(lease);
        }
        return lease;
    }

    /// <summary>Releases a lease; with the last one released, the leftovers are tried again.</summary>
    public void ReleaseLease(object lease)
    {
        lock (_gate)
        {
            if (!_leases.Remove(lease) || _leases.Count > 0)
            {
                return;
            }
        }
        Sweep();
    }

    /// <summary>Deletes the file; one that cannot be deleted goes on the leftover-files list.</summary>
    private void TryDelete(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.WriteInfo($"Housekeeping: {path} is kept for later: {ex.Message}");
            lock (_gate)
            {
                _leftovers.Add(path);
            }
        }
    }

    /// <summary>When the game has exited: its session lock and state files go.</summary>
    public void OnGameExited()
    {
        string sessions = Path.Combine(_install.InstallPath(), Messages.SessionsFolderName());
        TryDelete(Path.Combine(sessions, SessionLockFileName));
        TryDelete(Path.Combine(sessions, SessionStateFileName));
    }

    /// <summary>Tries each leftover file again, unless a game is running.</summary>
    public void Sweep()
    {
        string[] leftovers;
        lock (_gate)
        {
            if (_leases.Count > 0)
            {
                return;
            }
            leftovers = [.. _leftovers];
            _leftovers.Clear();
        }
        foreach (var path in leftovers)
        {
            TryDelete(path);
        }
    }

    private string ReplayFolder => Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName());
}
