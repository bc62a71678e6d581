// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A password input: a WPF password box in a control whose <see cref="Password" /> can be read
/// and set from code. <see cref="PasswordChanged" /> is the inner box's event, bubbled up.
/// </summary>
[TemplatePart(Name = InputPartName, Type = typeof(System.Windows.Controls.PasswordBox))]
public class PasswordBox : Control
{
    public static readonly RoutedEvent PasswordChangedEvent =
        System.Windows.Controls.PasswordBox.PasswordChangedEvent.AddOwner(typeof(PasswordBox));

    private const string InputPartName = "PART_PasswordBox";

    private System.Windows.Controls.PasswordBox? _input;

    // Holds a password set before the template has made the inner box.
    private string _pendingPassword = string.Empty;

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
        get => _input?.Password ?? _pendingPassword;
        set
        {
            if (_input is null)
            {
                _pendingPassword = value ?? string.Empty;
            }
            else
            {
                _input.Password = value;
            }
        }
    }

    public override void OnApplyTemplate()
    {
        var password = Password;
        base.OnApplyTemplate();

        _input = GetTemplateChild(InputPartName) as System.Windows.Controls.PasswordBox;
        if (_input is null)
        {
            _pendingPassword = password;
        }
        else
        {
            _input.Password = password;
        }
    }
}
