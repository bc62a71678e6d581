/*
 * Code-behind for the licensing page: the constructor stores the injected view model, makes it the
 * page's DataContext for XAML bindings, then loads the markup.
 */
using TeldeVia.WPF.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages;

/// <summary>
/// Interaction logic for LicensingPage.xaml
/// </summary>
public partial class LicensingPage : INavigableView<LicensingViewModel>
{
    public LicensingViewModel ViewModel { get; }

    public LicensingPage(LicensingViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }
}
