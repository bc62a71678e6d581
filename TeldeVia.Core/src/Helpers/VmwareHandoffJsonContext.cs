using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TeldeVia.Core.Helpers;

[JsonSerializable(typeof(VmwareHandoffEvidence))]
internal sealed partial class VmwareHandoffJsonContext : JsonSerializerContext
{
}
