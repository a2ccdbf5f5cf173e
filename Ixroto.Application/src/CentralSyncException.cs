namespace Ixroto.Application;

/// <summary>
/// A central-server call failed: a non-success status or an empty body where a result was needed.
/// The message names the action and the HTTP status.
/// </summary>
public sealed class CentralSyncException : Exception
{
    public CentralSyncException(string message)
        : base(message)
    {
    }
}
