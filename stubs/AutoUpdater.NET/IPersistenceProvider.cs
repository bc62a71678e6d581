// Stand-in for the AutoUpdater.NET package (AutoUpdaterDotNET), written from the calls of
// TeldeVia's WPF program, because the package is not served here.
namespace AutoUpdaterDotNET;

/// <summary>Keeps the user's answers to an update offer between runs.</summary>
public interface IPersistenceProvider
{
    /// <summary>The version the user chose to skip, or null.</summary>
    Version? GetSkippedVersion();

    /// <summary>The time before which no update is offered again, or null.</summary>
    DateTime? GetRemindLater();

    void SetSkippedVersion(Version? version);

    void SetRemindLater(DateTime? remindLaterAt);
}
