using System.Collections.Generic;
using Microsoft.Win32;

namespace App.Configuration;

/// <summary>
/// The hive and view are passed explicitly, so the caller chooses whether the 32-bit or 64-bit
/// registry view is read.
/// </summary>
public interface IRegistryReader
{
    string ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    IReadOnlyList<string> ListSubkeys();

    string GetDefaultPath();

    string GetFallbackPath();

    string GetProfilePath();
}
