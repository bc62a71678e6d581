using TeldeVia.WPF.ViewModels.Pages.Database;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.Database;

/// <summary>
/// Interaction logic for DatabasePage.xaml
/// </summary>
public partial class DatabasePage : INavigableView<DatabaseViewModel>
{
    public DatabaseViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of DatabasePage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the Database page.</param>
    public DatabasePage(DatabaseViewModel viewModel)
    {
        // Exposed both for navigation and as the binding source for the XAML.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Builds the XAML after the data context exists so bindings resolve on the first pass.
        InitializeComponent();
    }
}
