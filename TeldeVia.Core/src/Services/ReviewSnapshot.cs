namespace TeldeVia.Core.Services;

/// <summary>
/// The scan folders in Collected at the moment the user reviewed them. A class, so it can be
/// swapped atomically with Interlocked.Exchange.
/// </summary>
public sealed record class ReviewSnapshot(IReadOnlyList<string> Entries);
