namespace TeldeVia.Core.Models.Storage;

public enum EcsScanType
{
    /// <summary>
    /// QuickCheck and Standard choose how deep the ECS scan goes.
    /// </summary>
    QuickCheck,
    Standard
}
