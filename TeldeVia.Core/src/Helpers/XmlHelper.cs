using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Guards VMware collection output so a directory with no readable inventory or performance XML is
/// rejected before delivery.
/// </summary>
internal static class VmwarePayloadGuard
{
    internal const string PayloadMissingCode = "vmware_payload_missing";

    internal static readonly IReadOnlySet<string> InventoryFileBaseNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cluster", "ClusterList", "ClusterPowercli", "Datastore", "DatastoreAll",
            "DatastoreClusterList", "DatastoreList", "DCandFolders", "DCList",
            "DistributedVirtualPortgroup", "DistributedVirtualPortgroupAll",
            "DistributedVirtualSwitch", "DistributedVirtualSwitchAll", "HostList",
            "HostSystem", "HostSystemAll", "License", "ManagedEntity", "ManagedEntityAll",
            "ResourcePool", "ResourcePoolAll", "ResourcePoolPowercli", "Vapp",
            "VirtualMachine", "VirtualMachineAll", "VMList"
        };
    internal static readonly IReadOnlyList<string> PerformanceFolders = ["P", "vSAN_P"];

    /// <summary>
    /// True when the parent folder is named VMware or the directory holds one of the known VMware
    /// manifest or recovery files.
    /// </summary>
    internal static bool IsVmwareDirectory(string directory)
    {
        var normalized = NormalizeDirectory(directory);
        // This checks the parent's name, so a directory directly under a VMware folder counts even
        // without any manifest file.
        return string.Equals(Path.GetFileName(Path.GetDirectoryName(normalized)), "VMware", StringComparison.OrdinalIgnoreCase) ||
               File.Exists(Path.Join(normalized, "VMwareCollectionInventory.json")) ||
               File.Exists(Path.Join(normalized, "vmware_collection_manifest.json")) ||
               File.Exists(Path.Join(normalized, "VMwareHandoffRecovery.json"));
    }

    /// <summary>
    /// Full path without a trailing separator, so Path.GetDirectoryName returns the real parent and
    /// not the directory itself.
    /// </summary>
    internal static string NormalizeDirectory(string directory)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    /// <summary>
    /// Non-VMware directories pass without any check; VMware ones throw when no usable payload is
    /// found.
    /// </summary>
    internal static void ValidateIfVmware(string directory)
    {
        if (IsVmwareDirectory(directory))
            RequirePayload(NormalizeDirectory(directory));
    }

    /// <summary>
    /// Accepts a known base name with an optional numeric suffix, e.g. "HostList_3.xml" becomes
    /// "HostList", while "HostList_a.xml" and "HostList_.xml" keep their full stem and fail.
    /// </summary>
    internal static bool IsInventoryFileName(string fileName)
    {
        if (!HasXmlExtension(fileName)) return false;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var split = stem.LastIndexOf('_');
        // The suffix is stripped only when the underscore is neither first nor last and everything
        // after it is digits.
        if (split > 0 && split < stem.Length - 1 &&
            stem.AsSpan(split + 1).IndexOfAnyExceptInRange('0', '9') < 0)
            stem = stem[..split];
        return InventoryFileBaseNames.Contains(stem);
    }

    /// <summary>
    /// One usable inventory file at top level or one usable XML file in a performance folder is
    /// enough; anything else throws.
    /// </summary>
    internal static void RequirePayload(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            if (HasXmlExtension(file) && IsInventoryFileName(Path.GetFileName(file)) && IsUsableXml(file))
                return;
        }

        foreach (var folder in PerformanceFolders)
        {
            var performanceDirectory = Path.Join(directory, folder);
            if (!Directory.Exists(performanceDirectory)) continue;
            // Performance files are not matched against inventory names; any usable XML in these
            // folders counts.
            if (Directory.EnumerateFiles(performanceDirectory, "*", SearchOption.TopDirectoryOnly).Any(file => HasXmlExtension(file) && IsUsableXml(file)))
                return;
        }

        // The message starts with PayloadMissingCode so callers can recognise this failure from
        // the text.
        throw new InvalidDataException("vmware_payload_missing: VMware output contains no usable inventory or performance payload. Retain the source collection and recover its XML files before delivery.");
    }

    private static bool HasXmlExtension(string file)
        => string.Equals(Path.GetExtension(file), ".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A file is usable when it parses to the end, holds at least one element and has no element
    /// named Fault; an empty or unreadable file counts as unusable.
    /// </summary>
    private static bool IsUsableXml(string file)
    {
        try
        {
            // DTDs are prohibited and no resolver is set, so a file cannot pull in external
            // entities while it is checked.
            using var reader = XmlReader.Create(file, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true
            });
            var readableElement = false;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                readableElement = true;
                // A Fault element anywhere, in any namespace or letter case, marks the file as an
                // error response and not data.
                if (string.Equals(reader.LocalName, "Fault", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return readableElement;
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>
/// Shared XML utilities — security masking, sanitization, SOAP fault detection, metric counting.
/// </summary>
public static class XmlHelper
{
    /// <summary>
    /// Sensitive XML tags (case-insensitive) that should be masked for security.
    /// </summary>
    private static readonly HashSet<string> SensitiveTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "username",
        "token",
        "sessionid",
        "sessionkey",
        "authtoken",
        "binarysecuritytoken",
        "wsse:binarysecuritytoken",
        "secret",
        "licensekey",
        "apikey",
        "key",
        "encryptionkey",
        "privatekey",
        "sslthumbprint",
        "signaturevalue",
        "wst:requestedsecuritytoken"
    };

    // ── Security ──

    /// <summary>
    /// Masks sensitive XML elements (e.g., passwords, tokens) by replacing their content with "****".
    /// </summary>
    public static string MaskSensitiveXml(string xmlString)
    {
        if (string.IsNullOrEmpty(xmlString))
            return string.Empty;

        try
        {
            // Parsing first lets nested or attributed sensitive elements be masked; the regex
            // fallback only matches bare tags with no attributes.
            var doc = XDocument.Parse(xmlString);
            
            foreach (var element in doc.Descendants())
            {
                if (SensitiveTags.Contains(element.Name.LocalName))
                {
                    // Setting Value replaces any child elements too, so the whole subtree of a
                    // sensitive element is masked.
                    element.Value = "****";
                }
            }
            
            // Successful parsing returns reformatted, indented XML, not the input layout.
            return doc.ToString();
        }
        catch (XmlException)
        {
            // If parsing fails, fallback to manual regex masking
            string maskedXml = xmlString;
            foreach (var tag in SensitiveTags)
            {
                // The lazy match stops at the first closing tag, so each element is masked on its
                // own and not merged with later ones.
                string pattern = $"(<{Regex.Escape(tag)}>)[\\s\\S]*?(</{Regex.Escape(tag)}>)";
                string replacement = "$1****$2";
                maskedXml = Regex.Replace(maskedXml, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            return maskedXml;
        }
    }

    /// <summary>
    /// Sanitizes input string to prevent XML injection by stripping invalid characters and escaping special XML characters.
    /// </summary>
    public static string MakeXmlSafe(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        // Invalid characters are removed before escaping so that no stray control character
        // survives inside the escaped text.
        return System.Security.SecurityElement.Escape(StripInvalidXmlChars(input));
    }

    /// <summary>
    /// Removes characters disallowed in XML 1.0:
    /// most C0 controls, lone UTF-16 surrogates, and the U+FFFE/U+FFFF noncharacters.
    /// Valid whitespace (tab, LF, CR) and valid non-BMP characters are preserved.
    /// </summary>
    private static string StripInvalidXmlChars(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        var sb = new StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '\t' || c == '\n' || c == '\r' ||
                (c >= 0x20 && c <= 0xD7FF) ||
                (c >= 0xE000 && c <= 0xFFFD))
            {
                sb.Append(c);
            }
            else if (char.IsHighSurrogate(c) && i + 1 < input.Length && char.IsLowSurrogate(input[i + 1]))
            {
                // A valid surrogate pair is copied whole and its low half skipped; lone halves
                // fall through and are dropped.
                sb.Append(c).Append(input[i + 1]);
                i++;
            }
        }

        return sb.ToString();
    }


    // ── SOAP Fault Detection ──

    /// <summary>
    /// Detects SOAP faults in response XML.
    /// </summary>
    /// <param name="doc">Parsed XML document.</param>
    /// <param name="namespaceManager">XML namespace manager with soapenv, db8, vim25 bindings.</param>
    /// <param name="customFaultMessageXPath">Optional custom XPath for detailed fault message extraction.</param>
    /// <returns>Tuple: (hasFault, faultMessage).</returns>
    public static (bool hasFault, string faultMessage) DetectSoapFault(
        XDocument doc, XmlNamespaceManager namespaceManager, string? customFaultMessageXPath = null)
    {
        // Only the first soapenv:Fault is reported; the prefix must be bound in namespaceManager
        // or the XPath call throws.
        var faultNode = doc.XPathSelectElement("//soapenv:Fault", namespaceManager);
        if (faultNode == null)
            return (false, string.Empty);

        if (!string.IsNullOrEmpty(customFaultMessageXPath))
        {
            var detailedMessage = faultNode.XPathSelectElement(customFaultMessageXPath, namespaceManager)?.Value;
            if (!string.IsNullOrEmpty(detailedMessage))
                return (true, detailedMessage);
        }

        // faultstring is looked up with no namespace, as SOAP 1.1 places it unqualified inside
        // Fault.
        var faultString = faultNode.Element("faultstring")?.Value;
        if (!string.IsNullOrEmpty(faultString))
            return (true, faultString);

        var detail = faultNode.Element("detail");
        if (detail != null)
        {
            var msgElem = detail.Descendants().FirstOrDefault(e => e.Name.LocalName == "message");
            if (msgElem != null)
                return (true, msgElem.Value);
        }

        // A fault is always reported once the Fault element exists, even when no message text is
        // found.
        return (true, "Unknown SOAP fault");
    }

    // ── Line-by-line XML Extraction (for large files) ──

    /// <summary>
    /// Extracts entity ID from an XML string using regex (for large file line-by-line processing).
    /// </summary>
    public static string ExtractEntityId(string xmlString)
    {
        // Only the first entity in the string is returned; "Unknown" marks a missing match.
        var match = System.Text.RegularExpressions.Regex.Match(xmlString, @"<entity type=""[^""]+"">([^<]+)</entity>");
        if (!match.Success)
            return "Unknown";

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Extracts Interval ID from an XML string using regex.
    /// </summary>
    public static string ExtractInterval(string xmlString)
    {
        var match = System.Text.RegularExpressions.Regex.Match(xmlString, @"<intervalId>(\d+)</intervalId>");
        if (!match.Success)
            return "Unknown";

        return match.Groups[1].Value;
    }

    // ── Metric Counting ──

    /// <summary>
    /// Counts the number of metrics in an XML string using regex (for large files).
    /// </summary>
    public static int CountMetricsWithRegex(string xmlString)
    {
        if (string.IsNullOrEmpty(xmlString)) return 0;

        // Counts exact lowercase opening tags only; a tag with attributes or other casing is not
        // counted.
        return System.Text.RegularExpressions.Regex.Matches(xmlString, @"<metricId>").Count;
    }

    // ── WSU Header Stripping ──

    /// <summary>
    /// wsu: (WS-Security Utility) namespace URI used by vCenter SOAP envelopes.
    /// Per XML Namespaces spec, the prefix must be bound to this URI when
    /// wsu-prefixed elements like &lt;wsu:Timestamp&gt; are present but undeclared.
    /// </summary>
    private const string WsuNamespaceUri =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    /// <summary>
    /// Strips WSU-namespaced header elements (e.g. &lt;wsu:Timestamp&gt;) from incoming
    /// SOAP responses before further parsing. Prevents "undeclared namespace prefix"
    /// XML parse errors when the SOAP envelope's xmlns:wsu declaration lives far
    /// up the document tree (above the body element being extracted) or is omitted entirely.
    /// </summary>
    public static string StripWsuHeaders(string xmlString)
    {
        // Pre-pass: inject the missing wsu namespace declaration if elements
        // are present but the prefix is unbound (very common in vCenter SOAP responses).
        xmlString = PatchMissingWsuNamespace(xmlString);

        // The patch step already returns null or empty input unchanged, so this check only guards
        // the parse below.
        if (string.IsNullOrEmpty(xmlString))
            return xmlString;

        XDocument doc;
        try
        {
            // Parse failures return the patched string, so callers still get the namespace fix
            // even when stripping fails.
            doc = XDocument.Parse(xmlString, LoadOptions.PreserveWhitespace);
        }
        catch
        {
            return xmlString;
        }

        XNamespace wsuNs = WsuNamespaceUri;
        // Elements are collected with ToList first because removing them while the lazy
        // Descendants query runs would break the enumeration.
        var wsuElements = doc.Descendants().Where(e => e.Name.Namespace == wsuNs).ToList();
        foreach (var e in wsuElements)
            e.Remove();

        // Drop the xmlns:wsu attribute too so downstream re-parses don't see
        // an unused, ambiguous namespace declaration.
        doc.Root?.Attributes().FirstOrDefault(a => a.IsNamespaceDeclaration && a.Name.LocalName == "wsu")?.Remove();

        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Ensures the <c>wsu</c> namespace is declared on the document root when an undeclared
    /// <c>wsu:</c> prefix appears in the body. Returns a patched copy of the XML string if needed.
    /// </summary>
    public static string PatchMissingWsuNamespace(string xmlString)
    {
        if (string.IsNullOrEmpty(xmlString))
            return xmlString;

        // A plain substring test: "<wsu:" inside comments or CDATA also counts.
        bool usesWsu = xmlString.Contains("<wsu:");
        bool declarationPresent = xmlString.Contains("xmlns:wsu=");

        if (usesWsu && !declarationPresent)
        {
            try
            {
                // The parser is given the wsu binding, since a plain parse fails on the unbound prefix.
                var namespaces = new XmlNamespaceManager(new NameTable());
                namespaces.AddNamespace("wsu", WsuNamespaceUri);
                using var reader = XmlReader.Create(new StringReader(xmlString), new XmlReaderSettings(),
                    new XmlParserContext(null, namespaces, null, XmlSpace.None));
                var doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                doc.Root?.SetAttributeValue(XNamespace.Xmlns + "wsu", WsuNamespaceUri);
                xmlString = doc.ToString(SaveOptions.DisableFormatting);
            }
            catch
            {
                // If parsing fails, leave the original string alone.
            }
        }

        return xmlString;
    }
}
