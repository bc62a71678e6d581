/*
 * Code-behind for the support page: it keeps the injected view model in ViewModel and sets it as
 * DataContext before loading the XAML.
 */
using TeldeVia.WPF.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages;

/// <summary>
/// Interaction logic for SupportPage.xaml
/// </summary>
public partial class SupportPage : INavigableView<SupportViewModel>
{
    public SupportViewModel ViewModel { get; }

    public SupportPage(SupportViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }
}
