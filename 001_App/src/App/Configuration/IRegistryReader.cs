using System.Collections.Generic;
using Microsoft.Win32;

namespace App.Configuration;

/// <summary>
/// The hive and view are passed explicitly, so the caller chooses whether the 32-bit or 64-bit
/// registry view is read.
/// </summary>
public interface IRegistryReader
{
    /// <summary>The string value, or null when the key or value is absent or unreadable.</summary>
    string? ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    /// <summary>The keys, under HKLM, of the game's products that may name an install folder.</summary>
    IReadOnlyList<string> ListSubkeys();

    /// <summary>The folder the retail installer installs to by default.</summary>
    string GetDefaultPath();

    /// <summary>The folder of the game's later collection release.</summary>
    string GetFallbackPath();

    /// <summary>The player's own copy of the default folder, where Windows redirects what the game writes there.</summary>
    string GetProfilePath();
}
