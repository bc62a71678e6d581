/*
 * A plain holder for one licence record, with no behaviour. Text, dates and counts are nullable,
 * so an absent value stays null. The five flags are plain bools, which default to false.
 */
using System;

namespace TeldeVia.Core.Models.Keygen;

/// <summary>The licence record's attributes as the licence service returns them.</summary>
public class License
{
    public string? ID { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public string? Key { get; set; }
    public string? Status { get; set; }
    public string? Scheme { get; set; }

    public DateTime? Expiry { get; set; }
    public DateTime? LastValidated { get; set; }
    public DateTime? LastCheckOut { get; set; }
    public DateTime? LastCheckIn { get; set; }
    public DateTime? NextCheckIn { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Null here means no value was given, which is not the same as 0.
    /// </summary>
    public int? Uses { get; set; }
    public int? MaxMachines { get; set; }
    public int? MaxProcesses { get; set; }
    public int? MaxCores { get; set; }
    public int? MaxUses { get; set; }

    public bool Suspended { get; set; }
    public bool Floating { get; set; }
    public bool Strict { get; set; }
    public bool RequireHeartbeat { get; set; }
    public bool RequireCheckIn { get; set; }
}
