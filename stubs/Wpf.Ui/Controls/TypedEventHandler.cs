// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>An event handler whose sender is typed.</summary>
public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);
