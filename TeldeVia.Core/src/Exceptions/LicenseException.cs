/*
 * Defines three exception types for license and network failures. LicenseConfigurationException
 * keeps the missing configuration keys as a read-only list and carries it through formatter
 * serialization. LicenseKeyRejectedException holds one of three license error codes behind a fixed
 * user-facing message, and its static parser extracts that code from a JSON response body.
 * NetworkConnectivityException adds only the standard constructors.
 */
using System.Runtime.Serialization;
using System.Text.Json;

namespace TeldeVia.Core.Exceptions;

/// <summary>Agent license configuration is missing or empty.</summary>
[Serializable]
public class LicenseConfigurationException : Exception
{
    public IReadOnlyList<string> MissingConfigurationKeys { get; }

    public LicenseConfigurationException(IEnumerable<string> missingKeys)
        : base($"License configuration is incomplete. Missing keys: {string.Join(", ", missingKeys)}")
    {
        // The keys are copied with ToList, so later changes to the passed sequence do not show
        // through this property.
        MissingConfigurationKeys = missingKeys.ToList().AsReadOnly();
    }

    public LicenseConfigurationException(IEnumerable<string> missingKeys, string message)
        : base(message)
    {
        MissingConfigurationKeys = missingKeys.ToList().AsReadOnly();
    }

    public LicenseConfigurationException(IEnumerable<string> missingKeys, string message, Exception innerException)
        : base(message, innerException)
    {
        MissingConfigurationKeys = missingKeys.ToList().AsReadOnly();
    }

    protected LicenseConfigurationException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        // If the stored value is null or not a List<string>, the property falls back to an empty
        // list, so it is never null.
        MissingConfigurationKeys = (info.GetValue(nameof(MissingConfigurationKeys), typeof(List<string>)) as List<string>)?.AsReadOnly()
            ?? new List<string>().AsReadOnly();
    }

    [Obsolete("This API supports obsolete formatter-based serialization. It should not be called or extended by application code.")]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        // The keys are stored as a List<string> so that the serialization constructor can read
        // them back with the same type.
        info.AddValue(nameof(MissingConfigurationKeys), MissingConfigurationKeys.ToList());
    }
}

/// <summary>
/// Upload service returned LICENSE_KEY_MISSING, LICENSE_KEY_FORMAT_INVALID, or LICENSE_KEY_INVALID.
/// </summary>
public sealed class LicenseKeyRejectedException : Exception
{
    /// <summary>Short, non-technical copy used when surfacing the rejection to API callers (no filesystem paths).</summary>
    public const string UserMessage =
        "The upload service did not accept this license key; it may have expired or been replaced. Check or re-enter the license, or save locally and contact ObroLix support.";

    /// <summary>
    /// The message is always UserMessage, and the code passed in is kept only in ErrorCode.
    /// </summary>
    public LicenseKeyRejectedException(string errorCode)
        : base(UserMessage)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }

    public static string? TryGetLicenseErrorCode(string? responseBody)
    {
        // Returns null for an empty or whitespace body, malformed or non-object JSON, or a body
        // with no matching license code.
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!string.Equals(prop.Name, "errorCode", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (prop.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var code = prop.Value.GetString()?.Trim().ToUpperInvariant();
                // The first string-valued property named "errorCode" in any letter case decides
                // the result. " license_key_invalid " is trimmed and upper-cased and returns
                // "LICENSE_KEY_INVALID", while any other code returns null without looking at
                // later properties.
                return code is "LICENSE_KEY_MISSING" or "LICENSE_KEY_FORMAT_INVALID" or "LICENSE_KEY_INVALID"
                    ? code
                    : null;
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>Transport-level failure: DNS, socket, TLS, closed or reset connection.</summary>
[Serializable]
public class NetworkConnectivityException : Exception
{
    public NetworkConnectivityException() { }

    public NetworkConnectivityException(string message)
        : base(message) { }

    public NetworkConnectivityException(string message, Exception innerException)
        : base(message, innerException) { }

    protected NetworkConnectivityException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }
}
