using TeldeVia.WPF.ViewModels.Pages.Storage;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Storage;

/// <summary>
/// Interaction logic for StoragePage.xaml
/// </summary>
public partial class StoragePage : INavigableView<StorageViewModel>
{
    public StorageViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of StoragePage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the Storage page.</param>
    public StoragePage(StorageViewModel viewModel)
    {
        // The view model is also exposed as DataContext so XAML bindings can reach it.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Runs after DataContext is set so the first binding pass sees the view model.
        InitializeComponent();
    }
}
