using System.Globalization;
using System.Text;

namespace App.Matches;

/// <summary>
/// Named sections of keys and values, kept in the order they were first set, as the game's INI
/// files hold them. Section and key names match case-insensitively.
/// </summary>
public class IniDocument
{
    private readonly List<IniSection> _sections = [];

    /// <summary>The named section, added at the end when there is none yet.</summary>
    public IniSection Section(string name)
    {
        var section = _sections.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (section is null)
        {
            section = new IniSection(name);
            _sections.Add(section);
        }
        return section;
    }

    public IReadOnlyList<IniSection> Sections() => _sections;

    /// <summary>Every key and value with its section, in file order.</summary>
    public IReadOnlyList<(string Section, string Key, string Value)> Entries() =>
        _sections.SelectMany(s => s.Entries().Select(e => (s.Name, e.Key, e.Value))).ToList();

    /// <summary>
    /// Reads INI text: "[name]" starts a section, "key=value" sets a key in it, and ';' starts a
    /// comment. Lines before the first section and lines without a key are skipped.
    /// </summary>
    public static IniDocument Parse(string text)
    {
        var document = new IniDocument();
        IniSection? section = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Split(';')[0].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = document.Section(line[1..^1].Trim());
                continue;
            }

            int equals = line.IndexOf('=');
            if (section is not null && equals > 0)
            {
                section.Set(line[..equals].Trim(), line[(equals + 1)..].Trim());
            }
        }
        return document;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        foreach (var section in _sections)
        {
            builder.Append('[').Append(section.Name).Append("]\r\n");
            foreach (var (key, value) in section.Entries())
            {
                builder.Append(key).Append('=').Append(value).Append("\r\n");
            }
            builder.Append("\r\n");
        }
        return builder.ToString();
    }
}

public sealed class IniSection
{
    private readonly List<KeyValuePair<string, string>> _entries = [];

    public IniSection(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IReadOnlyList<KeyValuePair<string, string>> Entries() => _entries;

    /// <summary>The key's value, or null when the section does not hold the key.</summary>
    public string? Get(string key)
    {
        int index = IndexOf(key);
        return index < 0 ? null : _entries[index].Value;
    }

    /// <summary>Sets the key, in place when the section holds it, else at its end.</summary>
    public IniSection Set(string key, string value)
    {
        int index = IndexOf(key);
        if (index < 0)
        {
            _entries.Add(new(key, value));
        }
        else
        {
            _entries[index] = new(_entries[index].Key, value);
        }
        return this;
    }

    public IniSection Set(string key, bool value) => Set(key, value.ToString());

    public IniSection Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    private int IndexOf(string key) => _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
}
