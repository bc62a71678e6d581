using System;
using System.Collections.Generic;

namespace TeldeVia.Core.Models.Keygen;

/// <summary>One entitlement of the licence; its Code names the module it unlocks.</summary>
public class Entitlement
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public Dictionary<string, object>? Metadata { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Updated { get; set; }
}
