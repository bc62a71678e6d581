using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for DellPowerScalePage.xaml
/// </summary>
public partial class DellPowerScalePage : INavigableView<DellPowerScaleViewModel>
{
    /// <summary>
    /// Read-only after construction, so the page stays bound to the single view model it was
    /// created with.
    /// </summary>
    public DellPowerScaleViewModel ViewModel
    {
        get;
    }

    public DellPowerScalePage(DellPowerScaleViewModel viewModel)
    {
        ViewModel = viewModel;
        // Set before InitializeComponent so bindings in the XAML resolve against this view model
        // as soon as they are created.
        DataContext = viewModel;

        InitializeComponent();

        // Focus the hostname box when the page is loaded so users can start typing immediately.
        Loaded += (_, _) => HostnameBox.Focus();

        // Clear only the password input when requested.
        WeakReferenceMessenger.Default.Register<ClearSensitiveInputsMessage>(this, (_, _) => PwdBox.Password = string.Empty);
    }

    /// <summary>
    /// Jumps to the end of the page so output added below the form comes into view once scanning
    /// starts.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e) => PageScrollViewer.ScrollToBottom();
}
