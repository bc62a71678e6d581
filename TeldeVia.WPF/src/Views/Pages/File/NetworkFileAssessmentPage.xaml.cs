using System.Windows;
using System.Windows.Controls;
using TeldeVia.WPF.ViewModels.Pages.File;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.File;

/// <summary>
/// Interaction logic for NetworkFileAssessmentPage.xaml
/// </summary>
public partial class NetworkFileAssessmentPage : INavigableView<NetworkFileAssessmentViewModel>
{
    public NetworkFileAssessmentViewModel ViewModel { get; }

    /// <summary>
    /// Initializes a new instance of NetworkFileAssessmentPage
    /// </summary>
    /// <param name="viewModel">View model that provides the data and behavior for the Network File Assessment page.</param>
    public NetworkFileAssessmentPage(NetworkFileAssessmentViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        // PwdBox exists only after InitializeComponent, so the handler is attached afterwards.
        InitializeComponent();

        // Subscribe to password clear event.
        ViewModel.PasswordCleared += ClearPasswordBox;
    }

    /// <summary>
    /// Clears the password box when the ViewModel triggers the PasswordCleared event.
    /// </summary>
    private void ClearPasswordBox()
    {
        // The PasswordBox value cannot be bound, so it is cleared directly here.
        PwdBox.Password = string.Empty;
    }

    /// <summary>
    /// Scrolls to the end of the page so newly shown output below the form is visible.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e) => PageScrollViewer.ScrollToBottom();
}
