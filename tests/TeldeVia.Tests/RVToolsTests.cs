/*
 * Builds a small .xlsx by hand and runs the DI-registered IRVToolsCollector on it. The first test
 * checks the JSON conversion, the licence-key masking, the cell ledger, scanResult.json, the
 * progress stages and the move out of the collection folder. The second test feeds either a
 * non-zip file or a zip with broken sheet XML and expects a short failure message with no path and
 * no stack trace, and no insights folder. Prepare wires the collector and scan paths;
 * WriteWorkbook writes the package parts.
 */
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces.Compute;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Compute;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Compute;

namespace TeldeVia.Tests;

public class RVToolsTests
{
    /// <summary>
    /// In the masked form the first and last groups stay, and each middle group becomes asterisks
    /// of the same length.
    /// </summary>
    private const string RawKey = "ABCDE-12345-FGHIJ-67890-VWXYZ";
    private const string MaskedKey = "ABCDE-*****-*****-*****-VWXYZ";

    [Fact]
    public async Task ImportWritesMaskedJsonLedgerAndResultIntoCollected()
    {
        string input = Path.Combine(TestDataRoot.NewFolder("rvtools"), "x.xlsx");
        // The key appears once as a whole cell and once inside a longer text, so both masking
        // cases are covered.
        WriteWorkbook(input, new()
        {
            ["vInfo"] = [["VM", "Powerstate"], ["web01", "poweredOn"], ["db01", "poweredOff"]],
            ["vHost"] = [["Host", "Assigned License(s)"], ["esx01", "vSphere 8 Enterprise Plus " + RawKey]],
            ["vLicense"] = [["Name", "Key"], ["vSphere 8 Enterprise Plus", RawKey]],
        });
        var (collector, paths) = Prepare();
        var stages = new List<ScanStage>();

        // MoveOnSuccess is set, so the collection folder should be gone once the scan succeeds.
        ScanResult result = await collector.CollectAsync(
            new RVToolsOptions(input, paths.DataCollectionPath, paths.DataInsightsPath, "Site", "Proj", "LIC", MoveOnSuccess: true),
            new Recorder<ScanProgress>(p => stages.Add(p.Stage)), new Recorder<double>(_ => { }), CancellationToken.None);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        // The header row is not counted: vInfo has two data rows and vHost has one.
        Assert.Equal("Virtual Machines: 2, ESX Hosts: 1, Source File: x.xlsx", result.ScanDetails);
        Assert.Equal([ScanStage.Starting, ScanStage.Processing, ScanStage.Finalizing], stages);
        Assert.False(Directory.Exists(paths.DataCollectionPath));
        string[] files = Directory.GetFiles(paths.DataInsightsPath);
        string json = Assert.Single(files, f => f.EndsWith(".json") && Path.GetFileName(f).StartsWith("RVTools_"));
        // Exactly one ledger file must be written next to the JSON.
        string ledger = Assert.Single(files, f => f.EndsWith(".cells.txt"));
        Assert.Contains(files, f => Path.GetFileName(f) == "scanResult.json");

        using (var doc = JsonDocument.Parse(File.ReadAllText(json)))
        {
            // Header cells become property names, so index 1 is the second data row, db01.
            Assert.Equal("db01", doc.RootElement.GetProperty("vInfo")[1].GetProperty("VM").GetString());
            Assert.Equal(MaskedKey, doc.RootElement.GetProperty("vLicense")[0].GetProperty("Key").GetString());
            // A key embedded in free text is masked in place, and the text around it is kept.
            Assert.Equal("vSphere 8 Enterprise Plus " + MaskedKey, doc.RootElement.GetProperty("vHost")[0].GetProperty("Assigned License(s)").GetString());
        }
        Assert.StartsWith("# wool-rvtools-cell-ledger 1\n", File.ReadAllText(ledger));
        // The raw key must not survive in any output file, ledger and scanResult included.
        Assert.All(files, f => Assert.DoesNotContain(RawKey, File.ReadAllText(f)));
    }

    [Theory]
    [InlineData("not a zip")]
    [InlineData("broken sheet xml")]
    public async Task DamagedWorkbookFailsWithTheOwnMessageAndNoPath(string damage)
    {
        string folder = TestDataRoot.NewFolder("rvtools-bad");
        string input = Path.Combine(folder, "broken.xlsx");
        if (damage == "not a zip")
        {
            File.WriteAllText(input, "this is not a workbook");
        }
        else
        {
            // The zip and workbook parts are valid, but every sheet's XML stops after an open row.
            WriteWorkbook(input, new() { ["vInfo"] = [["VM"], ["web01"]] }, sheetXml: "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row>");
        }
        var (collector, paths) = Prepare();

        ScanResult result = await collector.CollectAsync(
            new RVToolsOptions(input, paths.DataCollectionPath, paths.DataInsightsPath, "Site", "Proj", "LIC"), simpleProgress: null);

        Assert.False(result.IsSuccessful);
        Assert.Equal("broken.xlsx", result.ScanName);
        Assert.StartsWith("RVTools conversion failed: ", result.ScanMessage);
        // The message must not reveal the input folder or a stack trace, which would contain " at
        // ".
        Assert.DoesNotContain(folder, result.ScanMessage);
        Assert.DoesNotContain(" at ", result.ScanMessage);
        // A failed conversion leaves no insights folder behind.
        Assert.False(Directory.Exists(paths.DataInsightsPath));
    }

    private static (IRVToolsCollector, ScanPathInfo) Prepare()
    {
        // AddRVToolsCollector supplies the collector. ScanDirectoryManager is built by hand with a
        // logger from the same provider.
        var services = new ServiceCollection().AddLogging().AddRVToolsCollector().BuildServiceProvider();
        var manager = new ScanDirectoryManager(services.GetRequiredService<ILogger<ScanDirectoryManager>>());
        // Twelve random hex characters stand in the timestamp slot, so each test gets its own
        // folders.
        var paths = manager.PrepareScanPaths(ApplicationPaths.CollectBasePath, Guid.NewGuid().ToString("N")[..12], "RVTools", "Lic", "Site", "Proj");
        return (services.GetRequiredService<IRVToolsCollector>(), paths);
    }

    /// <summary>A minimal .xlsx: one inline-string worksheet per entry; sheetXml replaces every sheet's markup.</summary>
    private static void WriteWorkbook(string path, Dictionary<string, string[][]> sheets, string? sheetXml = null)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
        // The xml Default covers the worksheet parts, so only workbook.xml needs an Override.
        Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/></Types>");
        Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + $"<Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // Sheet i becomes sheetId i+1, relationship rId(i+1) and sheet(i+1).xml, so all three
        // parts refer to the same sheet.
        var names = sheets.Keys.ToList();
        Add("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>"
            + string.Concat(names.Select((n, i) => $"<sheet name=\"{n}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(names.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))
            + "</Relationships>");
        for (int i = 0; i < names.Count; i++)
        {
            // Rows and cells are written as inline strings, so no sharedStrings part is needed.
            // Column letters come from 'A' + c, so this only works up to column Z, and the text is
            // XML-escaped.
            string rows = string.Concat(sheets[names[i]].Select((cells, r) => $"<row r=\"{r + 1}\">"
                + string.Concat(cells.Select((text, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(text)}</t></is></c>"))
                + "</row>"));
            // When sheetXml is given it replaces the generated markup of every sheet.
            Add($"xl/worksheets/sheet{i + 1}.xml", sheetXml ?? $"<worksheet xmlns=\"{main}\"><sheetData>{rows}</sheetData></worksheet>");
        }
    }

    /// <summary>
    /// Calls the callback right away on the reporting thread. Progress&lt;T&gt; would post it to a
    /// synchronization context or the thread pool, so reports could arrive after CollectAsync
    /// returns.
    /// </summary>
    private sealed class Recorder<T>(Action<T> onReport) : IProgress<T>
    {
        public void Report(T value) => onReport(value);
    }
}
