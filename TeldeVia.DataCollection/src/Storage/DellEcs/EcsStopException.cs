namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Ends a live ECS collection before it gathers data; the reason is the stop's category and the
/// message tells the operator what to do.
/// </summary>
internal sealed class EcsStopException : Exception
{
    public EcsStopException(EcsStop reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }

    public EcsStop Reason { get; }
}
