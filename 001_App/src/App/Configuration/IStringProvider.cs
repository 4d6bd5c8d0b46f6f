/*
 * Declares an asynchronous, cancellable text read whose result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace App.Configuration;

public interface IStringProvider
{
    ValueTask<string?> ReadTextAsync(CancellationToken cancellationToken = default);
}
