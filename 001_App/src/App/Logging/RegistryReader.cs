using System.Runtime.Versioning;
using App.Configuration;
using Microsoft.Win32;

namespace App.Logging;

/// <summary>Reads the Windows registry and the folders the game is known to install to.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryReader : IRegistryReader
{
    public string? ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName)
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(subKeyPath);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    public IReadOnlyList<string> ListSubkeys() =>
        [@"SOFTWARE\Westwood\Red Alert 2", @"SOFTWARE\Westwood\Yuri's Revenge"];

    public string GetDefaultPath() =>
        Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Westwood", "RA2");

    public string GetFallbackPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Origin Games", "Command and Conquer Red Alert II");

    public string GetProfilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualStore",
            Path.GetRelativePath(Path.GetPathRoot(GetDefaultPath())!, GetDefaultPath()));
}
