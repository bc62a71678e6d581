/*
 * Code-behind for the RVTools page that binds the injected view model as the data context before
 * building the XAML. It also supplies a handler that scrolls the page's scroll viewer to its end.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.WPF.ViewModels.Pages.Compute;
using Wpf.Ui.Abstractions.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using INotifyPropertyChanged = System.ComponentModel.INotifyPropertyChanged;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using TeldeVia.Core.Utils;
using TeldeVia.WPF.ViewModels;
using ScanTask = TeldeVia.Core.Models.ScanTask;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TeldeVia.WPF.Views.Pages.Compute;

/// <summary>
/// Interaction logic for RVToolsPage.xaml.
/// </summary>
public partial class RVToolsPage : INavigableView<RVToolsViewModel>
{
    public RVToolsPage(RVToolsViewModel viewModel)
    {
        ViewModel = viewModel;
        this.DataContext = viewModel;
        InitializeComponent();
    }

    public RVToolsViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Wired from XAML and ignoring its sender and arguments, so it can serve any routed event that
    /// should bring the bottom of the page into view.
    /// </summary>
    private void ScrollToBottom(object sender, RoutedEventArgs e)
    {
        this.PageScrollViewer.ScrollToBottom();
    }
}
