/*
 * Enumerates two ownership states; Unowned is zero, so it is the default.
 */
namespace App.Windowing;

public enum OwnershipState
{
    Unowned,
    Owned
}
