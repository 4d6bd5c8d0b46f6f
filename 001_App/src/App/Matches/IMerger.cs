namespace App.Matches;

/// <summary>
/// Downloads one package file to the target path and verifies it. Returns false when that did not
/// succeed; cancellation flows through the token.
/// </summary>
public interface IMerger
{
    Task<bool> TryDownloadAsync(PackageEntry entry, string targetPath, CancellationToken cancellationToken);
}
