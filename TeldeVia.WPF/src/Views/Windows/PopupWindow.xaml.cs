/*
 * Popup window that forces its native handle into existence during construction and reads that
 * handle again when its source initializes and after its content first renders.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;
using NavigationEventArgs = System.Windows.Navigation.NavigationEventArgs;

namespace TeldeVia.WPF.Views.Windows;

public partial class PopupWindow
{
    public PopupWindow()
    {
        InitializeComponent();
        
        // Get the window handle after initialization
        var windowInteropHelper = new WindowInteropHelper(this);
        // EnsureHandle creates the Win32 window without showing it, so the window has a handle
        // from here on.
        windowInteropHelper.EnsureHandle();
        
        SourceInitialized += PopupWindow_SourceInitialized;
        ContentRendered += PopupWindow_ContentRendered;
    }
    
    private void PopupWindow_SourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
    }
    
    private void PopupWindow_ContentRendered(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
    }
    
    protected override void OnContentRendered(EventArgs e)
    {
        // The base call raises ContentRendered, so PopupWindow_ContentRendered runs before the
        // handle read below.
        base.OnContentRendered(e);
        
        var handle = new WindowInteropHelper(this).Handle;
    }
}
