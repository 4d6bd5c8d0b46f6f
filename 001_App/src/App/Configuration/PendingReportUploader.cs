/*
 * Queues support reports that could not be sent as files in a folder and sends them later, all
 * under one shared throttle. SubmitAsync sends at once when an account is signed in and a send
 * slot is free; otherwise it writes the report to a stamped file through Enqueue.
 * ProcessFilesAsync is reached through SendOnceAsync or the SendWithRetryAsync loop. It lists the
 * valid files in name order, then checks each one and sends, holds, keeps or deletes it. Both
 * paths reserve the single slot in recentSends, so successful sends stay at most one per
 * RetryCooldown. fileGate serializes listing, writing and deleting, and sendGate lets only one
 * pass run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using TorveNo.Shell.Core.Contracts;

namespace App.Configuration;

/// <summary>
/// Folder-backed queue of support reports that could not be sent right away. Reports are
/// sent oldest first while an account is signed in, at most one per cooldown window.
/// </summary>
public sealed partial class PendingReportUploader
{
    public const int MaxThrottleRetries = 8;

    public const int MinimumVersion = 1;

    public const string NotSignedInReason = "not_signed_in";

    public const string SendFailedReason = "send_failed";

    public const string ThrottledReason = "throttled";

    /// <summary>Queued reports older than this are deleted unsent.</summary>
    public static readonly TimeSpan MaxReportAge = TimeSpan.FromDays(14);

    /// <summary>Minimum gap between two report sends.</summary>
    public static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(150);

    /// <summary>Only shell log lines holding one of these markers survive in a report without an account.</summary>
    private static readonly string[] RetainedLogMarkers = [Messages.NW(), Messages.Nw(), Messages.NX()];

    private readonly string directory;
    private readonly bool requireEncrypted;
    /// <summary>
    /// Called with the report and the account to send it under. Queue passes pass a null account
    /// for reports queued while signed out.
    /// </summary>
    private readonly Func<DiagnosticReport, Guid?, CancellationToken, Task> sendReport;
    private readonly Func<Guid?> currentAccount;
    private readonly ILogSink log;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Set to 1 while a SendWithRetryAsync loop runs and 0 otherwise; swapped atomically so a
    /// second caller can see that a loop is already running.
    /// </summary>
    private int retryLoopActive;
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly object fileGate = new();
    private readonly object throttleGate = new();
    /// <summary>
    /// Holds at most one entry: TryReserveSendSlot adds only when the list is empty after pruning,
    /// and ReleaseSendSlot removes the entry after a failed send.
    /// </summary>
    private readonly List<DateTimeOffset> recentSends = new();

    public PendingReportUploader(
        string directory,
        bool requireEncrypted,
        Func<DiagnosticReport, Guid?, CancellationToken, Task> sendReport,
        Func<Guid?> currentAccount,
        ILogSink log,
        Func<DateTimeOffset> utcNow = null,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        this.directory = directory ?? throw new ArgumentNullException(Messages.NR());
        this.requireEncrypted = requireEncrypted;
        this.sendReport = sendReport ?? throw new ArgumentNullException(Messages.Nr());
        this.currentAccount = currentAccount ?? throw new ArgumentNullException(Messages.NS());
        this.log = log ?? throw new ArgumentNullException(Messages.T());
        // Without these arguments the clock is the system UTC clock and waits use Task.Delay; all
        // throttle timing goes through these two delegates.
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    public string DirectoryPath => directory;

    public int PendingCount
    {
        get
        {
            lock (fileGate)
            {
                // Listing also deletes leftover temp files with a valid stem, so reading this
                // count can remove files.
                return ListPendingFilesCore().Length;
            }
        }
    }

    /// <summary>
    /// Sends the report now when an account is signed in and the cooldown allows it;
    /// otherwise, or on a transient failure, queues it.
    /// </summary>
    public async Task<ProbeStatus> SubmitAsync(DiagnosticReport report, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(report, Messages.to());
        Guid? account = currentAccount();
        if (!account.HasValue)
        {
            // A report queued with no account is later sent through ToAnonymousReport, whatever
            // account is signed in by then.
            return Enqueue(report, null, Messages.tP());
        }
        DateTimeOffset? slot = TryReserveSendSlot();
        if (!slot.HasValue)
        {
            log.WriteInfo(Messages.tp());
            // The cooldown is taken by an earlier send, so this report waits in the queue for a
            // later pass.
            return Enqueue(report, account, Messages.tQ());
        }
        try
        {
            // On success the slot is kept, so the next cooldown window starts from this send.
            await sendReport(report, account, token).ConfigureAwait(false);
            return ProbeStatus.Ready;
        }
        catch (SessionTokenException)
        {
            // The slot is released so a failed attempt does not use up the window.
            ReleaseSendSlot(slot.Value);
            return Enqueue(report, account, Messages.tq());
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            ReleaseSendSlot(slot.Value);
            if (IsTransient(error))
            {
                return Enqueue(report, account, Messages.tq());
            }
            log.WriteWarning(Messages.tR() + error.Message);
            // A non-transient failure is logged and dropped; it is not queued.
            return ProbeStatus.Broken;
        }
    }

    /// <summary>Runs one pass over the queue and returns the number of reports sent.</summary>
    public async Task<int> SendOnceAsync(CancellationToken token = default)
    {
        (int sent, _) = await ProcessFilesAsync(token).ConfigureAwait(false);
        return sent;
    }

    /// <summary>
    /// Runs passes over the queue, waiting out the cooldown between them, until a pass needs
    /// no wait or the retry limit is reached. A second concurrent call returns 0 at once.
    /// </summary>
    public async Task<int> SendWithRetryAsync(CancellationToken token = default)
    {
        // Only the caller that changes the flag from 0 to 1 runs the loop. Overlapping callers get
        // 0 without waiting.
        if (Interlocked.Exchange(ref retryLoopActive, 1) == 1)
        {
            return 0;
        }
        try
        {
            int total = 0;
            // The bound is inclusive, so there can be up to MaxThrottleRetries + 1 passes, with a
            // delay between each of them. After the last pass the loop ends at once, even if that
            // pass still asked for a wait.
            for (int attempt = 0; attempt <= MaxThrottleRetries; attempt++)
            {
                (int sent, TimeSpan? retryAfter) = await ProcessFilesAsync(token).ConfigureAwait(false);
                total += sent;
                if (!retryAfter.HasValue || attempt == MaxThrottleRetries)
                {
                    break;
                }
                // A cancelled wait throws out of the loop, and the finally block still clears the
                // flag.
                await delay(retryAfter.Value, token).ConfigureAwait(false);
            }
            return total;
        }
        finally
        {
            Volatile.Write(ref retryLoopActive, 0);
        }
    }

    private async Task<(int Sent, TimeSpan? RetryAfter)> ProcessFilesAsync(CancellationToken token)
    {
        Guid? account = currentAccount();
        if (!account.HasValue)
        {
            // With no account nothing is sent. A null retryAfter also ends any retry loop at once.
            return (0, null);
        }
        // The gate is held for the whole pass, including every send, so two passes never handle
        // the same file.
        await sendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            int sent = 0;
            int held = 0;
            TimeSpan? retryAfter = null;
            // Read once, so every file in this pass is aged against the same moment.
            DateTimeOffset now = utcNow();
            string[] files = ListPendingFiles();
            foreach (string path in files)
            {
                token.ThrowIfCancellationRequested();
                string name = Path.GetFileName(path);
                ReportReadResult read = ReadPending(path, out PendingSupportReport pending);
                if (read == ReportReadResult.FileNotFound)
                {
                    continue;
                }
                if (read == ReportReadResult.ReadFailed)
                {
                    log.WriteInfo(Messages.Ns() + name + Messages.th());
                    // An unreadable file is kept, so a later pass can try it again.
                    continue;
                }
                if (read == ReportReadResult.NotEncrypted)
                {
                    log.WriteWarning(Messages.Ns() + name + Messages.tI());
                    DeleteFile(path);
                    continue;
                }
                // Only version 2 is accepted. A missing body or any other version makes the file
                // count as corrupt, and it is deleted.
                if (read != ReportReadResult.Success || pending == null || pending.Version != 2)
                {
                    log.WriteWarning(Messages.Ns() + name + Messages.ti());
                    DeleteFile(path);
                    continue;
                }
                // With MaxReportAge at 14 days, a report queued 15 days before now is deleted
                // unsent.
                if (now - pending.QueuedAt > MaxReportAge)
                {
                    log.WriteWarning(Messages.tJ() + FormatStamp(pending.QueuedAt) + Messages.tj()
                        + MaxReportAge.TotalDays.ToString(Messages.gB()) + Messages.tK());
                    DeleteFile(path);
                    continue;
                }
                // A report tied to another account stays in the folder until that account is
                // signed in. A report with no account is sent under any account.
                if (pending.Account.HasValue && pending.Account != account)
                {
                    held++;
                    continue;
                }
                DateTimeOffset? slot = TryReserveSendSlot();
                if (!slot.HasValue)
                {
                    // The pass stops at the first throttled report, and the rest wait. If the last
                    // send was 100 seconds ago, retryAfter is 150 − 100 = 50 seconds.
                    retryAfter = TimeUntilSlotFree();
                    break;
                }
                try
                {
                    await sendReport(ToReport(pending), pending.Account, token).ConfigureAwait(false);
                }
                catch (SessionTokenException)
                {
                    // A session token failure keeps the file and counts it as held. The pass then
                    // moves on to the next file.
                    ReleaseSendSlot(slot.Value);
                    held++;
                    continue;
                }
                catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    ReleaseSendSlot(slot.Value);
                    if (IsTransient(error))
                    {
                        // A 429 asks the retry loop to wait a full RetryCooldown. Any other
                        // transient failure leaves retryAfter null, so the loop ends after this
                        // pass. In both cases the file stays queued.
                        if (error is ApiException api && api.StatusCode == HttpStatusCode.TooManyRequests)
                        {
                            retryAfter = RetryCooldown;
                        }
                        log.WriteWarning(Messages.tk() + error.Message + Messages.tL());
                        break;
                    }
                    log.WriteWarning(Messages.tl() + error.Message);
                    // A non-transient failure would repeat on every pass, so the file is deleted.
                    DeleteFile(path);
                    continue;
                }
                // A file is deleted only after a successful send, so a crash in between could lead
                // to a second send.
                DeleteFile(path);
                sent++;
            }
            if (sent > 0)
            {
                log.WriteInfo($"{Messages.tM()}{sent}{Messages.tm()}");
            }
            if (held > 0)
            {
                log.WriteInfo($"{Messages.Ns()}{held}{Messages.tN()}");
            }
            if (retryAfter.HasValue)
            {
                log.WriteInfo(Messages.tn() + retryAfter.Value.TotalSeconds.ToString(Messages.gB()) + Messages.tO());
            }
            return (sent, retryAfter);
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Writes the report to the folder under a stamped name, encrypted when encryption is
    /// required, and returns Stale; Broken when the file cannot be written.
    /// </summary>
    private ProbeStatus Enqueue(DiagnosticReport report, Guid? account, string reason)
    {
        // The same instant fills QueuedAt and the stamp at the front of the file name.
        DateTimeOffset now = utcNow();
        string json = JsonSerializer.Serialize(new PendingSupportReport
        {
            QueuedAt = now,
            Account = account,
            Description = report.Description,
            HeldBecause = reason,
            ClientVersion = report.ClientVersion,
            Route = report.Route,
            MachineProfile = report.MachineProfile,
            ShellLog = report.ShellLog,
            GameLog = report.GameLog,
            SyringeLog = report.SyringeLog,
            ExtraJson = report.ExtraJson
        }, PlatformJson.Options);
        // The name is a fixed-length stamp, a dash, a Guid in the same format IsValidStem parses,
        // and the report suffix. ListPendingFilesCore accepts only names of this form.
        string name = now.UtcDateTime.ToString(Messages.Nt(), CultureInfo.InvariantCulture) + "-"
            + Guid.NewGuid().ToString(Messages.dS()) + Messages.ET();
        string path = Path.Combine(directory, name);
        try
        {
            lock (fileGate)
            {
                Directory.CreateDirectory(directory);
                // Written to a temp sibling and moved into place, so a pass never reads a
                // half-written report; a leftover temp is deleted when the folder is listed.
                File.WriteAllText(path + Messages.av(), requireEncrypted ? LogCipher.Encrypt(json) : json, new UTF8Encoding(false));
                File.Move(path + Messages.av(), path);
            }
            log.WriteInfo(Messages.Ns() + name + " queued (" + reason + ")");
            return ProbeStatus.Stale;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.WriteWarning("support report could not be queued: " + error.Message);
            return ProbeStatus.Broken;
        }
    }

    /// <summary>
    /// Example with no send yet: the list is empty, `now` is added and returned. A second call 30
    /// seconds later finds that entry younger than 150 seconds and returns null.
    /// </summary>
    private DateTimeOffset? TryReserveSendSlot()
    {
        lock (throttleGate)
        {
            DateTimeOffset now = utcNow();
            // An entry exactly RetryCooldown old is pruned, so the slot frees at 150 seconds, not
            // after.
            recentSends.RemoveAll(sentAt => now - sentAt >= RetryCooldown);
            if (recentSends.Count >= 1)
            {
                return null;
            }
            recentSends.Add(now);
            return now;
        }
    }

    private void ReleaseSendSlot(DateTimeOffset slot)
    {
        lock (throttleGate)
        {
            // Removes by the returned timestamp, which is the one entry added by the matching
            // reserve.
            recentSends.Remove(slot);
        }
    }

    private TimeSpan TimeUntilSlotFree()
    {
        lock (throttleGate)
        {
            if (recentSends.Count == 0)
            {
                // With no entry the slot is already free, and the one-second floor keeps the wait
                // positive.
                return TimeSpan.FromSeconds(1);
            }
            // The oldest send plus the cooldown, minus now. A send 149.5 seconds ago gives 0.5
            // seconds, which is raised to 1 second.
            TimeSpan wait = recentSends.Min() + RetryCooldown - utcNow();
            return wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait;
        }
    }

    /// <summary>
    /// Copy of a report for sending without an account: no machine profile, game or syringe
    /// log, and only the marked lines of the shell log.
    /// </summary>
    public static DiagnosticReport ToAnonymousReport(DiagnosticReport report)
    {
        // MachineProfile, GameLog and SyringeLog are left unset.
        return new DiagnosticReport
        {
            Description = report.Description,
            ClientVersion = report.ClientVersion,
            Route = report.Route,
            ShellLog = FilterLog(report.ShellLog),
            ExtraJson = report.ExtraJson
        };
    }

    private static string FilterLog(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        // Lines are split on '\n' and a trailing '\r' is trimmed, so CRLF and LF logs filter the
        // same way. A line is kept if it contains any marker, compared ordinally.
        string[] lines = text.Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => RetainedLogMarkers.Any(marker => line.Contains(marker, StringComparison.Ordinal)))
            .ToArray();
        if (lines.Length != 0)
        {
            return string.Join(Messages.jv(), lines);
        }
        // Both empty input and a log with no marked line give null, not an empty string.
        return null;
    }

    private static DiagnosticReport ToReport(PendingSupportReport pending)
    {
        DiagnosticReport report = new DiagnosticReport
        {
            Description = (pending.Description ?? string.Empty)
                + $"{Messages.Nu()}{FormatStamp(pending.QueuedAt)}{Messages.NV()}{pending.HeldBecause}{Messages.DU()}",
            ClientVersion = pending.ClientVersion,
            Route = pending.Route,
            MachineProfile = pending.MachineProfile,
            ShellLog = pending.ShellLog,
            GameLog = pending.GameLog,
            SyringeLog = pending.SyringeLog,
            ExtraJson = pending.ExtraJson
        };
        // Reports with no account go through ToAnonymousReport. That strips the machine profile, the
        // game and syringe logs, and the unmarked shell lines.
        if (pending.Account.HasValue)
        {
            return report;
        }
        return ToAnonymousReport(report);
    }

    private static string FormatStamp(DateTimeOffset stamp)
    {
        return stamp.UtcDateTime.ToString(Messages.EZ(), CultureInfo.InvariantCulture);
    }

    private static bool IsTransient(Exception error)
    {
        if (error is ApiException api)
        {
            // These statuses leave the report queued. 401 and 403 count as transient because a
            // later pass may run under a refreshed session.
            bool retryableStatus = api.StatusCode is HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests;
            // Any 5xx counts as transient, such as 503. Other 4xx statuses, such as 400 or 404,
            // count as permanent.
            return retryableStatus || (int)api.StatusCode >= 500;
        }
        // Network, timeout and I/O failures outside ApiException count as transient; every other
        // exception counts as permanent.
        return error is HttpRequestException or TaskCanceledException or IOException;
    }

    private string[] ListPendingFiles()
    {
        lock (fileGate)
        {
            return ListPendingFilesCore();
        }
    }

    private string[] ListPendingFilesCore()
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }
        try
        {
            List<string> files = new List<string>();
            foreach (string path in Directory.EnumerateFiles(directory))
            {
                string name = Path.GetFileName(path);
                // The stem is what is left after removing both suffix lengths, matching the temp
                // name Enqueue writes. A matching temp file is deleted and skipped.
                if (name.EndsWith(Messages.Eu(), StringComparison.OrdinalIgnoreCase))
                {
                    int suffixLength = Messages.ET().Length + Messages.av().Length;
                    if (IsValidStem(name.Substring(0, name.Length - suffixLength)))
                    {
                        DeleteFileCore(path);
                        continue;
                    }
                }
                // Files whose names do not have Enqueue's shape are ignored and left in place.
                if (name.EndsWith(Messages.ET(), StringComparison.OrdinalIgnoreCase))
                {
                    int suffixLength = Messages.ET().Length;
                    if (IsValidStem(name.Substring(0, name.Length - suffixLength)))
                    {
                        files.Add(path);
                    }
                }
            }
            // Every accepted name starts with a fixed-length all-digit stamp, so ordinal sorting
            // orders the files by that stamp.
            files.Sort(StringComparer.Ordinal);
            return files.ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A listing failure gives an empty array, so that pass sends nothing.
            log.WriteWarning(Messages.Nv() + error.Message);
            return Array.Empty<string>();
        }
    }

    private static bool IsValidStem(string stem)
    {
        int stampLength = Messages.Nt().Length;
        // The stem must be exactly the stamp length, one dash and 32 characters, and the stamp
        // part must be ASCII digits only.
        if (stem.Length == stampLength + 1 + 32 && stem[stampLength] == '-'
            && stem.Substring(0, stampLength).All(char.IsAsciiDigit))
        {
            return Guid.TryParseExact(stem.Substring(stampLength + 1), Messages.dS(), out _);
        }
        return false;
    }

    private ReportReadResult ReadPending(string path, out PendingSupportReport held)
    {
        held = null;
        string text;
        try
        {
            // Surrounding whitespace and a leading byte-order mark are removed, so the prefix
            // check sees the first real character.
            text = File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return ReportReadResult.FileNotFound;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return ReportReadResult.ReadFailed;
        }
        // A file is treated as encrypted only when its first character is the cipher prefix. A
        // plain file is rejected only when encryption is required.
        bool encrypted = text.Length > 0 && text[0] == LogCipher.Prefix;
        if (requireEncrypted && !encrypted)
        {
            return ReportReadResult.NotEncrypted;
        }
        string json = encrypted ? LogCipher.Decrypt(text) : text;
        // A decrypt result that is empty counts as corrupt, and the pass then deletes the file.
        if (string.IsNullOrEmpty(json))
        {
            return ReportReadResult.Corrupt;
        }
        try
        {
            held = JsonSerializer.Deserialize<PendingSupportReport>(json, PlatformJson.Options);
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            return ReportReadResult.Corrupt;
        }
        // Content that deserializes to null, such as a JSON null literal, also counts as corrupt.
        if (held != null)
        {
            return ReportReadResult.Success;
        }
        return ReportReadResult.Corrupt;
    }

    private void DeleteFile(string path)
    {
        lock (fileGate)
        {
            DeleteFileCore(path);
        }
    }

    private void DeleteFileCore(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed delete is only logged. The file stays and is seen again on the next pass,
            // which for a sent report can mean another send.
            log.WriteWarning(Messages.Ns() + Path.GetFileName(path) + Messages.EW() + error.Message);
        }
    }

    /// <summary>
    /// ProcessFilesAsync gives each value its own handling: it continues on FileNotFound, keeps
    /// ReadFailed files, and deletes NotEncrypted and Corrupt ones.
    /// </summary>
    private enum ReportReadResult
    {
        Success,
        FileNotFound,
        ReadFailed,
        NotEncrypted,
        Corrupt
    }
}
