/*
 * View model for a page that gathers three inputs (the symcfg.exe location, a .bin database file
 * and an optional .upv file), checks them, and runs a Dell PowerMax scan. Each path property has a
 * change handler that recomputes its validity flag. Those flags, together with IsScanning and the
 * validation errors, decide through CanExecuteScanCommand whether ScanCommand is enabled.
 * ScanAsync trims the executable path to its folder, prepares the output folders, copies the input
 * files into the collection folder, calls ExecuteScan and saves the result. It then clears every
 * path property, which disables the command until new files are chosen, and shows the outcome in a
 * message box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Wpf.Ui;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.DataCollection.Storage;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TeldeVia.WPF.ViewModels.Pages.Storage;
using File = System.IO.File;

public partial class DellPowerMaxViewModel : ScanPageViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly IMessenger _messenger;
    private readonly ILogger<DellPowerMaxViewModel> _logger;
    private readonly IDialogService _dialogService;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    /// <summary>
    /// Does the collection itself: ExecuteScan receives a partly filled ScanResult and returns one
    /// whose ScanMessage and IsSuccessful decide the final message box.
    /// </summary>
    private readonly DellPowerMax _dellPowerMax;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    /// <summary>
    /// The two child view models are built in the constructor rather than injected, so Dispose
    /// releases them.
    /// </summary>
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;
    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    /// <summary>
    /// Declared as IRelayCommand so the generated setters and the ErrorsChanged handler can call
    /// NotifyCanExecuteChanged on it.
    /// </summary>
    public IRelayCommand ScanCommand { get; }
    public ICommand SelectFileBinCommand { get; set; }
    public ICommand SelectFileExeCommand { get; set; }
    public ICommand SelectUpvCommand { get; set; }

    /// <summary>
    /// Holds the full path of the chosen symcfg.exe until ScanAsync cuts it down to its folder;
    /// each change reruns OnWorkingDirectoryChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private string _workingDirectory = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private string _symapiDbFilePath = string.Empty;

    /// <summary>
    /// Optional input with no direct command notification; OnUpvPathChanged sets UpvValid, and that
    /// property does notify.
    /// </summary>
    [ObservableProperty]
    private string _upvPath = string.Empty;

    [ObservableProperty]
    private string _upvDisplayPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _pathValid;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _fileValid;

    /// <summary>
    /// Starts true because the .upv file is optional, so an empty selection must not block
    /// scanning.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _upvValid = true;

    [ObservableProperty]
    private Visibility _isLoading = Visibility.Collapsed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private Visibility _scanBarVisibility = Visibility.Collapsed;

    /// <summary>
    /// Part of the command's enable rule and also checked at the top of ScanAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isScanning;

    public DellPowerMaxViewModel(INavigationService navigationService,
                                 IMessenger messenger,
                                 ILogger<DellPowerMaxViewModel> loggingService,
                                 IDialogService dialogService,
                                 ILicenseFileDataRepository licenseFileDataRepository,
                                 DellPowerMax dellPowerMax,
                                 IScanManager scanManager,
                                 IScanCountService scanCountService,
                                 ScanDirectoryManager scanDirectoryManager,
                                 ISiteInfoService siteInfoService,
                                 IDispatcher dispatcher) : base(siteInfoService, loggingService, dispatcher)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        _logger = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _dellPowerMax = dellPowerMax ?? throw new ArgumentNullException(nameof(dellPowerMax));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        InitializeSiteConfiguration();
        ArgumentNullException.ThrowIfNull(scanManager);
        ArgumentNullException.ThrowIfNull(scanCountService);
        // scanManager and scanCountService are only checked here because they go straight to the
        // child view models and are not stored.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        // The fields already hold string.Empty, so the generated setters see no change and run no
        // change handler; PathValid and FileValid keep their default false.
        WorkingDirectory = string.Empty;
        SymapiDbFilePath = string.Empty;
        UpvPath = string.Empty;
        UpvDisplayPath = string.Empty;

        ScanCommand = new AsyncRelayCommand(ScanAsync, CanExecuteScanCommand);
        SelectFileBinCommand = new RelayCommand(SelectFileBin);
        SelectFileExeCommand = new RelayCommand(SelectFileExe);
        SelectUpvCommand = new RelayCommand(SelectUpv);

        _logger.LogInformation("DellPowerMax ViewModel Accessed");
        // HasErrors is part of CanExecuteScanCommand, so any change in validation errors must make
        // the command query its state again.
        ErrorsChanged += (_, _) => ScanCommand.NotifyCanExecuteChanged();
    }

    private bool CanExecuteScanCommand()
    {
        // All five conditions must pass. For example, a valid symcfg.exe and an absent .upv file
        // still leave the command disabled until a .bin file is chosen, because FileValid stays
        // false.
        return !IsScanning && !HasErrors && PathValid && FileValid && UpvValid;
    }

    private async Task ScanAsync()
    {
        // A second guard for calls that reach ScanAsync while a scan is still running.
        if (IsScanning) return;

        IsScanning = true;

        await _dispatcher.RunAsync(() =>
        {
            ScanBarVisibility = Visibility.Visible;
        });

        _logger.LogInformation("PowerMaxViewModel: Dell PowerMax Scan started");

        // Get the license file.
        LicenseFileData? licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

        // The site configuration is saved before the paths are built, and SiteTextEntered and
        // ProjectTextEntered feed into those paths.
        await UpdateAndSaveSiteConfigurationAsync();

        // Remove any file name from WorkingDirectory and keep only the directory path
        var directoryPath = Path.GetDirectoryName(WorkingDirectory);
        // For example, C:\Program Files\EMC\SYMCLI\bin\symcfg.exe becomes C:\Program
        // Files\EMC\SYMCLI\bin. That folder exists, so OnWorkingDirectoryChanged keeps PathValid
        // true. GetDirectoryName returns null for a root path, and the value is then left
        // unchanged.
        if (directoryPath is not null)
        {
            WorkingDirectory = directoryPath;
        }
        else
        {
            _logger.LogWarning("PowerMaxViewModel: WorkingDirectory is null or not valid.");
        }

        // Prepare scan paths and directories for collection and insights
        DateTimeOffset scanDate = DateTimeOffset.UtcNow;
        // Year, month and day, then an underscore, then hours, minutes and seconds in 24-hour UTC
        // time. This gives each scan a sortable folder name.
        string scanDateString = scanDate.ToString("yyyyMMdd_HHmmss");
        // The license name may be null when no license file data is found; PrepareScanPaths
        // receives it as is.
        ScanPathInfo paths = _scanDirectoryManager.PrepareScanPaths(
            ApplicationPaths.CollectBasePath,
            scanDateString,
            "DellPowerMax",
            licenseFileData?.License?.Name,
            SiteTextEntered,
            ProjectTextEntered);
        string dataInsightsPath = paths.DataInsightsPath;
        string dataCollectionPath = paths.DataCollectionPath;

        // Built before the scan so ExecuteScan can fill it in. ScanName is the last segment of the
        // insights path.
        ScanResult scanResult = new()
        {
            ScanName = Path.GetFileName(dataInsightsPath),
            DirectoryPath = dataInsightsPath,
            Site = SiteTextEntered,
            Project = ProjectTextEntered,
            LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
            ScanDate = scanDate
        };

        // A failure here is only logged; both copy methods try to create the folder again and also
        // swallow their own errors.
        try
        {
            // Create directory for the collected data
            Directory.CreateDirectory(dataCollectionPath);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerMaxViewModel: Error creating directory");
        }

        // Copy the UPV file to the new directory
        await CopyUpvFileAsync(dataCollectionPath);
        
        // Copy the symapi db file to the new directory
        await CopyBinFileAsync(dataCollectionPath);

        // Perform the scan
        string scanmessage;
        try
        {
            // Ensure WorkingDirectory is not null before scanning
            if (WorkingDirectory is null)
            {
                _logger.LogError("PowerMaxViewModel: WorkingDirectory is null");
                throw new InvalidOperationException("WorkingDirectory cannot be null.");
            }

            _logger.LogInformation($"PowerMaxViewModel: Calling ExecuteScan with paths - Collection: {dataCollectionPath}, Insights: {dataInsightsPath}");
            // The scan receives the symcfg folder and the original .bin path, not the copy placed
            // in the collection folder.
            scanResult = await _dellPowerMax.ExecuteScan(scanResult, WorkingDirectory, SymapiDbFilePath, dataCollectionPath, dataInsightsPath);
            _logger.LogInformation($"PowerMaxViewModel: ExecuteScan returned. ScanResult is null: {scanResult is null}");
            if (scanResult is not null)
            {
                _logger.LogInformation($"PowerMaxViewModel: ScanResult.IsSuccessful: {scanResult.IsSuccessful}, DirectoryPath: {scanResult.DirectoryPath}");
            }
            // A null result gets a message starting with "Error:", which later selects the error
            // icon.
            scanmessage = scanResult?.ScanMessage ?? "Error: ScanResult is null.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerMaxViewModel: Error scanning Dell PowerMax");
            // The "Error:" prefix is what the icon check looks for.
            scanmessage = "Error: " + ex.Message;
            
            // Ensure scanResult is not null to prevent NullReferenceException in SiteInfoService
            if (scanResult is null)
            {
                _logger.LogError("PowerMaxViewModel: scanResult is null in catch block, creating error result");
                scanResult = new ScanResult
                {
                    ScanName = Path.GetFileName(dataInsightsPath),
                    DirectoryPath = dataCollectionPath,
                    Site = SiteTextEntered,
                    Project = ProjectTextEntered,
                    LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
                    ScanDate = scanDate,
                    IsSuccessful = false,
                    ScanMessage = scanmessage
                };
            }
        }

        _logger.LogInformation($"PowerMaxViewModel: About to create siteInfo.json. ScanResult is null: {scanResult is null}");

        // Create SiteInfo.json and store scan data
        if (scanResult is null)
        {
            _logger.LogError("PowerMaxViewModel: scanResult is still null before final operations");
            scanmessage = "Error: Scan result was not properly initialized. Please check the logs.";
        }
        else
        {
            try
            {
                // A failed save is only logged; it does not change the message or the icon.
                await _siteInfoService.SaveScanResultAsync(scanResult);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist Dell PowerMax scan metadata");
            }
        }

        // Reset fields
        WorkingDirectory = "";
        // Each reset runs its change handler: PathValid and FileValid become false and UpvValid
        // becomes true, so ScanCommand stays disabled until new files are picked. This also clears
        // any "INVALID" markers.
        SymapiDbFilePath = "";
        UpvPath = "";
        UpvDisplayPath = "";

        // The bar is hidden before IsScanning is cleared, so the command cannot be enabled again
        // while the bar still shows.
        await _dispatcher.RunAsync(() =>
        {
            ScanBarVisibility = Visibility.Collapsed;
        });

        IsScanning = false;

        // Show message box
        MessageBoxIcon icon = MessageBoxIcon.Information;
        // The prefix test ignores case. For example, a result with IsSuccessful true but a message
        // starting "error:" still shows the error icon.
        if (scanResult is null || !scanResult.IsSuccessful || scanmessage.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
        {
            icon = MessageBoxIcon.Error;
        }

        await _dialogService.ShowMessageBoxAsync(scanmessage, "Dell PowerMax", MessageBoxButtons.Ok, icon);
    }

    public void SelectFileExe()
    {
        // The filter only offers files named symcfg.exe, starting in the default SYMCLI bin
        // folder.
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            InitialDirectory = @"C:\Program Files\EMC\SYMCLI\bin\",
            Filter = "symcfg.exe|symcfg.exe"
        };
        // ShowDialog returns a nullable bool; if the dialog is cancelled, the earlier selection
        // and flags stay as they were.
        if (openFileDialog.ShowDialog() == true)
        {
            // This assignment already sets PathValid through OnWorkingDirectoryChanged; the check
            // below then overrides it. The name check is case-sensitive.
            WorkingDirectory = openFileDialog.FileName;
            if (WorkingDirectory.Contains("symcfg"))
            {
                PathValid = true;
            }
            else
            {
                WorkingDirectory = "INVALID";
                PathValid = false;
                _logger.LogWarning("PowerMaxViewModel: SelectFileExe - Selected file is not symcfg.exe");
            }
        }
    }

    public void SelectFileBin()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            InitialDirectory = @"C:\Downloads\",
            Filter = "BIN Files (*.bin)|*.bin"
        };
        if (openFileDialog.ShowDialog() == true)
        {
            SymapiDbFilePath = openFileDialog.FileName;
            // The extension check ignores case, so data.BIN is accepted the same as data.bin.
            if (Path.GetExtension(SymapiDbFilePath).Equals(".bin", StringComparison.OrdinalIgnoreCase))
            {
                FileValid = true;
            }
            else
            {
                // CopyBinFileAsync uses this value as a marker to skip the copy.
                SymapiDbFilePath = "INVALID";
                FileValid = false;
                _logger.LogWarning("PowerMaxViewModel: SelectFileBin - Selected file is not a .bin file");
            }
        }
    }
    
    public void SelectUpv()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            InitialDirectory = @"C:\Downloads\",
            Filter = "UPV Files (*.upv)|*.upv"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            UpvPath = openFileDialog.FileName;
            // Shows only the folder of the chosen file, and falls back to the full path when
            // GetDirectoryName returns null.
            UpvDisplayPath = Path.GetDirectoryName(UpvPath) ?? UpvPath;
            // Overrides the existence result that OnUpvPathChanged has just computed.
            UpvValid = true;
        }
    }
    
    
    /// <summary>
    /// Copies the file rather than moving it; the source is left in place.
    /// Any error is logged and swallowed, so the scan goes ahead without the copy.
    /// </summary>
    private async Task CopyBinFileAsync(string directoryPath)
    {
        try
        {
            // An empty path or the "INVALID" marker means there is nothing to copy, and the method
            // returns without touching the disk.
            if (string.IsNullOrWhiteSpace(SymapiDbFilePath) || SymapiDbFilePath == "INVALID")
            {
                return;
            }

            Directory.CreateDirectory(directoryPath);
            string fileName = Path.GetFileName(SymapiDbFilePath);
            string destinationPath = Path.Combine(directoryPath, fileName);

            using var sourceStream = new FileStream(SymapiDbFilePath, FileMode.Open, FileAccess.Read);
            // FileMode.Create replaces any file of the same name that is already in the collection
            // folder.
            using var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
            await sourceStream.CopyToAsync(destinationStream);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerMaxViewModel: MoveBinFile - Error copying file");
        }
    }

    /// <summary>
    /// Copies the optional file the same way as CopyBinFileAsync. An empty UpvPath means there is
    /// nothing to copy.
    /// </summary>
    private async Task CopyUpvFileAsync(string directoryPath)
    {
        try
        {
            // Unlike the .bin copy, there is no "INVALID" marker to test here, because SelectUpv
            // never sets one.
            if (string.IsNullOrWhiteSpace(UpvPath))
            {
                return;
            }

            Directory.CreateDirectory(directoryPath);
            string fileName = Path.GetFileName(UpvPath);
            string destinationPath = Path.Combine(directoryPath, fileName);

            using var sourceStream = new FileStream(UpvPath, FileMode.Open, FileAccess.Read);
            using var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
            await sourceStream.CopyToAsync(destinationStream);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerMaxViewModel: MoveUPVFile - Error copying file");
        }
    }

    partial void OnWorkingDirectoryChanged(string value)
    {
        // Accepts either a file or a folder. This way both the symcfg.exe path from the dialog and
        // the folder that ScanAsync writes back count as valid.
        PathValid = !string.IsNullOrWhiteSpace(value) && (File.Exists(value) || Directory.Exists(value));
    }

    partial void OnSymapiDbFilePathChanged(string value)
    {
        // The file must exist; its extension is checked only in SelectFileBin.
        FileValid = !string.IsNullOrWhiteSpace(value) && File.Exists(value);
    }

    partial void OnUpvPathChanged(string value)
    {
        // An empty value counts as valid because the file is optional; a non-empty value must
        // point to an existing file.
        UpvValid = string.IsNullOrWhiteSpace(value) || File.Exists(value);
    }

    /// <summary>
    /// Releases the child view models created in the constructor before the base class cleans up.
    /// </summary>
    public override void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
        base.Dispose();
    }
}
