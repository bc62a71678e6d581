using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using TeldeVia.WPF.ViewModels.Pages;

namespace TeldeVia.WPF.Views.Pages;

public partial class DataReviewPage : Page, INavigableView<DataReviewViewModel>, IDisposable
{
    public DataReviewViewModel ViewModel { get; }

    public DataReviewPage(DataReviewViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // Load data when the page is actually displayed, not at construction.
        // At construction time the page is cached by NavigationService but not
        // added to the visual tree, so any scroll/visibility logic that runs
        // in LoadDataAsync sees IsVisible=false and silently skips.
        // Marked async void deliberately — must run on the UI thread after the
        // page is rendered; awaiting it blocks navigation which is undesired here.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire more than once, for example each time the page is shown again, so
    /// OnNavigatedToAsync can run repeatedly for the same view model; it loads the data once.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.OnNavigatedToAsync();
    }

    public void Dispose()
    {
        // Called by MainWindow when navigation leaves this page or the window closes, so the view
        // model is disposed together with the page.
        ViewModel.Dispose();
    }
}
