/*
 * Imports Oracle AWR reports from a folder through the artifact intake service and then finalizes
 * the staged data into Collected. The source folder holds two report files, an unrelated text file
 * and an empty HTML file. The test expects the two reports to be staged, the other two to be
 * skipped with a reason each, a manifest counting both groups, and FinalizeScanDirectoryAsync to
 * move everything to the Collected path and remove the collect folder.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.ArtifactIntake;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.ArtifactIntake;

namespace TeldeVia.Tests;

public class OracleAwrTests
{
    [Fact]
    public async Task ImportStagesTheReportsSkipsTheRestAndFinalizesToCollected()
    {
        string source = TestDataRoot.NewFolder("awr");
        // An HTML report carrying an AWR title and the workload-repository marker text.
        File.WriteAllText(Path.Combine(source, "awrrpt_1_10_11.html"),
            "<html><head><title>AWR Report for DB: ORCL, Inst: ORCL, Snaps: 10-11</title></head><body>WORKLOAD REPOSITORY report for</body></html>");
        // A plain-text report whose header holds the same marker line.
        File.WriteAllText(Path.Combine(source, "awrrpt_1_11_12.txt"), "\nWORKLOAD REPOSITORY report for\n\nDB Name         DB Id    Instance\n");
        // A .txt name with unrelated content, so it must be skipped despite its extension.
        File.WriteAllText(Path.Combine(source, "notes.txt"), "shopping list");
        // An empty file with a report extension, also expected to be skipped.
        File.WriteAllText(Path.Combine(source, "empty.html"), "");

        var services = new ServiceCollection().AddLogging().AddArtifactIntake().BuildServiceProvider();
        var intake = services.GetRequiredService<IArtifactIntakeService>();
        var manager = new ScanDirectoryManager(services.GetRequiredService<ILogger<ScanDirectoryManager>>());
        var paths = manager.PrepareScanPaths(ApplicationPaths.CollectBasePath, "20260101_000000", "OracleAWR", "Lic", "Site", "Proj");

        var result = await intake.StageArtifactsAsync(new ArtifactIntakeRequest(
            ScanType.OracleAwr, paths.DataCollectionPath, [new ArtifactSource(ArtifactSourceKind.Folder, source)]));

        Assert.Equal(["awrrpt_1_10_11.html", "awrrpt_1_11_12.txt"], result.ImportedArtifacts.Select(a => Path.GetFileName(a.StagedPath)).Order());
        // Skipped entries are identified by their path relative to the source folder.
        Assert.Equal(["empty.html", "notes.txt"], result.SkippedArtifacts.Select(s => s.RelativeSourcePath).Order());
        Assert.All(result.SkippedArtifacts, s => Assert.False(string.IsNullOrWhiteSpace(s.Reason)));
        // Skipped files turn on the warnings flag even though the import succeeded.
        Assert.True(result.HasWarnings);

        using (var manifest = JsonDocument.Parse(File.ReadAllText(result.ManifestPath!)))
        {
            Assert.Equal(2, manifest.RootElement.GetProperty("Imported").GetArrayLength());
            Assert.Equal(2, manifest.RootElement.GetProperty("Skipped").GetArrayLength());
        }

        // Returns the folder the data ended up in, which must be the prepared Collected path.
        string finalPath = await manager.FinalizeScanDirectoryAsync(paths.DataCollectionPath, paths.DataInsightsPath);

        Assert.Equal(paths.DataInsightsPath, finalPath);
        Assert.StartsWith(ApplicationPaths.CollectedPath, finalPath);
        Assert.True(File.Exists(Path.Combine(finalPath, "awrrpt_1_11_12.txt")));
        Assert.False(Directory.Exists(paths.DataCollectionPath));
    }
}
