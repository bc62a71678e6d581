/*
 * Puts text on the system clipboard through the WPF Clipboard class.
 */
using System.Windows;
using TeldeVia.Core.Helpers.Interfaces;

namespace TeldeVia.WPF.Services;

public class WindowsClipboardService : IClipboardService
{
    public void SetText(string text) => Clipboard.SetText(text);
}
