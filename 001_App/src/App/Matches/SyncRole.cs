/*
 * Enumerates four sync roles; Verified is zero, so it is the default.
 */
namespace App.Matches;

public enum SyncRole
{
    Verified,
    Missing,
    WrongSize,
    WrongHash
}
