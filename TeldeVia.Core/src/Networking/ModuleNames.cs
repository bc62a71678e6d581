/*
 * Ecs is "DellECS", the same text as EcsEntitlement.Code; the other values equal their constant
 * names.
 */
namespace TeldeVia.Core.Networking;

/// <summary>
/// Module name constants.
/// </summary>
public static class ModuleNames
{
    public const string Ecs = "DellECS";
    public const string Vmware = "Vmware";
    public const string NetApp = "NetApp";
    public const string PowerScale = "PowerScale";
    public const string PowerMaxLive = "PowerMaxLive";
}
