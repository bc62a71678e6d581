/*
 * Decides at startup whether this process is the first instance in the session by creating a named
 * mutex that it owns. The first creator holds the mutex until Dispose. A later launch drops its
 * handle and posts a registered window message to all top-level windows. The primary instance
 * hooks its window's message loop once the handle exists, and when that message arrives it
 * restores and activates the window on the window's dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TeldeVia.Core.Utils;

namespace TeldeVia.WPF.Startup;

/// <summary>
/// Enforces one desktop app instance on a Windows session and routes duplicate
/// launches to the already-running app.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session, so instances in other
    /// sessions do not block each other.
    /// </summary>
    public const string MutexName =
        @"Local\TeldeVia.WPF.SingleInstance.4D9E78A6-47B5-43D5-8BA3-D5F5D987C4D6";

    public const string ActivationMessageName =
        @"TeldeVia.WPF.SingleInstance.Activate.4D9E78A6-47B5-43D5-8BA3-D5F5D987C4D6";

    /// <summary>
    /// Zero means RegisterWindowMessage failed. In that case both the handler registration and the
    /// broadcast do nothing.
    /// </summary>
    private static readonly int ActivationMessage =
        RegisterWindowMessage(ActivationMessageName);

    /// <summary>
    /// 0xffff is HWND_BROADCAST, which makes PostMessage deliver to every top-level window.
    /// </summary>
    private static readonly IntPtr HwndBroadcast = new(0xffff);

    private readonly Mutex? _mutex;
    private bool _disposed;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(
        IntPtr hWnd,
        int msg,
        IntPtr wParam,
        IntPtr lParam);

    private SingleInstanceGuard(bool isPrimaryInstance, Mutex? mutex)
    {
        IsPrimaryInstance = isPrimaryInstance;
        _mutex = mutex;
    }

    public bool IsPrimaryInstance { get; }

    public static SingleInstanceGuard TryAcquire()
    {
        return TryAcquire(MutexName, BroadcastActivationRequest);
    }

    internal static SingleInstanceGuard TryAcquire(
        string mutexName,
        Action requestExistingInstanceActivation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        ArgumentNullException.ThrowIfNull(requestExistingInstanceActivation);

        // With initiallyOwned true, the calling thread owns the mutex only when createdNew is
        // true. An existing mutex is opened but not acquired.
        var mutex = new Mutex(
            initiallyOwned: true,
            name: mutexName,
            createdNew: out var createdNew);
        if (createdNew)
        {
            return new SingleInstanceGuard(isPrimaryInstance: true, mutex);
        }

        // The secondary instance keeps no handle, so its Dispose has nothing to release.
        mutex.Dispose();
        requestExistingInstanceActivation();
        return new SingleInstanceGuard(isPrimaryInstance: false, mutex: null);
    }

    public static void RegisterActivationHandler(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (ActivationMessage == 0)
        {
            Serilog.Log.Warning(
                "WPF single-instance activation handler was not registered because RegisterWindowMessage failed. MessageName={MessageName}",
                ActivationMessageName);
            return;
        }

        // The window's HWND exists only after SourceInitialized, so the hook is attached in that
        // handler rather than here.
        window.SourceInitialized += OnWindowSourceInitialized;
    }

    private static void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        // Unsubscribing first means each window gets the hook added at most once through this
        // handler.
        window.SourceInitialized -= OnWindowSourceInitialized;

        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            WndProc(window, hwnd, msg, wParam, lParam, ref handled));
    }

    private static IntPtr WndProc(
        Window window,
        IntPtr hwnd,
        int msg,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // Returning zero without setting handled lets every other message reach the window
        // normally.
        if (msg != ActivationMessage)
        {
            return IntPtr.Zero;
        }

        BringToForeground(window);
        handled = true;
        return IntPtr.Zero;
    }

    private static void BringToForeground(Window window)
    {
        // InvokeAsync queues the restore on the window's UI thread instead of running it inside
        // the message hook. The returned task is not awaited.
        _ = window.Dispatcher.InvokeAsync(() =>
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();
        }).Task.FireAndForgetSafeAsync();
    }

    private static void BroadcastActivationRequest()
    {
        if (ActivationMessage == 0)
        {
            return;
        }

        if (PostMessage(HwndBroadcast, ActivationMessage, IntPtr.Zero, IntPtr.Zero))
        {
            return;
        }

        // GetLastWin32Error reflects the PostMessage failure because that import is declared with
        // SetLastError = true.
        var error = Marshal.GetLastWin32Error();
        Serilog.Log.Warning(
            "WPF single-instance activation request failed. MessageName={MessageName} Win32ErrorCode={Win32ErrorCode}",
            ActivationMessageName,
            error);
    }

    public void Dispose()
    {
        // Repeated calls return here, so the release and dispose run at most once.
        if (_disposed)
        {
            return;
        }

        try
        {
            _mutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // The calling thread does not own the mutex; it is still disposed below.
        }

        _mutex?.Dispose();
        _disposed = true;
    }
}
