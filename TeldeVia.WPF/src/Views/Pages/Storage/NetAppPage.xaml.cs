using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for NetAppPage.xaml
/// </summary>
public partial class NetAppPage : INavigableView<NetAppViewModel>
{
    public NetAppViewModel ViewModel { get; }

    public NetAppPage(NetAppViewModel viewModel)
    {
        // The view model is injected rather than created here, so its state is whatever the caller
        // supplies.
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
        // Focus the hostname box when the page is loaded so users can start typing immediately.
        Loaded += (_, _) => HostnameBox.Focus();

        // Clear only the password input when requested.
        WeakReferenceMessenger.Default.Register<ClearSensitiveInputsMessage>(this, (_, _) => PwdBox.Password = string.Empty);
    }

    /// <summary>
    /// Brings the lower part of the page into view once a scan begins.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e) => PageScrollViewer.ScrollToBottom();
}
