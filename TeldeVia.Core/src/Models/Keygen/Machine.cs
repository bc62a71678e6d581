/*
 * Describes one registered machine as the license service returns it in JSON, with camelCase names
 * and nullable fields, so anything missing from the payload stays null. ResetValuesToNull clears
 * most of it so the same instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TeldeVia.Core.Models.Keygen;

public class Machine : ObservableObject{

    [JsonPropertyName("fingerprint")]
    public string? Fingerprint { get; set; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("cores")]
    public int? Cores { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("ip")]
    public string? Ip { get; set; }

    [JsonPropertyName("maxProcesses")]
    public int? MaxProcesses { get; set; }

    [JsonPropertyName("requireHeartbeat")]
    public bool? RequireHeartbeat { get; set; }

    [JsonPropertyName("heartbeatStatus")]
    public string? HeartbeatStatus { get; set; }

    [JsonPropertyName("heartbeatDuration")]
    public int? HeartbeatDuration { get; set; }

    [JsonPropertyName("lastHeartbeat")]
    public DateTime? LastHeartbeat { get; set; }

    [JsonPropertyName("nextHeartbeat")]
    public DateTime? NextHeartbeat { get; set; }

    [JsonPropertyName("lastCheckOut")]
    public DateTime? LastCheckOut { get; set; }

    [JsonPropertyName("metadata")]
    public Dictionary<string, object>? Metadata { get; set; }

    [JsonPropertyName("created")]
    public DateTime? Created { get; set; }

    [JsonPropertyName("updated")]
    public DateTime? Updated { get; set; }
    
    
    /// <summary>
    /// Fingerprint through Metadata become null, while Created is kept and Updated is set to the
    /// local time; after a reset, only Created and Updated hold values. Like the other plain
    /// auto-properties here, these assignments raise no change notification.
    /// </summary>
    public void ResetValuesToNull() {
        Fingerprint = null;
        Hostname = null;
        Platform = null;
        Cores = null;
        Name = null;
        Ip = null;
        MaxProcesses = null;
        RequireHeartbeat = null;
        HeartbeatStatus = null;
        HeartbeatDuration = null;
        LastHeartbeat = null;
        NextHeartbeat = null;
        LastCheckOut = null;
        Metadata = null;
        Updated = DateTime.Now;
    }
}
