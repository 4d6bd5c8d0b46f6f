/*
 * Holds the two string constants naming a merge base, "base" and "over".
 */
namespace App.Matches;

public static class MergeBases
{
    public const string Base = "base";

    public const string Overlay = "over";
}
