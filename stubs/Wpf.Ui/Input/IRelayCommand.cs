// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows.Input;

namespace Wpf.Ui.Input;

/// <summary>A command that runs a delegate.</summary>
public interface IRelayCommand : ICommand
{
}
