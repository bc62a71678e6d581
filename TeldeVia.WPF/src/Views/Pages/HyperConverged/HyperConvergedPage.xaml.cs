using TeldeVia.WPF.ViewModels.Pages.File;
using TeldeVia.WPF.ViewModels.Pages.HyperConverged;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.HyperConverged;

/// <summary>
/// Interaction logic for HyperConvergedPage.xaml
/// </summary>
public partial class HyperConvergedPage : INavigableView<HyperConvergedViewModel>
{
    public HyperConvergedViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of HyperConvergedPage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the Hyper Converged page.</param>
    public HyperConvergedPage(HyperConvergedViewModel viewModel)
    {
        // Kept as a read-only property for navigation and as DataContext for XAML bindings.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Called last so the XAML is built with the data context already in place.
        InitializeComponent();
    }
}
