namespace TeldeVia.WPF.Services;

/// <summary>
/// Configures initial main-window sizing.
/// </summary>
public sealed class WindowPlacementOptions
{
    /// <summary>
    /// Gets the preferred maximum initial window width.
    /// </summary>
    public double MaxWindowWidth { get; init; } = 1620;

    /// <summary>
    /// Gets the preferred maximum initial window height.
    /// </summary>
    public double MaxWindowHeight { get; init; } = 1050;

    /// <summary>
    /// Gets the share of the work area that the window may use by default.
    /// </summary>
    public double MaxWindowWidthRatio { get; init; } = 0.98;

    /// <summary>
    /// Gets the share of the work area that the window may use by default.
    /// Height is unrestricted so the window can grow until it reaches its maximum size.
    /// </summary>
    public double MaxWindowHeightRatio { get; init; } = 1;

    /// <summary>
    /// Gets the additional safety factor used when a remote Session might override
    /// the local work-area size.
    /// </summary>
    public double RdpSafetyFactor { get; init; } = 0.9;
}
