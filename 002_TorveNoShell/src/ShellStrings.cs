using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TorveNo.Shell;

/// <summary>
/// The shell's user-facing texts: a format is shown as it is, or as the translation given for it
/// in shell-strings.json (an object of format to translated format) in the data directory.
/// </summary>
public static class ShellStrings
{
    private static Dictionary<string, string> translations = new();

    public static void UseDataDirectory(string directory)
    {
        var file = Path.Combine(directory, "shell-strings.json");
        try
        {
            translations = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            translations = new();
        }
    }

    public static string T(string format, params object[] args)
    {
        var text = translations.TryGetValue(format, out var translated) ? translated : format;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
