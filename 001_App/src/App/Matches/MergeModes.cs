/*
 * Holds the two string constants naming a merge mode, "append" and "merge".
 */
namespace App.Matches;

public static class MergeModes
{
    public const string Append = "append";
    public const string Merge = "merge";
}
