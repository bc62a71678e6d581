/*
 * Signals that ECS stopped answering, so the read was not sent.
 */
namespace TeldeVia.DataCollection.Storage.DellEcs;
internal sealed class EcsStoppedAnsweringException : Exception
{
    public EcsStoppedAnsweringException() : base("ECS stopped answering; the read was not sent.")
    {
    }
}
