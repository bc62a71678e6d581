using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    internal partial class PowerScaleFSAHelper
    {
        // Where OneFS publishes the latest FSA results (PowerScaleFSASSHService keeps the same
        // path as its own FSA_DIRECTORY_PATH).
        private const string PublishedFsaDirectory = "/ifs/.ifsvar/modules/fsa/pub/latest";

        /// <summary>
        /// Fetches the published FSA files over SSH into the scan folder. A failed collection
        /// throws, so the caller logs it as such; the plan's warnings go to the scan's warnings.
        /// </summary>
        private async Task CollectViaSSHAsync(FsaHttpClient client)
        {
            var result = await _sshService.CollectFSAFilesAsync(
                client.Hostname, client.Username, client.Password, client.LocalDirectory,
                PublishedFsaDirectory, null, client.CancellationToken).ConfigureAwait(false);
            if (!result.IsSuccessful)
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "FSA SSH collection failed");
            }

            _logger.LogInformation("PowerScale: Collected {Files}/{Total} FSA files over SSH", result.FilesCollected, result.TotalFiles);
            foreach (var warning in result.UserWarnings)
            {
                client.Warnings.Add(warning);
            }
        }
    }
}
