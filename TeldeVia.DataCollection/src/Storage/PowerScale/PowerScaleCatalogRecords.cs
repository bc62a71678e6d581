namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>A catalog endpoint left out because it needs a newer API than the one collected.</summary>
internal sealed record SkippedStaticEndpointInfo(int MinVersion, string Path, string File);

/// <summary>One representative endpoint per API family, probed for the version access report.</summary>
internal sealed record FamilyProbeDefinition(string Family, string Path, int MinVersion);
