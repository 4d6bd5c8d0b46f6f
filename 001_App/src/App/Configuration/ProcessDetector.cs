using System.Diagnostics;
using Localization;

namespace App.Configuration;

/// <summary>
/// Best-effort probes for whether target processes are currently running.
/// </summary>
public static class ProcessDetector
{
    public static readonly string[] ProcessNames = [Messages.iu(), Messages.iV(), Messages.iv()];

    /// <summary>
    /// Counts live processes matching a process name. Returns 1 when the process list cannot be read.
    /// Each enumerated <see cref="Process"/> is disposed; callers must not retain references.
    /// </summary>
    public static int CountProcesses(string processName)
    {
        Process[] matches;
        try
        {
            matches = Process.GetProcessesByName(processName);
        }
        catch
        {
            // Treat an unreadable process list as a match, so callers assume something is running
            // rather than proceeding.
            return 1;
        }

        try
        {
            var count = 0;
            foreach (var p in matches)
            {
                // Reading HasExited can throw for processes this user cannot inspect; such a
                // process is counted as live.
                try
                {
                    if (!p.HasExited)
                        count++;
                }
                catch
                {
                    count++;
                }
            }

            return count;
        }
        finally
        {
            // Dispose every enumerated process even when counting returned early, so no handles
            // leak.
            foreach (var p in matches)
                p.Dispose();
        }
    }

    public static bool IsAnyRunning()
    {
        foreach (var name in ProcessNames)
        {
            if (CountProcesses(name) > 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when another process with the current process name is running.
    /// </summary>
    public static bool IsDuplicateInstance()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            // The current process is itself in the list, so a second copy makes the count exceed
            // one.
            return CountProcesses(self.ProcessName) > 1;
        }
        catch
        {
            // Failure to identify the current process is reported as a duplicate, keeping the
            // cautious default.
            return true;
        }
    }

    /// <summary>
    /// True when a target process or another instance of this process is running.
    /// </summary>
    public static bool IsRunningOrDuplicate()
    {
        return IsAnyRunning() || IsDuplicateInstance();
    }

    /// <summary>
    /// When <see cref="IsRunningOrDuplicate"/> is true, returns a process name hint for logs; else null.
    /// </summary>
    public static string FindRunningName()
    {
        // Names are probed in array order and the first match wins, so the hint names at most one
        // process.
        foreach (var name in ProcessNames)
        {
            if (CountProcesses(name) > 0)
                return name + Messages.Nl();
        }

        if (IsDuplicateInstance())
            return Messages.NM();

        return null;
    }
}
