using TeldeVia.WPF.ViewModels.Pages.File;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.File;

/// <summary>
/// Interaction logic for FilePage.xaml
/// </summary>
public partial class FilePage : INavigableView<FileViewModel>
{
    public FileViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of FilePage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the File page.</param>
    public FilePage(FileViewModel viewModel)
    {
        // The view model serves as both the navigation target and the binding source.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Builds the XAML after DataContext is set so bindings find it at once.
        InitializeComponent();
    }
}
