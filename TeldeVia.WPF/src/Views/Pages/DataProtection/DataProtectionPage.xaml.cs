using TeldeVia.WPF.ViewModels.Pages.DataProtection;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.DataProtection;

/// <summary>
/// Interaction logic for DataProtectionPage.xaml
/// </summary>
public partial class DataProtectionPage : INavigableView<DataProtectionViewModel>
{
    public DataProtectionViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of DataProtectionPage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the Data Protection page.</param>
    public DataProtectionPage(DataProtectionViewModel viewModel)
    {
        // The same instance is kept as ViewModel and used as the binding source.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Runs after DataContext is assigned so the XAML binds to the view model immediately.
        InitializeComponent();
    }
}
