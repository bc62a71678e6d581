// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

/// <summary>
/// The place in a window where <see cref="ISnackbarService" /> shows a notice: a bar with icon,
/// title and message, hidden again when the notice's timeout has passed.
/// </summary>
public class SnackbarPresenter : ContentPresenter
{
    private static readonly Brush BarBackground = CreateBarBackground();

    private DispatcherTimer? _timer;

    public SnackbarPresenter()
    {
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows a notice in place of the one shown, until <paramref name="timeout" /> has passed.</summary>
    internal void Show(string title, string message, IconElement? icon, TimeSpan timeout)
    {
        Hide();
        Content = CreateBar(title, message, icon);
        Visibility = Visibility.Visible;
        _timer = new DispatcherTimer(timeout, DispatcherPriority.Normal, (_, _) => Hide(), Dispatcher);
    }

    private void Hide()
    {
        _timer?.Stop();
        _timer = null;
        Visibility = Visibility.Collapsed;
        Content = null;
    }

    private static Border CreateBar(string title, string message, IconElement? icon)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });

        var row = new DockPanel();
        if (icon is not null)
        {
            icon.Margin = new Thickness(0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
        }

        row.Children.Add(text);

        var bar = new Border
        {
            Background = BarBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(16),
            Child = row,
        };
        TextElement.SetForeground(bar, Brushes.White);
        return bar;
    }

    private static Brush CreateBarBackground()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
        brush.Freeze();
        return brush;
    }
}
