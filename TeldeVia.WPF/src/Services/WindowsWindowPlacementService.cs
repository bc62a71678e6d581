/*
 * Sizes and centers WPF windows on the monitor they occupy, using a cached list of monitors read
 * through Win32 calls. The constructor enumerates monitors once and again whenever display
 * settings change, replacing the whole list so readers see a consistent snapshot.
 * ConfigureWindowSize picks the window's monitor, falling back to the primary one, and scales the
 * configured ratios down in a remote session. It sets the size before the position because
 * centering uses the new Width and Height. HandleLocationChanged reruns that configuration only
 * when the window lands on a monitor other than the last configured one, and Dispose detaches the
 * static display-settings subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using TeldeVia.WPF.Services.Contracts;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Microsoft.Win32;

using System.Runtime.InteropServices;

namespace TeldeVia.WPF.Services;

public sealed class WindowsWindowPlacementService : IWindowPlacementService, IDisposable
{
	private readonly ILogger<WindowsWindowPlacementService> _log;
	private readonly WindowPlacementOptions _opt;
	/// <summary>
	/// Kept in a field so Dispose can remove the same delegate instance; a fresh lambda would not
	/// match and the subscription would remain.
	/// </summary>
	private readonly EventHandler _displaySettingsChangedHandler;

	/// <summary>
	/// Replaced as a whole and never mutated; volatile so a list assigned by a refresh is seen by
	/// readers, which copy the reference before searching.
	/// </summary>
	private volatile IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
	/// <summary>
	/// Set only by ConfigureWindowSize; HandleLocationChanged compares against it to detect a move
	/// to another monitor.
	/// </summary>
	private IntPtr _lastKnownMonitorHandle;
	private bool _disposed;

	public WindowsWindowPlacementService(ILogger<WindowsWindowPlacementService> log, IOptions<WindowPlacementOptions> opt)
	{
		_log = log;
		_opt = opt.Value;

		// Re-enumerate monitors whenever the display configuration changes
		_displaySettingsChangedHandler = (s, e) => RefreshMonitors();
		SystemEvents.DisplaySettingsChanged += _displaySettingsChangedHandler;

		// Initial enumeration
		RefreshMonitors();
	}

	public void ConfigureWindowSize(Window window, bool setPosition = true)
	{
		// EnsureHandle creates the native window if it does not exist yet, so sizing can run
		// before the window is shown.
		var hWnd = new WindowInteropHelper(window).EnsureHandle();
		if (hWnd == IntPtr.Zero)
		{
			_log.LogError("ConfigureWindowSize: window handle is zero.");
			return;
		}

		// MonitorFromWindow yields the nearest monitor, but the lookup returns null if that handle
		// is absent from the cached list, for example before a pending refresh; the primary
		// monitor is then used.
		var monitor = GetMonitorFromWindow(hWnd) ?? GetPrimaryMonitor();
		if (monitor is null)
		{
			_log.LogError("Failed to get any monitor info.");
			return;
		}

		_lastKnownMonitorHandle = monitor.Handle;

		bool isRdp = NativeMethods.IsRdpSession();
		if (isRdp)
		{
			_log.LogDebug("RDP session detected; applying safety factor.");
		}

		// Example: a width ratio of 0.8 with a safety factor of 0.9 gives 0.72 of the work-area
		// width.
		double wRatio = _opt.MaxWindowWidthRatio * (isRdp ? _opt.RdpSafetyFactor : 1.0);
		double hRatio = _opt.MaxWindowHeightRatio * (isRdp ? _opt.RdpSafetyFactor : 1.0);

		SetDimensions(window, monitor, wRatio, hRatio);

		if (setPosition)
		{
			SetPosition(window, monitor);
		}
	}

	public void HandleLocationChanged(Window window)
	{
		// Handle, unlike EnsureHandle, does not create the window, so moves before the window
		// exists are ignored.
		var hWnd = new WindowInteropHelper(window).Handle;
		if (hWnd == IntPtr.Zero) return;

		var currentMonitorHandle = NativeMethods.MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
		if (currentMonitorHandle != _lastKnownMonitorHandle)
		{
			_log.LogDebug("Window moved to a new monitor (same DPI). Reconfiguring size.");
			ConfigureWindowSize(window, true);
		}
	}

	// IWindowPlacementService implementation
	public Task HandleLocationChangedAsync(Window window)
	{
		HandleLocationChanged(window);
		return Task.CompletedTask;
	}

	// Helpers
	private void SetDimensions(Window w, MonitorInfo m, double wRatio, double hRatio)
	{
		_log.LogTrace("SetDimensions input: WorkArea={WorkArea}, DpiScaleX={DpiScaleX}, Ratio={wRatio}", m.WorkArea, m.DpiScaleX, wRatio);

		// Convert physical pixels WORK AREA to logical units for Window dimensions.
		// WorkArea excludes the taskbar and docked app bars.
		var availableLogicalWidth = m.WorkArea.Width / m.DpiScaleX;
		var availableLogicalHeight = m.WorkArea.Height / m.DpiScaleY;

		w.Width = Math.Min(_opt.MaxWindowWidth, availableLogicalWidth * wRatio);
		w.Height = Math.Min(_opt.MaxWindowHeight, availableLogicalHeight * hRatio);

		_log.LogTrace("SetDimensions output: Width={Width}, Height={Height}", w.Width, w.Height);
	}

	private void SetPosition(Window w, MonitorInfo m)
	{
		_log.LogTrace("SetPosition input: Bounds={Bounds}, DpiScaleX={DpiScaleX}, WindowWidth={Width}", m.Bounds, m.DpiScaleX, w.Width);

		// Position relative to the TOTAL bounds, not just the work area, to avoid offsets
		// when the taskbar is not at the top-left or when a secondary monitor has a bar.
		var physicalLeft = m.Bounds.Left;
		var physicalTop = m.Bounds.Top;
		var physicalWidth = m.Bounds.Width;
		var physicalHeight = m.Bounds.Height;

		// Convert to logical WPF units using the monitor's specific DPI.
		var logicalX = physicalLeft / m.DpiScaleX;
		var logicalY = physicalTop / m.DpiScaleY;
		var logicalWidth = physicalWidth / m.DpiScaleX;
		var logicalHeight = physicalHeight / m.DpiScaleY;

		w.Left = logicalX + (logicalWidth - w.Width) / 2;
		w.Top = logicalY + (logicalHeight - w.Height) / 2;

		_log.LogTrace("SetPosition output: Left={Left}, Top={Top}", w.Left, w.Top);
	}

	private void RefreshMonitors()
	{
		var snapshot = new List<MonitorInfo>();
		// A null device context and clip rectangle enumerate every monitor on the desktop; the
		// callback returns true to continue, and monitors whose info cannot be read are left out.
		NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdcMonitor, ref NativeMethods.RECT lprcMonitor, IntPtr dwData) =>
		{
			// cbSize must hold the structure size before GetMonitorInfo, which uses it to know
			// which structure it fills.
			var miEx = new NativeMethods.MONITORINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFO>() };
			if (NativeMethods.GetMonitorInfo(hMonitor, ref miEx))
			{
				NativeMethods.GetDpiForMonitor(hMonitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out uint dpiY);
				var bounds = new MonitorRect(miEx.rcMonitor.left, miEx.rcMonitor.top, miEx.rcMonitor.right, miEx.rcMonitor.bottom);
				var work = new MonitorRect(miEx.rcWork.left, miEx.rcWork.top, miEx.rcWork.right, miEx.rcWork.bottom);
				var primary = (miEx.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;
				snapshot.Add(new MonitorInfo(hMonitor, bounds, work, primary, dpiX, dpiY));
			}
			return true;
		}, IntPtr.Zero);

		_monitors = snapshot.AsReadOnly();
		_log.LogInformation("Refreshed monitors: {Count} found.", _monitors.Count);
	}

	private MonitorInfo? GetMonitorFromWindow(IntPtr windowHandle)
	{
		var snapshot = _monitors;
		var monitorHandle = NativeMethods.MonitorFromWindow(windowHandle, NativeMethods.MONITOR_DEFAULTTONEAREST);
		return snapshot.FirstOrDefault(m => m.Handle == monitorHandle);
	}

	private MonitorInfo? GetPrimaryMonitor() => _monitors.FirstOrDefault(m => m.IsPrimary);

	// Use init-only properties for immutable record data
	private sealed record MonitorInfo
	{
		public MonitorInfo(IntPtr Handle, MonitorRect Bounds, MonitorRect WorkArea, bool IsPrimary, uint DpiX, uint DpiY)
		{
			this.Handle = Handle;
			this.Bounds = Bounds;
			this.WorkArea = WorkArea;
			this.IsPrimary = IsPrimary;
			this.DpiX = DpiX;
			this.DpiY = DpiY;
		}

		// Init-only properties
		public IntPtr Handle { get; init; }
		public MonitorRect Bounds { get; init; }      // full monitor bounds
		public MonitorRect WorkArea { get; init; }    // excludes taskbar/app bars
		public bool IsPrimary { get; init; }
		public uint DpiX { get; init; }
		public uint DpiY { get; init; }

		// Derived scale factors for convenience
		public double DpiScaleX => DpiX / 96.0;
		public double DpiScaleY => DpiY / 96.0;

		public void Deconstruct(out IntPtr Handle, out MonitorRect Bounds, out MonitorRect WorkArea, out bool IsPrimary, out uint DpiX, out uint DpiY)
		{
			Handle = this.Handle;
			Bounds = this.Bounds;
			WorkArea = this.WorkArea;
			IsPrimary = this.IsPrimary;
			DpiX = this.DpiX;
			DpiY = this.DpiY;
		}
	}

	private readonly record struct MonitorRect(int Left, int Top, int Right, int Bottom)
	{
		/// <summary>
		/// Computed from the edges, so a monitor with Left -1920 and Right 0 to the left of the
		/// primary is 1920 wide.
		/// </summary>
		public int Width => Right - Left;
		public int Height => Bottom - Top;
	}

	public void Dispose()
	{
		if (_disposed) return;
		SystemEvents.DisplaySettingsChanged -= _displaySettingsChangedHandler;
		_disposed = true;
	}

	private static class NativeMethods
	{
		[DllImport("user32.dll")]
		internal static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

		[DllImport("user32.dll")]
		internal static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

		[DllImport("user32.dll")]
		internal static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

		// RDP detection
		private const int SM_REMOTESESSION = 0x1000;
		[DllImport("user32.dll")]
		private static extern int GetSystemMetrics(int nIndex);

		// Per-monitor DPI
		[DllImport("shcore.dll")]
		internal static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

		internal const int MONITOR_DEFAULTTONEAREST = 2;
		internal const uint MONITORINFOF_PRIMARY = 0x00000001;

		/// <summary>
		/// A nonzero result for SM_REMOTESESSION means the process runs in a Remote Desktop
		/// session.
		/// </summary>
		internal static bool IsRdpSession() => GetSystemMetrics(SM_REMOTESESSION) != 0;

		internal struct MONITORINFO
		{
			public uint cbSize;
			public RECT rcMonitor; // full monitor area
			public RECT rcWork;    // usable work area (excludes taskbar/AppBars)
			public uint dwFlags;
		}

		internal delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);
		internal struct RECT { public int left, top, right, bottom; }
	}
}
