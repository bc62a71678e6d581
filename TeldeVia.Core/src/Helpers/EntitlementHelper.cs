using System;
using System.Collections.Generic;
using System.Linq;
using TeldeVia.Core.Models.Keygen;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Helper class for checking license entitlements and feature visibility.
/// Provides centralized entitlement logic used across the application.
/// </summary>
public static class EntitlementHelper
{
    /// <summary>
    /// Checks if an entitlement is visible for the current license.
    /// </summary>
    /// <param name="licenseFileData">The current license file data, or null if no license</param>
    /// <param name="entitlementCode">The entitlement code to check (e.g., "FILE_SERVER_ASSESSMENT")</param>
    /// <returns>True if the entitlement is visible and valid, false if hidden or invalid</returns>
    public static bool IsEntitlementVisible(LicenseFileData? licenseFileData, string entitlementCode)
    {
        // A blank code is never visible, even under a valid license.
        if (string.IsNullOrWhiteSpace(entitlementCode))
            return false;

        // Matching ignores case. A null license, an invalid license or null entitlements all hide
        // the feature.
        if (licenseFileData?.IsValid == true && 
            licenseFileData.Entitlements?.Any(e => string.Equals(e.Code, entitlementCode, StringComparison.OrdinalIgnoreCase)) == true)
        {
            return true;
        }

        // Do NOT treat missing license data as "show everything".
        // Hide ALL tiles until the app has actual license data.
        return false;
    }

    /// <summary>
    /// Checks if any entitlements are visible for the current license.
    /// </summary>
    /// <param name="licenseFileData">The current license file data, or null if no license</param>
    /// <returns>True if any entitlements are visible and valid, false if no valid license</returns>
    public static bool HasAnyEntitlements(LicenseFileData? licenseFileData)
    {
        // A valid license that has no entitlements still counts as having none.
        if (licenseFileData?.IsValid == true && 
            licenseFileData.Entitlements != null && 
            licenseFileData.Entitlements.Any())
            return true;

        // Do NOT treat missing license data as "show everything".
        return false;
    }

    /// <summary>
    /// Gets all entitlement codes that are valid for the current license.
    /// </summary>
    /// <param name="licenseFileData">The current license file data, or null if no license</param>
    /// <returns>Collection of valid entitlement codes, empty collection if no valid license</returns>
    public static IEnumerable<string> GetEntitlementCodes(LicenseFileData? licenseFileData)
    {
        if (licenseFileData?.IsValid != true || licenseFileData.Entitlements == null)
            return Enumerable.Empty<string>();
        
        // Entries with a blank code are dropped. The list is built now, so later changes to the
        // license do not alter it.
        return licenseFileData.Entitlements
            .Where(e => !string.IsNullOrWhiteSpace(e.Code))
            .Select(e => e.Code)
            .ToList();
    }

    /// <summary>
    /// Checks if all provided entitlement codes are visible for the current license.
    /// </summary>
    /// <param name="licenseFileData">The current license file data</param>
    /// <param name="entitlementCodes">The entitlement codes to check</param>
    /// <returns>True if all codes are visible, false otherwise</returns>
    public static bool AreAllEntitlementsVisible(LicenseFileData? licenseFileData, params string[] entitlementCodes)
    {
        // An empty set of codes returns false here rather than the vacuous true that All would
        // give.
        if (entitlementCodes == null || entitlementCodes.Length == 0)
            return false;

        return entitlementCodes.All(code => IsEntitlementVisible(licenseFileData, code));
    }

    /// <summary>
    /// Checks if any of the provided entitlement codes are visible for the current license.
    /// </summary>
    /// <param name="licenseFileData">The current license file data</param>
    /// <param name="entitlementCodes">The entitlement codes to check</param>
    /// <returns>True if any code is visible, false otherwise</returns>
    public static bool IsAnyEntitlementVisible(LicenseFileData? licenseFileData, params string[] entitlementCodes)
    {
        // An empty set of codes returns false, matching Any on an empty set.
        if (entitlementCodes == null || entitlementCodes.Length == 0)
            return false;

        return entitlementCodes.Any(code => IsEntitlementVisible(licenseFileData, code));
    }
}
