using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using DynamicScrollViewer = Wpf.Ui.Controls.DynamicScrollViewer;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for DellEcsPage.xaml
/// </summary>
public partial class DellEcsPage : INavigableView<DellEcsViewModel>
{
    public DellEcsViewModel ViewModel { get; }


    public DellEcsPage(DellEcsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // Set focus when the page is loaded.
        Loaded += (_, _) =>
        {
            // Focus goes to the hostname box each time the page loads, so input starts there.
            HostnameBox.Focus();
        };

        // Only clear messages sent with this view model's ClearInputsToken reach this page, so
        // other pages' clears don't empty this password.
        WeakReferenceMessenger.Default.Register<ClearSensitiveInputsMessage, string>(this, viewModel.ClearInputsToken, (_, _) =>
        {
            // The password is cleared here because PasswordBox.Password is not bound to the view
            // model.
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
