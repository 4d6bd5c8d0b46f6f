using System.Globalization;

namespace App.Matches;

/// <summary>
/// The map the game loads, composed from the downloaded map and the parts of the match's ruleset.
/// </summary>
public sealed class MapLayout : IniDocument
{
    /// <summary>
    /// Lays one part over the layout. A merged part sets its keys, so a key the layout already
    /// holds takes the part's value; an appended part adds its values at the end of each section
    /// under the next free index, the way the game's numbered lists hold them.
    /// </summary>
    public void Apply(IniDocument part, string mergeMode)
    {
        foreach (var section in part.Sections())
        {
            var target = Section(section.Name);
            foreach (var (key, value) in section.Entries())
            {
                target.Set(mergeMode == MergeModes.Append ? target.Entries().Count.ToString(CultureInfo.InvariantCulture) : key, value);
            }
        }
    }
}
