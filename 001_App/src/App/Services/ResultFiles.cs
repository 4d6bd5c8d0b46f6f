using System.Globalization;
using App.Configuration;
using App.Windowing;
using Localization;

namespace App.Services;

public static class ResultFiles
{
    public const long FileSizeLimit = 1048656L;

    /// <summary>
    /// The number is formatted with the invariant culture so the file name does not depend on
    /// locale.
    /// </summary>
    public static string BuildPath(GameInstall install, int number) =>
        Path.Combine(
            install.InstallPath(),
            Messages.eD(),
            Messages.ed() + number.ToString(CultureInfo.InvariantCulture) + Messages.eE());

    /// <summary>
    /// The game's results file for the game id, or null when the game left none or it is larger
    /// than <see cref="FileSizeLimit"/>.
    /// </summary>
    public static async Task<byte[]?> ReadFileAsync(GameInstall install, int gameId, ILogSink log, CancellationToken ct = default)
    {
        string path = BuildPath(install, gameId);
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            log.WriteInfo($"No results file at {path}.");
            return null;
        }
        if (file.Length > FileSizeLimit)
        {
            log.WriteWarning($"Results file {path} is {file.Length} bytes, over the {FileSizeLimit} byte limit; not read.");
            return null;
        }
        return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
    }
}
