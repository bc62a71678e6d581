using CommunityToolkit.Mvvm.ComponentModel;
using TeldeVia.Core.Models.ArtifactIntake;

namespace TeldeVia.Core.Models;

public enum ScanStage
{
    /// <summary>
    /// Stages are listed in run order; Completed and Failed are the terminal ones.
    /// The members after Failed were appended later and are not in run order.
    /// </summary>
    Starting,
    Authenticating,
    Authenticated,
    CollectingMetadata,
    CollectingPerformance,
    Finalizing,
    Completed,
    Failed,
    // The stages the collectors report on their way.
    WaitingInQueue,
    CheckingAccess,
    Connecting,
    DetectingModule,
    Test,
    Scan,
    Collect,
    Collecting,
    CollectingData,
    Parsing,
    Writing,
    Packaging,
    RemoteReadyToDownload,
    Importing,
    Processing,
    PreparingData
}
