using Localization;

namespace App.Windowing;

/// <summary>
/// Resolves a file's enforcement against the manifest's ceiling: "strict" is the highest level, so
/// a strict entry under a ceiling that is not strict takes the ceiling; any other entry keeps its own.
/// </summary>
public static class EnforcementResolver
{
    public static string Resolve(string enforce, string ceiling) =>
        enforce == Messages.EnforcementStrict() && ceiling != Messages.EnforcementStrict() ? ceiling : enforce;
}
