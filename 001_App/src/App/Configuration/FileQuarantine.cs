using App.Windowing;

namespace App.Configuration;

/// <summary>
/// The game's required base archives are never quarantined: a support bundle lists them by size
/// only.
/// </summary>
public static class FileQuarantine
{
    public static bool IsProtectedFile(string fileName) =>
        PayloadRepairer.RequiredFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase);
}
