using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Http;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.Core.Storage;

namespace TeldeVia.DataCollection.Storage;

// Not built (see the csproj and README, "Kept out of the build"): the first commit's
// WritePagedCollectionAsync from NetAppCluster.5.cs, moved here unchanged. It wrote one GUID-named
// file per record; its first-commit readers need the numbered pages and partial markers that
// CollectRestPagesAsync writes, which the WritePagedCollectionAsync in .PagingAndVolumes now calls.
public partial class NetAppCluster : IDisposable
{
    private async Task<bool> WritePagedCollectionAsync(
        HttpClient client,
        ScanConfig scanConfig,
        string baseApiUrl,
        string baseFilePath,
        TimeSpan? perPageTimeout = null,
        int? maxRecordsOverride = null,
        int? returnTimeoutOverride = null,
        int? maxAttemptsOverride = null,
        Action<string, bool>? onUnavailable = null)
    {
        // Reports whether at least one record was written, so an empty collection can be told
        // apart from one that wrote files.
        var any = false;

        await ProcessCollectionPagesAsync(client, scanConfig, "collection_pages", baseApiUrl, async element =>
        {
            // A GUID in each file name keeps records from overwriting each other when pages repeat
            // or several collections share a base path.
            var path = Path.Combine(scanConfig.DirectoryPath, $"{baseFilePath}.{Guid.NewGuid():N}.json");
            any = true;
            await RestRecords.WriteSingleRecordPageAsync(path, element).ConfigureAwait(false);
        }).ConfigureAwait(false);

        return any;
    }
}
