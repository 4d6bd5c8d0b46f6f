using System;
using System.IO;
using Localization;

namespace App.Configuration;

/// <summary>
/// Describes files for log output by name and last write time.
/// </summary>
public static class LogFileStamp
{
    /// <summary>Returns the file name with its last write time (UTC).</summary>
    public static string DescribeFile(string path)
    {
        // Null and empty paths get a fixed placeholder instead of reaching Path and FileInfo.
        if (string.IsNullOrEmpty(path))
            return Messages.NO();
        var name = Path.GetFileName(path);
        string stamp;
        try
        {
            var fi = new FileInfo(path);
            stamp = !fi.Exists
                ? Messages.lm()
                : fi.LastWriteTimeUtc.ToString(Messages.No(), System.Globalization.CultureInfo.InvariantCulture) + Messages.NP();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            stamp = Messages.lm();
        }

        return Messages.Np() + name + Messages.NQ() + stamp + Messages.Nq();
    }
}
