using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Messages;
using TeldeVia.WPF.ViewModels.Pages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages;

/// <summary>
/// Page for uploading collected storage system data.
/// </summary>
public partial class DataUploadPage : Page, INavigableView<DataUploadViewModel>
{
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Gets the view model.
    /// </summary>
    public DataUploadViewModel ViewModel { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataUploadPage"/> class.
    /// </summary>
    /// <param name="viewModel">The view model.</param>
    /// <param name="dialogService">The dialog service.</param>
    public DataUploadPage(DataUploadViewModel viewModel, IDialogService dialogService)
    {
        // DataContext is set before InitializeComponent so bindings resolve against the view model
        // as soon as the XAML is built.
        ViewModel = viewModel;
        DataContext = ViewModel;
        _dialogService = dialogService;

        InitializeComponent();
        RegisterMessages();

        Unloaded += DataUploadPage_Unloaded;
        Loaded += DataUploadPage_Loaded;
    }

    private void DataUploadPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (!WeakReferenceMessenger.Default.IsRegistered<ShowDialogMessage, string>(this, DataUploadViewModel.DialogToken))
        {
            RegisterMessages();
        }
    }

    private void RegisterMessages()
    {
        // Only messages sent with the "DataUploadToken" token reach this page; senders must use
        // the same string.
        WeakReferenceMessenger.Default.Register<ShowDialogMessage, string>(this, DataUploadViewModel.DialogToken, (r, m) =>
        {
            // Ensure this runs on UI thread
            if (r is DataUploadPage recipientPage)
            {
                // Messages may be sent from a background thread, and the dialog must be shown on
                // the page's dispatcher.
                if (!recipientPage.Dispatcher.CheckAccess())
                {
                    recipientPage.Dispatcher.InvokeAsync(async () => await recipientPage.ShowDialogInternal(m));
                    return;
                }
                // The task is discarded on purpose; ShowDialogInternal catches its own exceptions,
                // so nothing unobserved escapes.
                _ = recipientPage.ShowDialogInternal(m);
            }
        });
    }

    private async Task ShowDialogInternal(ShowDialogMessage message)
    {
        try
        {
            // The dialog is shown with a fixed width of 400 and cannot be cancelled from here.
            await _dialogService.ShowMessageBoxAsync(message.Message, message.Title, message.Buttons, message.Icon, 400, CancellationToken.None);
        }
        catch (Exception)
        {
            // Swallow exceptions during shutdown or if window closed
        }
    }

    private void DataUploadPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Important: Unregister to avoid leaks or crashes when page is unloaded but logic still runs
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
