/*
 * Lets the user import Oracle AWR artifacts into the view model and preview the bundled collection
 * script. The file and folder pickers wrap each chosen path in an ArtifactSource and pass the list
 * to the view model's import. That import is started without awaiting and is routed through
 * FireAndForgetSafeAsync with the logger, while cancellation is only logged. The script button
 * loads an embedded resource and opens it in a Monaco window owned by this page's window. On I/O,
 * access or invalid-operation failures it logs the error and shows an error message box.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Models.ArtifactIntake;
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.Core.Utils;
using TeldeVia.WPF.Helpers.Monaco;
using TeldeVia.WPF.Models.Monaco;
using TeldeVia.WPF.ViewModels.Pages.Database;
using System.IO;
using TeldeVia.WPF.Views.Windows;
using TeldeVia.WPF.ViewModels.Windows;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Database;

/// <summary>
/// View for data collection for Oracle AWR.
/// </summary>
public partial class OracleAWRPage : INavigableView<OracleAWRViewModel>
{
    private const string OracleAwrScriptFileName = "OracleAWR.sql";

    /// <summary>
    /// Looked up in this page's own assembly by ScriptLoader, so it must name a resource embedded
    /// in that assembly.
    /// </summary>
    private const string OracleAwrScriptResourceName = "TeldeVia.WPF.Scripts.OracleAWR.sql";

    private readonly IMessenger _messenger;
    private readonly IDialogService _dialogService;
    private readonly ILogger<OracleAWRPage> _logger;

    public OracleAWRViewModel ViewModel { get; }

    public OracleAWRPage(
        OracleAWRViewModel viewModel,
        IMessenger messenger,
        IDialogService dialogService,
        ILogger<OracleAWRPage> logger)
    {
        // Null dependencies fail at construction rather than later inside a click handler.
        System.ArgumentNullException.ThrowIfNull(viewModel);

        _messenger = messenger ?? throw new System.ArgumentNullException(nameof(messenger));
        _dialogService = dialogService ?? throw new System.ArgumentNullException(nameof(dialogService));
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));

        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void BrowseFilesButton_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Oracle AWR artifacts (*.txt;*.html;*.zip)|*.txt;*.html;*.zip|All files (*.*)|*.*",
            Multiselect = true
        };

        var result = openFileDialog.ShowDialog();
        // ShowDialog returns a nullable bool, and only true counts, so cancelling or closing the
        // dialog does nothing.
        if (result == true)
        {
            // Each selected path becomes one File source, and all of them go to the view model in
            // a single import call.
            var sources = openFileDialog.FileNames
                .Select(path => new ArtifactSource(ArtifactSourceKind.File, path))
                .ToList();

            // Discarding the task keeps the handler synchronous. Any exception other than
            // cancellation leaves ImportArtifactsAsync and is handed to FireAndForgetSafeAsync
            // with this message.
            _ = ImportArtifactsAsync(sources, "selected Oracle AWR files")
                .FireAndForgetSafeAsync(_logger, "Failed to import selected Oracle AWR files from the page host.");
        }
    }

    private void ImportFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var folderDialog = new OpenFolderDialog
        {
            Title = "Select an Oracle AWR folder"
        };

        var result = folderDialog.ShowDialog();
        var folderPath = folderDialog.FolderName;
        // FolderName is read before checking the result, and the blank check keeps an empty
        // selection from becoming a Folder source.
        if (result == true && !string.IsNullOrWhiteSpace(folderPath))
        {
            _ = ImportArtifactsAsync(
                    [new ArtifactSource(ArtifactSourceKind.Folder, folderPath)],
                    "selected Oracle AWR folder")
                .FireAndForgetSafeAsync(_logger, "Failed to import the selected Oracle AWR folder from the page host.");
        }
    }

    private void GenerateScriptButton_Click(object sender, RoutedEventArgs e)
    {
        _ = OpenScriptPreviewAsync(OracleAwrScriptResourceName)
            .FireAndForgetSafeAsync(_logger, "Failed to handle the Oracle AWR script preview click.");
    }

    private async Task OpenScriptPreviewAsync(string scriptResourceName)
    {
        try
        {
            _logger.LogInformation(
                "Opening Oracle AWR script preview from embedded resource {ScriptResourceName}",
                scriptResourceName);

            // The loader returns the script text together with the editor language used to
            // highlight it.
            var (scriptContent, monacoLanguage) = ScriptLoader.LoadScriptFromResource(
                typeof(OracleAWRPage).Assembly,
                scriptResourceName);

            var monacoWindowViewModel = new MonacoWindowViewModel(
                _messenger,
                monacoLanguage,
                scriptContent);

            var monacoWindow = new MonacoWindow(monacoWindowViewModel);
            // GetWindow returns null when the page is not hosted in a window yet, and the preview
            // then opens without an owner.
            var ownerWindow = Window.GetWindow(this);
            if (ownerWindow is not null)
            {
                monacoWindow.Owner = ownerWindow;
            }
            // Show is modeless, so the page stays usable. Activate brings the new window to the
            // front.
            monacoWindow.Show();
            monacoWindow.Activate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Exception types outside this filter are not caught here and reach
            // FireAndForgetSafeAsync instead.
            _logger.LogError(ex, "Failed to open Oracle AWR script preview from embedded resource {ScriptResourceName}", scriptResourceName);

            await ShowPageErrorDialogAsync(
                "The Oracle AWR script preview could not be opened. Check the logs for details.",
                "Failed to show the Oracle AWR script preview error dialog.");
        }
    }

    private async Task ImportArtifactsAsync(
        IReadOnlyList<ArtifactSource> sources,
        string sourceDescription)
    {
        try
        {
            await ViewModel.ImportArtifactsAsync(sources);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                "Import of {SourceDescription} on the Oracle AWR page was canceled.",
                sourceDescription);
        }
    }

    private async Task ShowPageErrorDialogAsync(string message, string dialogFailureMessage)
    {
        try
        {
            await _dialogService.ShowMessageBoxAsync(
                message,
                "Oracle AWR Collection",
                MessageBoxButtons.Ok,
                MessageBoxIcon.Error,
                450);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
            _logger.LogError(ex, "{DialogFailureMessage}", dialogFailureMessage);
        }
    }
}
