/*
 * Rewrites each log event before it reaches an inner sink. Template text, every property value
 * (walked through sequences, structures and dictionaries) and exception text go through
 * SensitiveDataRedactor, while values under sensitive names, ScanConfig host, user and directory
 * fields, and placeholders right after a secret label become "***". An event with nothing to
 * change is forwarded as the same instance; otherwise a new event is built, copying lists only
 * from their first changed item. Create builds and owns a Verbose inner logger from the caller's
 * sink setup; the public constructor leaves disposal of the inner sink to its caller.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;
using TeldeVia.Core.Security;

namespace TeldeVia.Core.Logging;

internal sealed partial class SensitiveDataRedactingSink : ILogEventSink, IDisposable
{
    /// <summary>
    /// Names longer than this are judged on their first 1024 characters only, bounding the
    /// normalization work.
    /// </summary>
    private const int MaxPropertyNameLength = 1024;
    private static readonly MessageTemplateParser MessageTemplateParser = new();
    /// <summary>
    /// Exact matches after normalization: "Session_Id" becomes "sessionid" and is masked, while
    /// "MyToken" is not listed here and ends in no listed suffix.
    /// </summary>
    private static readonly string[] SensitivePropertyNames =
    [
        "password", "pwd", "secret", "token", "apikey", "accesskey",
        "accesstoken", "refreshtoken", "clientsecret", "session", "sessionid",
        "sessiontoken", "sastoken", "authorization", "credential", "licensekey",
        "sessid", "isisessid", "isicsrf",
    ];
    /// <summary>
    /// Suffix matches after normalization: "DbPassword" becomes "dbpassword" and ends in
    /// "password", so its value is masked whatever it holds.
    /// </summary>
    private static readonly string[] SensitivePropertySuffixes =
    [
        "password", "pwd", "secret", "apikey", "accesskey", "privatekey",
        "secretkey", "connectionstring", "credential", "licensekey",
        "accesstoken", "refreshtoken", "clienttoken", "sessiontoken",
        "sastoken", "authtoken", "bearertoken", "csrftoken",
    ];
    /// <summary>
    /// Matches text that ends in a secret label, optionally followed by one opening quote; the
    /// trailing $ requires the label to sit right before the placeholder, so "password={Pw}" masks
    /// Pw but "password is set, user {User}" does not mask User.
    /// </summary>
    private static readonly Regex SecretLabelBeforePlaceholder = new(
        @"(?i)(?:\b(?:pass(?:word|wd)?|pwd|secret|client[_\-]?secret|api[_\-]?key|access[_\-]?token|refresh[_\-]?token|auth[_\-]?token|token|session(?:[_\-]?id)?|sessid|isisessid|isicsrf|vmware_soap_session|vmware-api-session-id|csrf[_\-]?token)\s*[=:]|\bAuthorization\s*:(?:\s*(?:Basic|Bearer|License))?|\bX-CSRF-Token\s*:)\s*[""']?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ILogEventSink _innerSink;
    private readonly IDisposable? _disposable;

    /// <summary>
    /// Sinks wrapped this way are not disposed by this instance.
    /// </summary>
    public SensitiveDataRedactingSink(ILogEventSink innerSink)
        : this(innerSink, disposeInner: false) { }

    private SensitiveDataRedactingSink(ILogEventSink innerSink, bool disposeInner)
    {
        _innerSink = innerSink ?? throw new ArgumentNullException(nameof(innerSink));
        // Only an owned inner sink is kept for disposal, and only when it implements IDisposable.
        _disposable = disposeInner ? innerSink as IDisposable : null;
    }

    public static SensitiveDataRedactingSink Create(Action<LoggerSinkConfiguration> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);

        // The inner logger opens at Verbose so it drops nothing the outer pipeline already let
        // through; its default minimum would otherwise discard events below Information.
        LoggerConfiguration innerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Verbose();
        configure(innerConfiguration.WriteTo);
        // The returned sink owns the inner logger and disposes it.
        return new SensitiveDataRedactingSink(
            innerConfiguration.CreateLogger(),
            disposeInner: true);
    }

    public void Emit(LogEvent logEvent)
    {
        LogEvent redacted = Redact(logEvent);
        _innerSink.Emit(redacted);
    }

    public void Dispose() => _disposable?.Dispose();

    internal static LogEvent Redact(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        bool changed = false;
        // The template is redacted on its own text and reparsed only if that changed, so the
        // event's tokens match its new text.
        string redactedTemplateText =
            SensitiveDataRedactor.Redact(logEvent.MessageTemplate.Text);
        MessageTemplate redactedTemplate = logEvent.MessageTemplate;
        if (!string.Equals(
                redactedTemplateText,
                logEvent.MessageTemplate.Text,
                StringComparison.Ordinal))
        {
            redactedTemplate = MessageTemplateParser.Parse(redactedTemplateText);
            changed = true;
        }

        // Labels are searched in the original template, so a label the redactor rewrote still
        // marks its placeholder.
        HashSet<string>? labelledSecretPlaceholders =
            FindLabelledSecretPlaceholders(logEvent.MessageTemplate);
        // Stays null until a property changes; the copy of the properties is built only from then
        // on.
        List<LogEventProperty>? redactedProperties = null;
        int propertyIndex = 0;
        foreach (KeyValuePair<string, LogEventPropertyValue> property in logEvent.Properties)
        {
            bool propertyChanged = false;
            LogEventPropertyValue redactedValue;
            // This exemption also overrides a secret label before its placeholder.
            if (string.Equals(property.Key, "ScanDirectory", StringComparison.Ordinal))
            {
                // The scan directory property is passed through unchanged.
                redactedValue = property.Value;
            }
            else if (labelledSecretPlaceholders?.Contains(property.Key) == true)
            {
                propertyChanged = true;
                // A labelled placeholder is masked as a whole, whatever its value type.
                redactedValue = new ScalarValue("***");
            }
            else
            {
                redactedValue = RedactValue(property.Value, ref propertyChanged, property.Key);
            }

            if (propertyChanged)
            {
                redactedProperties ??= new List<LogEventProperty>(logEvent.Properties.Count);
                // On the first change, the properties already passed over are copied in first.
                // Example: with A, B, C and only B changed, B's step copies A, then adds masked B,
                // and C is appended unchanged.
                if (redactedProperties.Count == 0)
                {
                    foreach (KeyValuePair<string, LogEventPropertyValue> processed in logEvent.Properties.Take(propertyIndex))
                    {
                        redactedProperties.Add(new LogEventProperty(processed.Key, processed.Value));
                    }
                }

                changed = true;
                redactedProperties.Add(new LogEventProperty(property.Key, redactedValue));
            }
            else
            {
                redactedProperties?.Add(new LogEventProperty(property.Key, property.Value));
            }

            propertyIndex++;
        }

        // The exception is checked even when nothing else changed, since its text alone can
        // require a new event.
        Exception? redactedException = RedactException(logEvent.Exception, ref changed);
        if (!changed)
        {
            // No change means no allocation: the same event instance goes on to the inner sink.
            return logEvent;
        }

        // When only the template or exception changed, the properties are carried over as they
        // are.
        IEnumerable<LogEventProperty> properties = redactedProperties
            ?? logEvent.Properties.Select(property => new LogEventProperty(property.Key, property.Value));
        // Trace and span ids are carried over only when both are present; otherwise the event is
        // rebuilt without either.
        return logEvent.TraceId is ActivityTraceId traceId && logEvent.SpanId is ActivitySpanId spanId
            ? new LogEvent(
                logEvent.Timestamp,
                logEvent.Level,
                redactedException,
                redactedTemplate,
                properties,
                traceId,
                spanId)
            : new LogEvent(
                logEvent.Timestamp,
                logEvent.Level,
                redactedException,
                redactedTemplate,
                properties);
    }

    private static LogEventPropertyValue RedactValue(
        LogEventPropertyValue value,
        ref bool changed,
        string? propertyName = null)
    {
        // The name check wins over content: a sensitive name masks the whole value, nested or not,
        // unless it is a LicenseKey or MaskedLicenseKey string already in the canonical masked
        // form.
        if (IsSensitivePropertyName(propertyName)
            && !IsApprovedMaskedLicenseValue(propertyName!, value))
        {
            changed = true;
            return new ScalarValue("***");
        }

        switch (value)
        {
            case ScalarValue scalar:
                switch (scalar.Value)
                {
                    case string text:
                        return RedactScalarText(value, text, ref changed);
                    case null:
                        return value;
                }

                // Non-string scalars are rendered with the invariant culture and redacted as text;
                // if redaction changes them, the new scalar holds a string, not the original type.
                if (Convert.ToString(scalar.Value, System.Globalization.CultureInfo.InvariantCulture) is { } scalarText)
                {
                    return RedactScalarText(value, scalarText, ref changed);
                }

                return value;
            case SequenceValue sequence:
                bool elementChanged = false;
                List<LogEventPropertyValue>? elements = null;
                int elementIndex = 0;
                foreach (LogEventPropertyValue element in sequence.Elements)
                {
                    bool childChanged = false;
                    // Sequence elements carry no name, so only their content, or names inside
                    // nested structures and dictionaries, can cause masking.
                    LogEventPropertyValue elementValue =
                        RedactValue(element, ref childChanged);
                    if (childChanged)
                    {
                        if (elements is null)
                        {
                            elements = new List<LogEventPropertyValue>(sequence.Elements.Count);
                            // Copy-on-write: the unchanged elements before the first change are
                            // copied once, then every later element is appended.
                            elements.AddRange(sequence.Elements.Take(elementIndex));
                        }

                        elementChanged = true;
                        elements.Add(elementValue);
                    }
                    else
                    {
                        elements?.Add(element);
                    }
                    elementIndex++;
                }

                if (elementChanged)
                {
                    changed = true;
                    return new SequenceValue(elements!);
                }

                return value;
            case StructureValue structure:
                bool structureChanged = false;
                List<LogEventProperty>? structureProperties = null;
                int structurePropertyIndex = 0;
                foreach (LogEventProperty property in structure.Properties)
                {
                    // For a ScanConfig structure, Hostname, Username and DirectoryPath are masked
                    // without looking at their values.
                    bool propertyChanged = IsSensitiveStructureProperty(structure.TypeTag, property.Name);
                    LogEventPropertyValue propertyValue =
                        propertyChanged
                            ? new ScalarValue("***")
                            : RedactValue(property.Value, ref propertyChanged, property.Name);
                    if (propertyChanged)
                    {
                        if (structureProperties is null)
                        {
                            structureProperties = new List<LogEventProperty>(structure.Properties.Count);
                            structureProperties.AddRange(
                                structure.Properties.Take(structurePropertyIndex));
                        }

                        structureChanged = true;
                        structureProperties.Add(new LogEventProperty(property.Name, propertyValue));
                    }
                    else
                    {
                        structureProperties?.Add(property);
                    }

                    structurePropertyIndex++;
                }

                if (structureChanged)
                {
                    changed = true;
                    return new StructureValue(structureProperties!, structure.TypeTag);
                }

                return value;
            case DictionaryValue dictionary:
                bool dictionaryChanged = false;
                List<KeyValuePair<ScalarValue, LogEventPropertyValue>>? entries = null;
                int entryIndex = 0;
                foreach (KeyValuePair<ScalarValue, LogEventPropertyValue> entry in dictionary.Elements)
                {
                    bool entryChanged = false;
                    // The key is redacted by content and comes back as a scalar, since no name is
                    // passed for it; the value is judged by the original key text, so an entry
                    // keyed "password" is masked like a property of that name, while non-string
                    // keys give no name.
                    ScalarValue key = (ScalarValue)RedactValue(entry.Key, ref entryChanged);
                    string? keyText = entry.Key.Value as string;
                    LogEventPropertyValue item = RedactValue(entry.Value, ref entryChanged, keyText);
                    if (entryChanged)
                    {
                        if (entries is null)
                        {
                            entries = new List<KeyValuePair<ScalarValue, LogEventPropertyValue>>(dictionary.Elements.Count);
                            entries.AddRange(dictionary.Elements.Take(entryIndex));
                        }

                        dictionaryChanged = true;
                        entries.Add(new KeyValuePair<ScalarValue, LogEventPropertyValue>(key, item));
                    }
                    else
                    {
                        entries?.Add(entry);
                    }
                    entryIndex++;
                }

                if (dictionaryChanged)
                {
                    changed = true;
                    return new DictionaryValue(entries!);
                }

                return value;
            default:
                return value;
        }
    }

    private static HashSet<string>? FindLabelledSecretPlaceholders(MessageTemplate template)
    {
        // previousText holds only the text token directly before each placeholder and is cleared
        // after it, so in "password={A}{B}" only A is masked.
        HashSet<string>? names = null;
        string previousText = string.Empty;
        foreach (MessageTemplateToken token in template.Tokens)
        {
            if (token is TextToken text)
            {
                previousText = text.Text;
                continue;
            }

            if (token is not PropertyToken property)
            {
                continue;
            }

            // A placeholder that directly follows a secret label has its
            // value masked.
            if (SecretLabelBeforePlaceholder.IsMatch(previousText))
            {
                (names ??= new HashSet<string>(StringComparer.Ordinal))
                    .Add(property.PropertyName);
            }

            previousText = string.Empty;
        }

        return names;
    }

    private static bool IsApprovedMaskedLicenseValue(
        string propertyName,
        LogEventPropertyValue value)
    {
        // A license key is let through only as a string the helper accepts as its canonical masked
        // form; anything else under these names is masked.
        return (string.Equals(propertyName, "LicenseKey", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyName, "MaskedLicenseKey", StringComparison.OrdinalIgnoreCase))
            && value is ScalarValue { Value: string maskedKey }
            && global::TeldeVia.Core.Helpers.Keygen.LicenseKeyHelper.IsCanonicalMaskedForLogging(maskedKey);
    }

    /// <summary>
    /// Compares the name without case, underscores, dashes, dots or spaces, so "api_key", "ApiKey"
    /// and "X-Api-Key" read alike: a listed name, or a name ending in a listed suffix, is
    /// sensitive. Only the first MaxPropertyNameLength characters are looked at.
    /// </summary>
    private static bool IsSensitivePropertyName(string? propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
        {
            return false;
        }

        var normalized = new System.Text.StringBuilder(Math.Min(propertyName.Length, MaxPropertyNameLength));
        foreach (char c in propertyName.AsSpan(0, Math.Min(propertyName.Length, MaxPropertyNameLength)))
        {
            // Example: "Client.Secret" normalizes to "clientsecret", a listed name.
            if (c is not ('_' or '-' or '.' or ' '))
            {
                normalized.Append(char.ToLowerInvariant(c));
            }
        }

        string name = normalized.ToString();
        return SensitivePropertyNames.Contains(name, StringComparer.Ordinal)
            || SensitivePropertySuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal));
    }

    private static bool IsSensitiveStructureProperty(string? typeTag, string propertyName) =>
        string.Equals(typeTag, "ScanConfig", StringComparison.Ordinal)
        && (string.Equals(propertyName, nameof(Models.ScanConfig.Hostname), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(Models.ScanConfig.Username), StringComparison.Ordinal)
            || string.Equals(
                propertyName,
                nameof(Models.ScanConfig.DirectoryPath),
                StringComparison.Ordinal));

    private static LogEventPropertyValue RedactScalarText(
        LogEventPropertyValue originalValue,
        string text,
        ref bool changed)
    {
        // A string scalar is replaced only when redaction actually changed its text; otherwise the
        // original value object is returned.
        string redacted = SensitiveDataRedactor.Redact(text);
        if (!string.Equals(text, redacted, StringComparison.Ordinal))
        {
            changed = true;
            return new ScalarValue(redacted);
        }

        return originalValue;
    }

    private static Exception? RedactException(Exception? exception, ref bool changed)
    {
        if (exception is null)
        {
            return null;
        }

        // The exception is replaced before the inner sink formats it, so its
        // text is written only in redacted form.
        string originalText = exception.ToString();
        // The full ToString text, including stack trace and inner exceptions, is what gets
        // compared, so a secret anywhere in it triggers the wrapper.
        string redactedText = SensitiveDataRedactor.Redact(originalText);
        if (string.Equals(originalText, redactedText, StringComparison.Ordinal))
        {
            return exception;
        }

        changed = true;
        return new RedactedLogException(exception, redactedText);
    }

    private sealed class RedactedLogException : Exception
    {
        private readonly string _redactedText;

        /// <summary>
        /// The message is redacted separately from the full text; the wrapper gets no inner
        /// exception or stack trace of its own, and ToString returns the redacted full text
        /// captured from the original.
        /// </summary>
        public RedactedLogException(Exception original, string redactedText)
            : base(SensitiveDataRedactor.Redact(original.Message))
        {
            // The wrapper's own type differs from the original, so the original's full type name
            // is kept on it.
            OriginalExceptionType = original.GetType().FullName ?? original.GetType().Name;
            _redactedText = redactedText;
        }

        public string OriginalExceptionType { get; }

        public override string ToString() => _redactedText;
    }
}
