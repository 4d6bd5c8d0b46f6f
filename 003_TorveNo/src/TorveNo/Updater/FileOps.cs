using System.IO;

namespace TorveNo.Updater;

internal static class FileOps
{
    /// <summary>
    /// Delete a file, clearing the Read-only attribute first if it's set.
    /// </summary>
    internal static void DeleteEvenIfReadOnly(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var attributes = File.GetAttributes(path);   // throws FileNotFoundException - an IOException

        // File.Delete refuses a read-only file, so the attribute is cleared first and other
        // attributes are kept.
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }

        File.Delete(path);
    }
}
