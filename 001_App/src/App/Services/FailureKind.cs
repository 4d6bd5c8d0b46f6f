/*
 * Enumerates three failure kinds; AlreadyClosed is zero, so it is the default.
 */
namespace App.Services;

public enum FailureKind
{
    AlreadyClosed,
    Transient,
    Permanent
}
