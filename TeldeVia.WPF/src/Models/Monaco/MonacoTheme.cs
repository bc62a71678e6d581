/*
 * Describes an editor theme: a required base name, an inherit flag, and rule and color string maps
 * that start empty.
 */
using System;
using System.Collections.Generic;

namespace TeldeVia.WPF.Models.Monaco;

[Serializable]
public record MonacoTheme
{
    public required string Base { get; init; }
    public bool Inherit { get; init; }
    public IDictionary<string, string> Rules { get; init; } = new Dictionary<string, string>();
    public IDictionary<string, string> Colors { get; init; } = new Dictionary<string, string>();
}
