using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.Keygen;

namespace TeldeVia.Tests;

/// <summary>The menu and the hub pages show a module only when EntitlementHelper finds it in a valid licence.</summary>
public class ShellTests
{
    // The menu's Tags (MainWindowViewModel), which are the licence's entitlement codes.
    private static readonly string[] MenuTags =
    [
        "VMware", "RVTools", "DellECS", "DellPowerScale", "DellPowerMax", "DellPowerMaxLive", "NetApp",
        "OracleAWR", "FileAssessment", "NetworkFileAssessment",
    ];

    [Fact]
    public void OnlyAValidLicenceShowsItsEntitledModules()
    {
        var licence = new LicenseFileData
        {
            IsValid = true,
            Entitlements = [new Entitlement { Code = "NetApp" }, new Entitlement { Code = "dellecs" }],
        };

        Assert.Equal(["DellECS", "NetApp"], MenuTags.Where(tag => EntitlementHelper.IsEntitlementVisible(licence, tag)).Order());

        licence.IsValid = false;
        Assert.DoesNotContain(MenuTags, tag => EntitlementHelper.IsEntitlementVisible(licence, tag));
    }
}
