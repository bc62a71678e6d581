/*
 * Hosts the compute page, storing the injected view model for navigation and setting it as the
 * data context before the XAML is built.
 */
using TeldeVia.WPF.ViewModels.Pages.Compute;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Compute;

/// <summary>
/// Interaction logic for ComputePage.xaml.
/// </summary>
public partial class ComputePage : INavigableView<ComputeViewModel>
{
    public ComputePage(ComputeViewModel viewModel)
    {
        this.ViewModel = viewModel;
        this.DataContext = viewModel;

        InitializeComponent();
    }

    public ComputeViewModel ViewModel
    {
        get;
    }
}
