/*
 * Declares a single synchronous method that returns a version as a string.
 */
namespace App.Configuration;

public interface IVersionSource
{
    string GetVersion();
}
