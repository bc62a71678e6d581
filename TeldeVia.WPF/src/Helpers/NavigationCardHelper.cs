using System.Collections.Generic;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.Models;

namespace TeldeVia.WPF.Helpers;

/// <summary>
/// Helper for computing navigation card entitlement
/// </summary>
public static class NavigationCardHelper
{
    /// <summary>
    /// Updates IsEntitled status for all navigation cards based on current license.
    /// </summary>
    public static ICollection<NavigationCard> UpdateNavigationCards(
        ICollection<NavigationCard> navigationCards,
        LicenseFileData? licenseFileData)
    {
        // Returns a new list of copied records; the input cards are not changed. Entitled cards
        // come first, each group sorted by Name; for example B(entitled), A(not), C(entitled)
        // become B, C, A.
        return navigationCards
            .Select(card => card with
            {
                IsEntitled = TeldeVia.Core.Helpers.EntitlementHelper.IsEntitlementVisible(
                    licenseFileData,
                    card.EntitlementCode ?? card.Link)
            })
            .OrderByDescending(card => card.IsEntitled)
            .ThenBy(card => card.Name)
            .ToList();
    }
}
