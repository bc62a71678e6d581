using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

/// <summary>
/// One subsystem image from the symcfg cuimage list: its number and SSID, used to build a show
/// command restricted to that image.
/// </summary>
internal sealed record PowerMaxCuImage(string Number, string Ssid);

/// <summary>
/// Builds the symcfg cuimage commands, reads the list command's XML output and counts the
/// Device UCB Address lines of a show report.
/// </summary>
internal static class PowerMaxCuImages
{
    /// <summary>
    /// Upper bound on how many images a single array may have shown.
    /// </summary>
    internal const int MaxShownPerArray = 512;
    /// <summary>
    /// Group size for RunInGroupsAsync; at most this many show commands run at once.
    /// </summary>
    internal const int ShowConcurrency = 32;

    /// <summary>
    /// Matches both list and show cuimage commands, ignoring case and leading whitespace; the word
    /// boundary rejects longer option names.
    /// </summary>
    private static readonly Regex CuImageCommand = new(
        @"^\s*symcfg\s+(?:list|show)\s+-cuimage\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// One to eight hex digits with an optional 0x prefix; this check also keeps the values safe to
    /// splice into the show command text.
    /// </summary>
    private static readonly Regex Token = new(
        @"^(?:0[xX])?[0-9A-Fa-f]{1,8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole line must be the label plus one hex value, so lines with extra trailing text are
    /// not counted.
    /// </summary>
    private static readonly Regex UcbAddress = new(
        @"^\s*Device\s+UCB\s+Address\s*:\s*(?:0[xX])?[0-9A-Fa-f]+\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static bool IsCuImageCommand(string command) => CuImageCommand.IsMatch(command);

    /// <summary>
    /// Runs the commands in groups of <see cref="ShowConcurrency"/>, awaiting each group before the
    /// next one starts, and reports the number of finished commands after each group.
    /// </summary>
    internal static async Task<T[]> RunInGroupsAsync<T>(
        IReadOnlyList<string> commands, Func<string, Task<T>> run, Action<int>? finished = null)
    {
        var results = new List<T>(commands.Count);
        foreach (string[] group in commands.Chunk(ShowConcurrency))
        {
            // Each group is awaited as a whole, so one slow command holds back the next group;
            // results stay in command order.
            T[] groupResults = await Task.WhenAll(group.Select(run)).ConfigureAwait(false);
            results.AddRange(groupResults);
            // Reports the running total, e.g. 70 commands report 32, 64 and 70.
            finished?.Invoke(results.Count);
        }

        return [.. results];
    }

    internal static string ListCommand(string symid) => $"symcfg list -cuimage -sid {symid}";

    /// <summary>The show command restricted to one subsystem image.</summary>
    internal static string ShowCommand(string symid, PowerMaxCuImage image) =>
        $"symcfg show -cuimage {image.Number} -ssid_num {image.Ssid} -sid {symid}";

    /// <summary>Reads the images from the list command's XML output file, one per (CuImage, Ssid) pair.</summary>
    /// <remarks>
    /// Elements whose leaf children carry an image number and an SSID are the candidates; values that
    /// are not hex tokens are rejected.  A missing, unreadable or non-XML file yields an empty list.
    /// </remarks>
    internal static IReadOnlyList<PowerMaxCuImage> ReadListFile(string xmlPath)
    {
        try
        {
            // A missing file is treated like an empty list, not as an error.
            return File.Exists(xmlPath) ? ReadList(File.ReadAllText(xmlPath)) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    internal static IReadOnlyList<PowerMaxCuImage> ReadList(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return [];
        }

        // Resolver off and DTDs prohibited, so the document can neither reach out nor expand entities.
        var document = new XmlDocument { XmlResolver = null! };
        try
        {
            using var stream = new StringReader(xml);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            document.Load(reader);
        }
        catch (XmlException)
        {
            return [];
        }

        var images = new List<PowerMaxCuImage>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every element at any depth is a candidate, so the layout of the list output need not be
        // known.
        foreach (XmlElement candidate in document.GetElementsByTagName("*").OfType<XmlElement>())
        {
            string? number = ChildValue(candidate, IsCuImageNumberName);
            string? ssid = ChildValue(candidate, IsSsidName);
            // Duplicate number/SSID pairs are dropped case-insensitively, so "0A/1f" and "0a/1F"
            // yield one image and the first spelling is kept.
            if (number != null && ssid != null && Token.IsMatch(number) && Token.IsMatch(ssid) && keys.Add(number + "/" + ssid))
            {
                images.Add(new(number, ssid));
            }
        }

        return images;
    }

    // The trimmed text of the first leaf child element whose normalized name matches.
    private static string? ChildValue(XmlElement element, Func<string, bool> isName) =>
        element.ChildNodes.OfType<XmlElement>()
            .Where(child => !child.ChildNodes.OfType<XmlElement>().Any())
            .FirstOrDefault(child => isName(Normalize(child.LocalName)))?.InnerText.Trim();

    /// <summary>
    /// Makes CU_Image-Num and cuimagenum compare equal.
    /// </summary>
    private static string Normalize(string name) =>
        name.Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();

    private static bool IsCuImageNumberName(string name) =>
        name is "cuimage" or "cuimagenum" or "cuimagenumber" or "cuimageno" or "cunumber" or "cunum" or "imagenumber";

    private static bool IsSsidName(string name) => name is "ssid" or "ssidnum" or "ssidnumber";

    /// <summary>
    /// Number of Device UCB Address lines in the show report; 0 when the file is missing or unreadable.
    /// </summary>
    internal static int CountUcbAddresses(string showReportPath)
    {
        try
        {
            return File.Exists(showReportPath) ? File.ReadLines(showReportPath).Count(line => UcbAddress.IsMatch(line)) : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
