namespace App.Matches;

/// <summary>
/// Exception that carries the id of the failed request and the error
/// messages reported for it.
/// </summary>
public sealed class SessionException
    : Exception
{
    private readonly Guid requestId;
    private readonly IReadOnlyList<string> errors;

    public SessionException(Guid requestId, IReadOnlyList<string> errors)
        : base(string.Join(Environment.NewLine, errors))
    {
        this.requestId = requestId;
        this.errors = errors;
    }

    /// <summary>
    /// The id of the request that failed.
    /// </summary>
    public Guid RequestId => this.requestId;

    /// <summary>
    /// The error messages reported for the request.
    /// </summary>
    public IReadOnlyList<string> Errors => this.errors;
}
