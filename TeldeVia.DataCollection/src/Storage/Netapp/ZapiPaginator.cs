using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.Netapp;

/// <summary>
/// Pages a ZAPI "-iter" call: each page is the request again with the previous answer's next-tag
/// in a &lt;tag&gt; element, until an answer carries no next-tag. Page 1 is written to the given
/// file, later pages to name_2.xml, name_3.xml ...
/// </summary>
internal static class ZapiPaginator
{
    internal sealed record ZapiPaginationResult(int PagesFetched, bool WasPartial);

    /// <summary>True when the request's element is an iterator call (its name ends in "-iter").</summary>
    public static bool IsIterCall(string xmlRequestBody)
    {
        try
        {
            return XElement.Parse(xmlRequestBody).Name.LocalName.EndsWith("-iter", StringComparison.Ordinal);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <param name="xmlRequestBody">The iterator element without the &lt;netapp&gt; envelope.</param>
    /// <param name="executeCall">Sends one full request body and writes the answer to the given file; returns the answer, or null.</param>
    public static async Task<ZapiPaginationResult> ExecutePagedZapiCallAsync(
        string operationName,
        string xmlRequestBody,
        string originalFilePath,
        Func<string, string, Task<string?>> executeCall,
        ILogger logger,
        CancellationToken ct,
        Func<XElement, Task>? onPageSuccess = null,
        int warnAtPage = 50)
    {
        var request = XElement.Parse(xmlRequestBody);
        var seenTags = new HashSet<string>(StringComparer.Ordinal);
        int pages = 0;
        string? nextTag = null;
        do
        {
            ct.ThrowIfCancellationRequested();
            request.Elements().Where(e => e.Name.LocalName == "tag").Remove();
            if (nextTag is not null)
            {
                request.Add(new XElement("tag", nextTag));
            }

            string pageFile = pages == 0
                ? originalFilePath
                : Path.Combine(Path.GetDirectoryName(originalFilePath) ?? string.Empty,
                    $"{Path.GetFileNameWithoutExtension(originalFilePath)}_{pages + 1}{Path.GetExtension(originalFilePath)}");
            string body = $"<netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>{request.ToString(SaveOptions.DisableFormatting)}</netapp>";

            string? response = await executeCall(body, pageFile).ConfigureAwait(false);
            XElement? root = null;
            try { root = string.IsNullOrWhiteSpace(response) ? null : XElement.Parse(response); }
            catch (System.Xml.XmlException) { }
            var results = root?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "results");
            if (results is null || !string.Equals(results.Attribute("status")?.Value, "passed", StringComparison.OrdinalIgnoreCase))
            {
                // A failed first page means nothing was fetched; a failed later page leaves the
                // earlier pages as a partial result.
                logger.LogWarning("ZAPI {Operation} page {Page} failed: {Reason}", operationName, pages + 1,
                    results?.Attribute("reason")?.Value ?? "no usable answer");
                return new ZapiPaginationResult(pages, pages > 0);
            }

            pages++;
            if (onPageSuccess is not null)
            {
                await onPageSuccess(root!).ConfigureAwait(false);
            }
            if (pages == warnAtPage)
            {
                logger.LogWarning("ZAPI {Operation} has reached {Pages} pages", operationName, pages);
            }

            nextTag = results.Elements().FirstOrDefault(e => e.Name.LocalName == "next-tag")?.Value;
            if (!string.IsNullOrEmpty(nextTag) && !seenTags.Add(nextTag))
            {
                logger.LogWarning("ZAPI {Operation} repeated its next-tag after {Pages} pages; paging stopped", operationName, pages);
                return new ZapiPaginationResult(pages, true);
            }
        }
        while (!string.IsNullOrEmpty(nextTag));

        return new ZapiPaginationResult(pages, false);
    }
}
