using TeldeVia.WPF.ViewModels.Pages.Storage;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using DynamicScrollViewer = Wpf.Ui.Controls.DynamicScrollViewer;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for DellPowerMaxPage.xaml
/// </summary>
public partial class DellPowerMaxPage : INavigableView<DellPowerMaxViewModel>
{
    public DellPowerMaxViewModel ViewModel { get; }
    

    public DellPowerMaxPage(DellPowerMaxViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        // This page has no password box, so it registers for no clear message.
        InitializeComponent();
    }

    /// <summary>
    /// Scrolls the scroll viewer to the bottom when the scan button is clicked.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e)
    {
        // Scrolling to the bottom keeps the progress bar under the scan button in view.
        PageScrollViewer.ScrollToBottom();
    }
}
