// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A dialog window that shows its content above a row of up to three buttons: primary, secondary
/// and close. <see cref="ShowDialogAsync" /> returns the button pressed.
/// </summary>
public class MessageBox : FluentWindow
{
    private MessageBoxResult _result = MessageBoxResult.None;

    public MessageBox()
    {
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
    }

    /// <summary>Shows <see cref="Window.Title" /> as a heading above the content.</summary>
    public bool ShowTitle { get; set; }

    public string? PrimaryButtonText { get; set; }

    public string? SecondaryButtonText { get; set; }

    public string? CloseButtonText { get; set; } = "Close";

    public bool IsPrimaryButtonEnabled { get; set; } = true;

    public bool IsSecondaryButtonEnabled { get; set; } = true;

    /// <summary>A button with <see cref="ControlAppearance.Primary" /> is the one Enter presses.</summary>
    public ControlAppearance PrimaryButtonAppearance { get; set; }

    public ControlAppearance SecondaryButtonAppearance { get; set; }

    public ControlAppearance CloseButtonAppearance { get; set; }

    public IconElement? PrimaryButtonIcon { get; set; }

    public IconElement? SecondaryButtonIcon { get; set; }

    public IconElement? CloseButtonIcon { get; set; }

    /// <summary>
    /// Shows the box, modal over the main window when <paramref name="showAsDialog" /> is true,
    /// and completes with the button pressed: <see cref="MessageBoxResult.None" /> for the close
    /// button or the window's own close. Cancelling closes the box and cancels the task.
    /// </summary>
    public async Task<MessageBoxResult> ShowDialogAsync(bool showAsDialog = true, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var body = Content;
        Content = null;
        Content = CreateLayout(body);

        var completion = new TaskCompletionSource<MessageBoxResult>();
        Closed += (_, _) => completion.TrySetResult(_result);
        using var registration = cancellationToken.Register(() => Dispatcher.InvokeAsync(() =>
        {
            if (completion.TrySetCanceled(cancellationToken))
            {
                Close();
            }
        }));

        var owner = Application.Current?.MainWindow;
        if (owner is not null && !ReferenceEquals(owner, this) && owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        if (showAsDialog)
        {
            ShowDialog();
        }
        else
        {
            Show();
        }

        return await completion.Task;
    }

    private DockPanel CreateLayout(object? body)
    {
        var layout = new DockPanel { Margin = new Thickness(20) };

        if (ShowTitle)
        {
            var title = new System.Windows.Controls.TextBlock
            {
                Text = Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12),
            };
            DockPanel.SetDock(title, Dock.Top);
            layout.Children.Add(title);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        if (IsPrimaryButtonEnabled && !string.IsNullOrEmpty(PrimaryButtonText))
        {
            buttons.Children.Add(CreateButton(PrimaryButtonText, PrimaryButtonIcon, PrimaryButtonAppearance, MessageBoxResult.Primary));
        }

        if (IsSecondaryButtonEnabled && !string.IsNullOrEmpty(SecondaryButtonText))
        {
            buttons.Children.Add(CreateButton(SecondaryButtonText, SecondaryButtonIcon, SecondaryButtonAppearance, MessageBoxResult.Secondary));
        }

        if (!string.IsNullOrEmpty(CloseButtonText))
        {
            buttons.Children.Add(CreateButton(CloseButtonText, CloseButtonIcon, CloseButtonAppearance, MessageBoxResult.None));
        }

        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);
        layout.Children.Add(new ContentPresenter { Content = body });
        return layout;
    }

    private System.Windows.Controls.Button CreateButton(string text, IconElement? icon, ControlAppearance appearance, MessageBoxResult result)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
        {
            icon.Margin = new Thickness(0, 0, 6, 0);
            content.Children.Add(icon);
        }

        content.Children.Add(new System.Windows.Controls.TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        var button = new System.Windows.Controls.Button
        {
            Content = content,
            MinWidth = 80,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = appearance == ControlAppearance.Primary,
        };
        button.Click += (_, _) =>
        {
            _result = result;
            Close();
        };
        return button;
    }
}
