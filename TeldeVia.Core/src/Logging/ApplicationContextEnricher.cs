/*
 * Stamps every Serilog event with a masked license key, the entry assembly's version and a
 * changeable set of custom properties. The setters and Enrich share one lock. Enrich copies the
 * key and dictionary under that lock, then writes the properties outside it. Custom properties are
 * written last, so one named "LicenseKey" or "ApplicationVersion" replaces the built-in value.
 */
using Serilog.Core;
using Serilog.Events;
using TeldeVia.Core.Helpers.Keygen;

namespace TeldeVia.Core.Logging;

public sealed class ApplicationContextEnricher : IApplicationContextEnricher, ILogEventEnricher
{
    private readonly string _assemblyVersion;

    private readonly object _lock = new();
    private readonly Dictionary<string, object?> _properties = [];
    private string? _licenseKey;

    public ApplicationContextEnricher()
    {
        // Falls back to "Unknown" when there is no entry assembly or it carries no version.
        _assemblyVersion = System.Reflection.Assembly.GetEntryAssembly()
            ?.GetName().Version?.ToString() ?? "Unknown";

        // ProcessId is seeded as an ordinary custom property, so SetProperty can overwrite it and
        // RemoveProperty can drop it.
        _properties["ProcessId"] = Environment.ProcessId;
    }

    public void SetLicenseKey(string? licenseKey)
    {
        lock (_lock) _licenseKey = licenseKey;
    }

    public void SetProperty(string key, object? value)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Property key cannot be null or empty.", nameof(key));

        lock (_lock) _properties[key] = value;
    }

    public void RemoveProperty(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;

        lock (_lock) _properties.Remove(key);
    }

    public string? GetMaskedLicenseKey()
    {
        lock (_lock) return MaskLicenseKey(_licenseKey);
    }

    public void Enrich(
        LogEvent logEvent,
        ILogEventPropertyFactory propertyFactory)
    {
        string? key;
        Dictionary<string, object?> snapshot;

        lock (_lock)
        {
            key = _licenseKey;
            // The copy lets the loop below run without the lock while other threads add or remove
            // keys.
            snapshot = new Dictionary<string, object?>(_properties);
        }

        // A "LicenseKey" property is written even when no key is set, with a null value.
        logEvent.AddOrUpdateProperty(
            propertyFactory.CreateProperty("LicenseKey", MaskLicenseKey(key)));

        logEvent.AddOrUpdateProperty(
            propertyFactory.CreateProperty("ApplicationVersion", _assemblyVersion));

        foreach (var (k, v) in snapshot)
            logEvent.AddOrUpdateProperty(
                propertyFactory.CreateProperty(k, v));
    }

    private static string? MaskLicenseKey(string? licenseKey)
    {
        // A null or empty key is returned unchanged, so LicenseKeyHelper only ever sees non-empty
        // keys.
        if (string.IsNullOrEmpty(licenseKey))
            return licenseKey;

        return LicenseKeyHelper.MaskForLogging(licenseKey);
    }
}
