namespace TeldeVia.Core.Models.Storage;

public enum EcsScanType
{
    /// <summary>
    /// Quick and Standard choose how deep the ECS scan goes.
    /// </summary>
    Quick,
    Standard
}
