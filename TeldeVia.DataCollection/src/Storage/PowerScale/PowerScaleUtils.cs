namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>Stateless PowerScale helpers.</summary>
internal static class PowerScaleUtils
{
    /// <summary>
    /// Conservative headroom for the url-encoded key-set part of a query string.
    /// </summary>
    internal const int DefaultMaxKeyLength = 6500;

    /// <summary>
    /// Chunk url-encoded keys into batches whose comma-joined length stays within <paramref name="headroom"/>.
    /// </summary>
    internal static IEnumerable<string[]> BatchKeys(string[] keys, int headroom = DefaultMaxKeyLength)
    {
        // Keys are added in order and a batch is cut only before a key that would overflow it, so
        // an empty input yields no batches and every key lands in exactly one batch.
        var batch = new List<string>();
        var batchLength = 0;
        foreach (var k in keys)
        {
            // The comma counts only after the first key: keys of lengths 3 and 4 join to
            // "abc,defg", 3 + 4 + 1 = 8 characters.
            var add = k.Length + (batch.Count > 0 ? 1 : 0);
            // A single key longer than the headroom still goes out alone in its own batch, because
            // a batch is only cut when it already holds something.
            if (batchLength + add > headroom && batch.Count > 0) { yield return [.. batch]; batch.Clear(); batchLength = 0; }
            batch.Add(k); batchLength += add;
        }
        if (batch.Count > 0) yield return [.. batch];
    }
}
