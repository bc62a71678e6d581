/*
 * Window whose injected view model serves as its binding context and is handed the WebView control
 * that the XAML creates.
 */
using System.Windows;
using System.Windows.Media.Effects;
using Wpf.Ui.Controls;
using TeldeVia.WPF.ViewModels.Windows;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Mouse = System.Windows.Input.Mouse;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace TeldeVia.WPF.Views.Windows;

public partial class MonacoWindow
{
    public MonacoWindowViewModel ViewModel { get; init; }
    
    public MonacoWindow(MonacoWindowViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // WebView is assigned by InitializeComponent, so this call must stay after it or the view
        // model would receive null.
        ViewModel.SetWebView(WebView);
    }
}
