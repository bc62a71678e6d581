using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using DynamicScrollViewer = Wpf.Ui.Controls.DynamicScrollViewer;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for DellPowerMaxLivePage.xaml
/// </summary>
public partial class DellPowerMaxLivePage : INavigableView<DellPowerMaxLiveViewModel>
{
    public DellPowerMaxLiveViewModel ViewModel { get; }
    

    public DellPowerMaxLivePage(DellPowerMaxLiveViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // Set focus when the page is loaded.
        Loaded += (_, _) =>
        {
            // Focus goes to the hostname box each time the page loads.
            HostnameBox.Focus();
        };

        // WeakReferenceMessenger ensures that references to this instance 
        // are automatically cleaned up to prevent memory leaks.
        // Register to receive messages to clear sensitive input fields.
        WeakReferenceMessenger.Default.Register<ClearSensitiveInputsMessage>(this, (_, _) =>
        {
            // The password box is cleared directly because its value is not bound.
            PwdBox.Password = string.Empty;
        });
    }

    /// <summary>
    /// Scrolls the scroll viewer to the bottom when the scan button is clicked.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e)
    {
        PageScrollViewer.ScrollToBottom();
    }
}
