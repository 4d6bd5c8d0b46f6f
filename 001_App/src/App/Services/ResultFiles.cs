using System.Globalization;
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
}
