namespace TeldeVia.Core.Helpers;

/// <summary>Canonical entitlement grant code for ECS / S3.</summary>
public static class EcsEntitlement
{
    /// <summary>
    /// Keygen entitlement grant code gating the ECS module.
    /// </summary>
    public const string Code = "DellECS";
}
