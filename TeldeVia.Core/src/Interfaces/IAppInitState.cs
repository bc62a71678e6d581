using System;
using System.Threading.Tasks;

namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Represents the completion state of application initialization.
/// </summary>
public interface IAppInitState
{
    /// <summary>
    /// Completes successfully once initialization finishes without error.
    /// Faults with the captured exception on failure.
    /// </summary>
    Task InitializationComplete { get; }

    /// <summary>Marks initialization as successfully completed.</summary>
    void SignalSuccess();

    /// <summary>Marks initialization as failed with the given exception.</summary>
    void SignalFailure(Exception ex);
}
