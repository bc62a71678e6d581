using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TeldeVia.DataCollection.Compute;

/// <summary>The vSAN health capture reduced to what diagnostics may keep.</summary>
internal sealed record VmwareVsanPerfServiceHealth(
    string GroupHealth,
    int? TrackedHosts,
    List<(string TestId, string TestHealth, int ListedHosts)> NonGreenTests);

/// <summary>What a component re-reads when it is initialised again after a session refresh.</summary>
[Flags]
internal enum ComponentInitializationOptions
{
    None = 0,
    RefreshVsanVersion = 1,
}

/// <summary>
/// Reduces vSAN request and fault values to bounded tokens for logs and diagnostics, so no
/// identifier, host name or free text from the server reaches them.
/// </summary>
internal static partial class VmwareVsanSafeTelemetry
{
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    /// <summary>The entity family of a vSAN entity reference: "host-domclient:*" gives "host-domclient".</summary>
    internal static string Family(string? entityRefId)
    {
        if (string.IsNullOrWhiteSpace(entityRefId))
        {
            return "n/a";
        }
        var family = entityRefId.Trim().Split(':')[0];
        return Token().IsMatch(family) ? family : "Other";
    }

    /// <summary>The fault type without a namespace prefix, or "Other" when it is not a plain name.</summary>
    internal static string FaultType(string? faultType)
    {
        var name = (faultType ?? string.Empty).Split(':').Last();
        return Token().IsMatch(name) ? name : "Other";
    }

    /// <summary>The reason class of a failure, from the same fixed list as vSphere faults.</summary>
    internal static string FaultCategory(VmwareVsanFailure failure) =>
        failure.PmemNotMonitored ? "PmemNotMonitored" : VMware.ClassifySoapFaultReason(failure.Message ?? string.Empty);

    /// <summary>A window bound as a UTC timestamp, "n/a" when absent and "unparsed" when not a time.</summary>
    internal static string Window(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "Unknown")
        {
            return "n/a";
        }
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            : "unparsed";
    }

    /// <summary>
    /// What part of the request a fault rejects: the invalid property when it is a plain name,
    /// "entityRefId" when the rejected value is an entity reference, "none" without one.
    /// </summary>
    internal static string FaultDiscriminator(XElement fault)
    {
        var property = fault.Descendants().FirstOrDefault(element => element.Name.LocalName == "invalidProperty")?.Value.Trim();
        if (string.IsNullOrEmpty(property))
        {
            return "none";
        }
        if (property.EndsWith(":*", StringComparison.Ordinal))
        {
            return "entityRefId";
        }
        return Token().IsMatch(property) ? property : "other";
    }
}
