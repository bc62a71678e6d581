using System.Windows;
using System.Windows.Controls;
using TeldeVia.WPF.ViewModels.Pages.File;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.Views.Pages.File;

/// <summary>
/// Interaction logic for FileAssessmentPage.xaml
/// </summary>
public partial class FileAssessmentPage : INavigableView<FileAssessmentViewModel>
{
    public FileAssessmentViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of FileAssessmentPage
    /// </summary>
    /// <param name="viewModel">View model that provides data and behavior for the File Storage page.</param>
    public FileAssessmentPage(FileAssessmentViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        // Called after DataContext is assigned so bindings resolve on the first pass.
        InitializeComponent();
    }

    /// <summary>
    /// Update ViewModel Password when user types in the password box.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so the value is copied into the view model by
        // hand.
        if (sender is PasswordBox pwdBox)
        {
            ViewModel.Password = pwdBox.Password;
        }
    }

    /// <summary>
    /// Update ViewModel.Password when visible textbox WPF UI changes.
    /// </summary>
    private void OnTextChanged(object sender, RoutedEventArgs e)
    {
        // A visible text box can also edit the password, so both inputs write to the same property
        // and the last edit wins.
        if (sender is Wpf.Ui.Controls.TextBox textBox)
        {
            ViewModel.Password = textBox.Text;
        }
    }

    /// <summary>
    /// Moves the view to the bottom so output shown below the inputs becomes visible.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e) => PageScrollViewer.ScrollToBottom();
}
