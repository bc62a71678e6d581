using Serilog.Core;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Log enricher that carries application context properties.
/// </summary>
public interface IApplicationContextEnricher : ILogEventEnricher
{
    /// <summary>
    /// Kept separate from SetProperty so the key can be masked when it is logged.
    /// </summary>
    void SetLicenseKey(string licenseKey);

    void SetProperty(string key, object? value);

    void RemoveProperty(string key);

    /// <summary>
    /// Returns the key in masked form for display and logs instead of the raw value.
    /// </summary>
    string GetMaskedLicenseKey();
}
