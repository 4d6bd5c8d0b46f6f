/*
 * Enumerates five probe kinds; Unset is zero, so it is the default.
 */
namespace App.Configuration;

public enum ProbeKind
{
    Unset,
    Pending,
    Found,
    Missing,
    Failed
}
