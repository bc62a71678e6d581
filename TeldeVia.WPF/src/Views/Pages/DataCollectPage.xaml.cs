/*
 * Navigable page that keeps its injected view model as both ViewModel and DataContext, setting
 * both before InitializeComponent so XAML bindings find the view model when they are first
 * created.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using TeldeVia.WPF.ViewModels.Pages;

namespace TeldeVia.WPF.Views.Pages;

public partial class DataCollectPage : Page, INavigableView<DataCollectViewModel>
{
    // ViewModel
    public DataCollectViewModel ViewModel { get; }

    public DataCollectPage(DataCollectViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }
}
