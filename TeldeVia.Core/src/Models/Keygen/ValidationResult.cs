/*
 * A value-type JSON result of a license check: a code plus a valid flag.
 */
using System.Text.Json.Serialization;

namespace TeldeVia.Core.Models.Keygen;

public struct ValidationResult {

    [JsonPropertyName("code")]
    public ValidationCode Code { get; set; }

    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

}
