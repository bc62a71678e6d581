namespace TeldeVia.DataCollection.File;

/// <summary>
/// How a last-access timestamp becomes the <c>ushort</c> day count the scan data stores.
/// </summary>
/// <remarks>
/// The value is the number of whole UTC days since the Unix epoch (<c>1970-01-01</c>), clamped to
/// the range 0 to 65&#160;535: earlier timestamps become day&#160;0 and later ones day&#160;65&#160;535.
/// </remarks>
internal static class FileAssessmentUtcDay
{
    /// <summary>
    /// Days from 0001-01-01 to 1970-01-01, so subtracting it from the tick-based day count gives
    /// days since the Unix epoch.
    /// </summary>
    private const long UnixEpochDay = 719_162L;

    /// <summary>
    /// 864 000 000 000 ticks make one day. Example: 1970-01-02T12:00Z gives day 1, any date before
    /// 1970 gives 0.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static ushort ToClampedDay(DateTimeOffset value) =>
        (ushort)Math.Clamp(value.UtcTicks / 864_000_000_000L - UnixEpochDay, 0L, 0xFFFFL);
}
