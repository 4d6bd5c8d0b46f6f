/*
 * Estimates how far the local clock is from the server's by timing one status request, then offers
 * a corrected current time. SyncAsync notes local time before and after the call, takes the
 * midpoint as the moment the server read its clock, and stores server time minus that midpoint as
 * the drift. Until a sync succeeds the drift stays zero, so SyncedNow equals local UTC time.
 */
using System.Threading.Tasks;
namespace App.Configuration;
public sealed class ClockSync
{
    private readonly ILogSink log;
    private readonly TimeProvider local;
    private bool synced;
    private TimeSpan drift = TimeSpan.Zero;
    public ClockSync(ILogSink log, TimeProvider? local = null)
    {
        this.log = log;
        this.local = local ?? TimeProvider.System;
    }
    public bool IsSynced
    {
        get => this.synced;
        private set => this.synced = value;
    }
    public TimeSpan Offset => this.drift;
    /// <summary>Local time corrected by the measured drift, or just local time if we never synced.</summary>
    public DateTimeOffset SyncedNow => this.local.GetUtcNow() + this.drift;
    public async Task<bool> SyncAsync(ShellApiClient api, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        var t0 = this.local.GetUtcNow();
        ServerStatus? resp;
        try
        {
            resp = await api.GetStatusAsync(cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            this.log.WriteWarning($"startup: clock check unavailable: {ex.Message}");
            return false;
        }
        // A default ServerTime, as when the response omits server_time, counts as unusable.
        if (resp is null || resp.ServerTime == default)
        {
            this.log.WriteWarning("startup: clock check returned no usable server time");
            return false;
        }
        var t1 = this.local.GetUtcNow();
        // Example: t0 10:00:00.000 and t1 10:00:00.400 give a midpoint of 10:00:00.200; a server
        // time of 10:00:01.200 yields a drift of +1s.
        var localMid = t0 + (t1 - t0) / 2.0;
        var d = resp.ServerTime - localMid;
        this.drift = d;
        this.IsSynced = true;
        // A skew over a minute only adds a warning; the drift is still applied.
        if (Math.Abs(d.TotalSeconds) > 60.0)
        {
            this.log.WriteWarning($"startup: clock skewed by {d.TotalSeconds:F1}s — check the Windows clock");
        }
        else
        {
            this.log.WriteInfo($"startup: clock drift {d.TotalMilliseconds:F1}ms");
        }
        return true;
    }
}
