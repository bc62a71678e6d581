/*
 * Immutable record describing a navigation card; when EntitlementCode is null, entitlement checks
 * use Link instead.
 */
using Wpf.Ui.Controls;

namespace TeldeVia.WPF.Models;

public record NavigationCard
{
    public required string Name { get; init; }
    public SymbolRegular Icon { get; init; }
    public required string Description { get; init; }
    public required string Link { get; init; }
    public bool IsEntitled { get; init; }

    public string? EntitlementCode { get; init; }
}
