namespace TeldeVia.Core.Helpers;

/// <summary>Keygen entitlement code for the PowerMax Live module.</summary>
public static class ModuleEntitlements
{
    /// <summary>Keygen entitlement grant code gating the PowerMax Live module.</summary>
    public const string PowerMaxLive = "DellPowerMaxLive";
}
