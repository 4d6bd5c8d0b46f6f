/*
 * Holds one release entry as an immutable record compared by value; ReleaseReport carries a list
 * of these as Items.
 */
namespace App.Windowing;


public sealed record ReleaseInfo(string Title,
                                 bool Repaired,
                                 string Status,
                                 string Source,
                                 string Edition,
                                 string Note);
