// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A password input: a WPF password box in a control whose <see cref="Password" /> is a dependency
/// property, so a view can bind it (two-way by default) and code can read and set it.
/// <see cref="PasswordChanged" /> is the inner box's event, bubbled up.
/// </summary>
[TemplatePart(Name = InputPartName, Type = typeof(System.Windows.Controls.PasswordBox))]
public class PasswordBox : Control
{
    public static readonly RoutedEvent PasswordChangedEvent =
        System.Windows.Controls.PasswordBox.PasswordChangedEvent.AddOwner(typeof(PasswordBox));

    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password),
        typeof(string),
        typeof(PasswordBox),
        new FrameworkPropertyMetadata(
            string.Empty,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnPasswordPropertyChanged));

    private const string InputPartName = "PART_PasswordBox";

    private System.Windows.Controls.PasswordBox? _input;

    static PasswordBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value ?? string.Empty);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_input is not null)
        {
            _input.PasswordChanged -= OnInputPasswordChanged;
        }

        _input = GetTemplateChild(InputPartName) as System.Windows.Controls.PasswordBox;
        if (_input is not null)
        {
            _input.Password = Password;
            _input.PasswordChanged += OnInputPasswordChanged;
        }
    }

    // What is typed goes to the property (and so to its binding's source).
    private void OnInputPasswordChanged(object sender, RoutedEventArgs e) =>
        SetCurrentValue(PasswordProperty, _input!.Password);

    // A value set from code or a binding goes to the inner box; the check stops the echo.
    private static void OnPasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)d;
        var value = (string?)e.NewValue ?? string.Empty;
        if (box._input is not null && box._input.Password != value)
        {
            box._input.Password = value;
        }
    }
}
