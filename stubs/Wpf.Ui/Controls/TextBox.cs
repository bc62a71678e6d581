// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>A WPF text box.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
}
