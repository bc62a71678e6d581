using AutoUpdaterDotNET;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using System.IO;

namespace TeldeVia.WPF.Helpers.AutoUpdater
{
    /// <summary>
    /// Provides methods for checking and managing application updates, including configuring the updater and controlling
    /// update checks based on licensing information.
    /// </summary>
    public class UpdateHelper
    {
        private readonly ILogger<UpdateHelper> _logger;
        private readonly ILicenseFileDataRepository _licenseFileDataRepository;

        public UpdateHelper(ILogger<UpdateHelper> logger, ILicenseFileDataRepository licenseFileDataRepository)
        {
            _logger = logger;
            _licenseFileDataRepository = licenseFileDataRepository;
        }

        /// <summary>
        /// All failures are logged and swallowed, so callers never see an exception from this
        /// method.
        /// </summary>
        public async Task CheckForUpdates(bool ignoreLabCheck)
        {
            try
            {
                ConfigureAutoUpdater();

                LicenseFileData licenseData = _licenseFileDataRepository.GetLicenseFileData();

                // Lab licenses skip the check unless ignoreLabCheck is set, and a missing license
                // always checks.
                bool checkForUpdates = ignoreLabCheck || licenseData == null || !string.Equals(licenseData?.Lab, "Yes", StringComparison.OrdinalIgnoreCase);

                string arch = ArchitectureHelper.GetCurrentArchitecture();


                // A custom URL is used as a prefix, so it must end where the architecture name
                // begins, for example a prefix ending in "Updater-" with "x64" gives
                // "...Updater-x64.xml".
                string updateUrl = string.IsNullOrEmpty(licenseData?.AutoUpdaterURL)
                    ? $"https://updates.example/Updater-{arch}.xml"
                    : licenseData.AutoUpdaterURL + arch + ".xml";
                
                if (checkForUpdates)
                {
                    try
                    {
                        // Starting the updater runs on a thread-pool thread so it does not block
                        // the calling thread.
                        await Task.Run(() =>
                            {
                                AutoUpdaterDotNET.AutoUpdater.Start(updateUrl);
                            });
                        _logger.LogInformation("Auto-update process started successfully.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An error occurred while starting the auto-update process.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while attempting to check for updates.");
            }
        }

        /// <summary>
        /// Configures the auto-updater settings for the application, adjusting paths and behavior based on the current
        /// environment.
        /// </summary>
        /// <remarks>If the application is installed in a user profile directory, the update is
        /// configured to run without administrator privileges. The installation and download paths, persistence provider,
        /// and UI options are set to ensure secure and compatible update behavior.</remarks>
        private void ConfigureAutoUpdater()
        {
            // An install under the user profile is writable without elevation, so the updater is
            // told not to request admin rights.
            if (AppContext.BaseDirectory.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
            {
                AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = false;
                _logger.LogInformation("Updater will not run as admin");
            }

            _logger.LogInformation("AppContext.BaseDirectory: " + AppContext.BaseDirectory);
            _logger.LogInformation("Environment.GetFolderPath(Environment.SpecialFolder.UserProfile): " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            // The update is installed over the running application's own directory.
            AutoUpdaterDotNET.AutoUpdater.InstallationPath = AppContext.BaseDirectory;
            AutoUpdaterDotNET.AutoUpdater.DownloadPath = ApplicationPaths.AutoUpdaterPath;
            // The persistence settings file sits in the same folder as the downloads.
            AutoUpdaterDotNET.AutoUpdater.PersistenceProvider = new JsonFilePersistenceProvider(Path.Combine(ApplicationPaths.AutoUpdaterPath, "settings.json"));
            AutoUpdaterDotNET.AutoUpdater.ShowSkipButton = false;
        }
    }
}
