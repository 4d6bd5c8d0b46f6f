namespace App.Services;

/// <summary>
/// Reads the base64 fragments of one download, starting at the named first fragment: each a key
/// (its number, when numbered) and its text.
/// </summary>
public interface IFragmentReader
{
    IReadOnlyList<KeyValuePair<string, string>> ReadFragments(string firstFragment);
}
