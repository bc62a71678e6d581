/*
 * Runs the data review pipeline end to end against files in test folders: scanning a collected
 * tree for addresses and host names, saving the substitution map, replacing values in text, JSON
 * and DuckDB files, and moving reviewed scans out of Collected. Each test builds its own service
 * provider through BuildServices, points the substitution map at a file in its folder, and
 * resolves the registered scanners and substituters from it. ByFile turns scan results into the
 * per-file plan that SubstituteBatchAsync and the progress ledger take. The first test keeps one
 * ledger and one directory manager across scan, substitution, reload and move, so the order of its
 * steps matters.
 */
using DuckDB.NET.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;
using TeldeVia.Core.Options;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Services.Orchestration;
using TeldeVia.Core.Services.Scanning;

namespace TeldeVia.Tests;

public class DataReviewTests
{
    /// <summary>The review services as AddCoreApplicationServices registers them, with the map file in a test folder.</summary>
    private static ServiceProvider BuildServices(string mapFile)
    {
        var services = new ServiceCollection().AddLogging();
        // The map path comes in through options, so two providers built on the same path read and
        // write the same file, and the reload check in the first test depends on that.
        services.AddSingleton<IOptions<SubstitutionLogOptions>>(Options.Create(new SubstitutionLogOptions { FilePath = mapFile }));
        services.AddSingleton<ScanDirectoryManager>();
        services.AddSingleton<ISubstitutionLogRepository, JsonSubstitutionLogRepository>();
        services.AddSingleton<ISubstitutionLogService, SubstitutionLogService>();
        services.AddSingleton<RedactionProgressLedger>();
        services.AddTransient<TextFileScanner>();
        services.AddTransient<DuckDbFileScanner>();
        services.AddTransient<TextFileSubstituter>();
        services.AddTransient<DuckDbFileSubstituter>();
        services.AddTransient<ISensitiveInfoSubstituter, CompositeSensitiveInfoSubstituter>();
        services.AddTransient<IFolderScanOrchestrator, FolderScanOrchestrator>();
        // The orchestrator receives a factory from file path to scanner rather than a single
        // scanner; ReviewArtifactClassifier builds it from the text and DuckDB scanners resolved
        // here.
        services.AddTransient<Func<string, ISensitiveInfoScanner>>(provider =>
            ReviewArtifactClassifier.CreateScannerFactory(
                provider.GetRequiredService<TextFileScanner>(),
                provider.GetRequiredService<DuckDbFileScanner>()));
        return services.BuildServiceProvider();
    }

    private static Dictionary<string, List<SensitiveInfoResult>> ByFile(IEnumerable<SensitiveInfoResult> rules) =>
        rules.Where(s => !string.IsNullOrEmpty(s.ReplacementValue) && s.Details.Count > 0)
            .SelectMany(s => s.Details.Where(d => !string.IsNullOrEmpty(d.FileName)).Select(d => new { File = d.FileName, Sub = s }))
            .GroupBy(x => x.File)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Sub).Distinct().ToList());

    [Fact]
    public async Task ScanSubstituteAndApproveMoveTheReviewedScan()
    {
        string root = TestDataRoot.NewFolder("review");
        string collected = Path.Combine(root, "Collected");
        // The scan sits under a vendor folder inside Collected because the move later recreates
        // Reviewed/VMware/<scan name> from that layout.
        string scan = Path.Combine(collected, "VMware", "20260101_000000_VMware_Lic");
        Directory.CreateDirectory(scan);
        string text = Path.Combine(scan, "hosts.txt");
        string json = Path.Combine(scan, "inventory.json");
        string database = Path.Combine(scan, "inventory.duckdb");
        File.WriteAllText(text, "esx01 at 10.20.30.40 serves vcenter.corp-example.com\nesx02 at 10.44.0.21\n");
        File.WriteAllText(json, "{\"mgmt\": \"10.20.30.40\", \"backup\": \"172.16.5.9\"}\n");
        using (var connection = new DuckDBConnection($"DataSource={database}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE hosts(name VARCHAR, address VARCHAR); INSERT INTO hosts VALUES ('esx01', '10.20.30.40');";
            command.ExecuteNonQuery();
        }

        string mapFile = Path.Combine(root, "Private", "substitutionLog.json");
        using var services = BuildServices(mapFile);
        var directories = services.GetRequiredService<ScanDirectoryManager>();
        directories.CaptureReviewSnapshot(collected);

        var orchestrator = services.GetRequiredService<IFolderScanOrchestrator>();
        // The IP search alone finds an address with a 0 octet.
        var ipOnly = await orchestrator.ScanFolderAsync(collected, new ScanOptions(true, false, string.Empty, string.Empty));
        Assert.Contains(ipOnly, r => r.SensitiveInfo == "10.44.0.21");
        // The second scan turns on the second flag as well, and the host name check below relies
        // on it.
        var found = await orchestrator.ScanFolderAsync(collected, new ScanOptions(true, true, string.Empty, string.Empty));

        // Assert.Single shows that one address found in three files comes back as one result with
        // a detail for each file, not as three results.
        var ip = Assert.Single(found, r => r.SensitiveInfo == "10.20.30.40");
        Assert.Equal(new[] { "hosts.txt", "inventory.duckdb", "inventory.json" },
            ip.Details.Select(d => Path.GetFileName(d.FileName)).Distinct().Order());
        Assert.Contains(found, r => r.SensitiveInfo == "172.16.5.9");
        Assert.Contains(found, r => r.SensitiveInfo.Contains("corp-example.com"));

        // Each result gets its own replacement (REDACTED0, REDACTED1 and so on), so the DuckDB
        // check below can tell the address's replacement apart from the others.
        foreach (var (result, index) in found.Select((r, i) => (r, i)))
        {
            result.ReplacementValue = $"REDACTED{index}";
        }

        var log = services.GetRequiredService<ISubstitutionLogService>();
        // The map is saved before any file changes, and the reload further down compares against
        // it.
        await log.SaveAsync(found.ToRecords());
        var ledger = services.GetRequiredService<RedactionProgressLedger>();
        // On this first pass the ledger has recorded nothing yet, so the plan holds every file;
        // RecordApplied then stores it, leaving out files that failed, and that is why the second
        // pass further down finds nothing left to apply.
        var plan = ledger.RemoveApplied(ByFile(found));
        var outcome = await services.GetRequiredService<ISensitiveInfoSubstituter>().SubstituteBatchAsync(plan.ToApply, SubstitutionOptions.Default);
        ledger.RecordApplied(plan, outcome.ErrorFilePaths);

        Assert.Equal(0, outcome.ErrorFiles);
        Assert.DoesNotContain("10.20.30.40", File.ReadAllText(text));
        Assert.DoesNotContain("10.44.0.21", File.ReadAllText(text));
        Assert.DoesNotContain("172.16.5.9", File.ReadAllText(json));
        // The database is opened read-only so the check cannot change the file it is checking.
        using (var connection = new DuckDBConnection($"DataSource={database};ACCESS_MODE=READ_ONLY"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT address FROM hosts";
            // The table has a single row, so ExecuteScalar returns that row's address, and it has
            // to equal the replacement given to 10.20.30.40.
            Assert.Equal(ip.ReplacementValue, command.ExecuteScalar());
        }

        // The saved map survives a reload through a fresh repository.
        using (var reloaded = BuildServices(mapFile))
        {
            // A new provider means a new repository with nothing cached, so this count comes only
            // from the file that SaveAsync wrote.
            var records = await reloaded.GetRequiredService<ISubstitutionLogService>().LoadAsync();
            Assert.Equal(found.Count, records.Count);
            Assert.Contains(records, r => r.SensitiveInfo == "10.20.30.40" && r.ReplacementValue == ip.ReplacementValue);
        }

        // A second run applies nothing twice.
        Assert.Empty(ledger.RemoveApplied(ByFile(found)).ToApply);

        string reviewed = Path.Combine(root, "Reviewed");
        var move = await directories.MoveReviewedScansAsync(collected, reviewed, null);
        // Nothing is left behind, and the scan moves as a whole into Reviewed under the same
        // vendor folder, so its old folder no longer exists.
        Assert.Empty(move.LeftInCollected);
        Assert.True(File.Exists(Path.Combine(reviewed, "VMware", Path.GetFileName(scan), "hosts.txt")));
        Assert.False(Directory.Exists(scan));
    }

    [Fact]
    public async Task AFileThatFailedRedactionStaysInCollectedWhetherInANewScanOrLoose()
    {
        string root = TestDataRoot.NewFolder("unredacted");
        string collected = Path.Combine(root, "Collected");
        string scan = Path.Combine(collected, "VMware", "20260101_000000_VMware_Lic");
        Directory.CreateDirectory(scan);
        string inScan = Path.Combine(scan, "hosts.txt");
        string loose = Path.Combine(collected, "notes.txt");
        File.WriteAllText(inScan, "esx01 at 10.20.30.40\n");
        File.WriteAllText(loose, "vcenter at 10.20.30.41\n");

        using var services = BuildServices(Path.Combine(root, "Private", "substitutionLog.json"));
        string reviewed = Path.Combine(root, "Reviewed");
        // The last argument names files whose redaction failed: one inside a scan folder and one
        // loose at the top of Collected. Neither may leave, so the scan holding the first one
        // stays where it is.
        var move = await services.GetRequiredService<ScanDirectoryManager>()
            .MoveReviewedScansAsync(collected, reviewed, null, default, [inScan, loose]);

        Assert.Equal(2, move.LeftInCollected.Count);
        Assert.True(File.Exists(inScan));
        Assert.True(File.Exists(loose));
        Assert.False(Directory.Exists(Path.Combine(reviewed, "VMware", Path.GetFileName(scan))));
        Assert.False(File.Exists(Path.Combine(reviewed, "notes.txt")));
    }

    [Fact]
    public async Task ASubstitutedFileKeepsItsEncodingAndLineEndings()
    {
        string folder = TestDataRoot.NewFolder("legacy");
        string file = Path.Combine(folder, "notes.txt");
        var latin1 = System.Text.Encoding.Latin1;
        // Latin-1 writes é as the single byte 0xE9, where UTF-8 would use two bytes, and each line
        // ends in CRLF.
        File.WriteAllBytes(file, latin1.GetBytes("Caf\u00e9 r\u00e9seau\r\nhost 10.20.30.40\r\n"));
        using var services = BuildServices(Path.Combine(folder, "map.json"));

        var found = await services.GetRequiredService<IFolderScanOrchestrator>().ScanFolderAsync(folder, new ScanOptions(true, false, string.Empty, string.Empty));
        var ip = Assert.Single(found, r => r.SensitiveInfo == "10.20.30.40");
        ip.ReplacementValue = "REDACTED";
        // The plan goes straight to the substituter, with no ledger, so this test checks only how
        // the file is rewritten.
        var outcome = await services.GetRequiredService<ISensitiveInfoSubstituter>().SubstituteBatchAsync(ByFile([ip]), SubstitutionOptions.Default);

        Assert.Equal(1, outcome.ModifiedFiles);
        // The whole file is compared byte for byte, so re-encoding to UTF-8 or turning CRLF into
        // LF would make this fail even though the address is replaced.
        Assert.Equal(latin1.GetBytes("Caf\u00e9 r\u00e9seau\r\nhost REDACTED\r\n"), File.ReadAllBytes(file));
    }

    [Fact]
    public async Task AValueInNoFileIsNotFoundRatherThanAnError()
    {
        string folder = TestDataRoot.NewFolder("absent");
        string file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "nothing sensitive here\n");
        using var services = BuildServices(Path.Combine(folder, "map.json"));

        // The rule has no details, so ByFile would drop it; the dictionary is therefore built by
        // hand to force a search for a value that is not in the file.
        var rule = new SensitiveInfoResult { SensitiveInfo = "10.9.9.9", ReplacementValue = "X" };
        var outcome = await services.GetRequiredService<ISensitiveInfoSubstituter>().SubstituteBatchAsync(
            new Dictionary<string, List<SensitiveInfoResult>> { [file] = [rule] }, SubstitutionOptions.Default);

        // A value missing from its file counts neither as an error nor as a change, and the file
        // is left exactly as it was.
        Assert.Equal(0, outcome.ErrorFiles);
        Assert.Equal(0, outcome.ModifiedFiles);
        Assert.Equal("nothing sensitive here\n", File.ReadAllText(file));
    }
}
