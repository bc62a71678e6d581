using System;
using System.Collections.Generic;

namespace TeldeVia.Core.Models.Keygen;

/// <summary>
/// The licence as this machine last knew it: the licence record, its entitlements and the
/// customer metadata from the licence service. Saved as JSON under Logs/licenseFileData.json and
/// cloned by a JSON round trip, so every field is a plain settable property.
/// </summary>
public class LicenseFileData
{
    public License? License { get; set; }

    public List<Entitlement>? Entitlements { get; set; }

    public bool IsValid { get; set; }

    public ValidationCode? ValidationCode { get; set; }

    public LicenseRemoteFailureKind? RemoteFailureKind { get; set; }

    public DateTime? Issued { get; set; }

    public string? SalesForceID { get; set; }

    public string? CustomerName { get; set; }

    public string? CustomerEmail { get; set; }

    public string? TenantId { get; set; }

    public string? Lab { get; set; }

    public string? AutoUpdaterURL { get; set; }

    public string? SiteNameString { get; set; }

    public List<string>? SiteNameList { get; set; }

    public string? ProjectNameString { get; set; }

    public List<string>? ProjectNameList { get; set; }

    public string? ProductId { get; set; }

    public string? BrandName { get; set; }

    /// <summary>Clears every field, so nothing of a previous licence survives.</summary>
    public void ResetValuesToNull()
    {
        License = null;
        Entitlements = null;
        IsValid = false;
        ValidationCode = null;
        RemoteFailureKind = null;
        Issued = null;
        SalesForceID = null;
        CustomerName = null;
        CustomerEmail = null;
        TenantId = null;
        Lab = null;
        AutoUpdaterURL = null;
        SiteNameString = null;
        SiteNameList = null;
        ProjectNameString = null;
        ProjectNameList = null;
        ProductId = null;
        BrandName = null;
    }
}
