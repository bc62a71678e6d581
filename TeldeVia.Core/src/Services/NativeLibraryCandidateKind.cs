namespace TeldeVia.Core.Services;

/// <summary>
/// How a native library candidate is provided.
/// </summary>
internal enum NativeLibraryCandidateKind
{
    /// <summary>
    /// Explicit values keep the numbering stable when members are added.
    /// </summary>
    DropIn = 0,
    Extract = 1,
}
