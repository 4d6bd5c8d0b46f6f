/*
 * Declares an asynchronous, cancellable fetch of a URL that yields a FetchResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace App.Configuration;

public interface IAsyncFetcher
{
    Task<FetchResult> FetchAsync(string url, CancellationToken cancellationToken);
}
