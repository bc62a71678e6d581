/*
 * Drives the licence manager end to end against an in-process licence server that knows none of
 * the test keys, so every activation, import and start-up check must end refused. Each test starts
 * its own server on port 0 and builds a provider with BuildLicensing, which wires the licensing
 * services with the Keygen settings aimed at that server's address. After each step
 * AssertNoValidLicenceStored reads licenseFileData.json under ApplicationPaths.LogsPath back, so
 * that file must exist whenever it is checked. The last test turns Seq logging on and off and
 * checks that events arrive only while it is on and that the off choice is saved for the next
 * start.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Options;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Keygen;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

public class LicensingTests
{
    // Well-formed keys; the licence-server stand-in holds none of them.
    private const string Key = "A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6";
    /// <summary>
    /// Used only in the server-down test; like Key it passes the shape check, so a refusal there
    /// cannot come from the key's form.
    /// </summary>
    private const string OtherKey = "Z9Y8X7-W6V5U4-T3S2R1-Q0P9O8-N7M6L5-K4";

    [Fact]
    public void KeyFormCheckAcceptsOnlyTheKeygenShape()
    {
        // Surrounding spaces are trimmed and lowercase letters upper-cased before the check, so
        // the sanitized output equals Key.
        Assert.True(LicenseKeyHelper.TrySanitizeAndValidate(" a1b2c3-D4E5F6-g7h8i9-J0K1L2-m3n4o5-P6 ", out var sanitized));
        Assert.Equal("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6", sanitized);

        // IsValid checks the raw string against five groups of six plus a last group of two: a
        // missing last group fails, and so does a three-character tail.
        Assert.False(LicenseKeyHelper.IsValid("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5"));
        Assert.False(LicenseKeyHelper.IsValid("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6X"));
        // Unlike TrySanitizeAndValidate, IsValid does no upper-casing, so an otherwise correct
        // lowercase key fails.
        Assert.False(LicenseKeyHelper.IsValid("a1b2c3-d4e5f6-g7h8i9-j0k1l2-m3n4o5-p6"));
    }

    [Fact]
    public async Task ActivatingAKeyAgainstTheLicenceServerEndsRefused()
    {
        var server = new LicenseServer();
        // Port 0 lets the host choose a free port, which BaseAddress reads back; await using stops
        // the server when the test ends.
        await using WebApplication app = await StandInHost.StartAsync(server, 0);
        // A private strong-reference messenger keeps the list recipient alive and keeps this test
        // apart from WeakReferenceMessenger.Default, which BuildLicensing uses when no messenger
        // is given.
        var messenger = new StrongReferenceMessenger();
        var navigations = new List<string>();
        // Records the Value of each NavigateToPageMessage in arrival order, so the assertion below
        // can match the exact sequence.
        messenger.Register<List<string>, NavigateToPageMessage>(navigations, (list, message) => list.Add(message.Value));
        using ServiceProvider provider = BuildLicensing(StandInHost.BaseAddress(app), messenger);
        var manager = provider.GetRequiredService<ILicenseManager>();

        LicenseFileData activated = await manager.ActivateKeyAsync(Key);

        // A denial without licence data is the code's plain refusal: FAILED, no remote failure.
        Assert.Equal(ValidationCode.FAILED, activated.ValidationCode);
        Assert.Null(activated.RemoteFailureKind);
        Assert.False(LicenseManager.IsValidLicense(activated));
        // Requests holds "METHOD path" strings, so this shows the activation reached the
        // validate-key endpoint rather than failing locally.
        Assert.Contains("POST /v1/licenses/actions/validate-key", server.Requests);
        AssertNoValidLicenceStored();

        // The start-up check finds no valid licence and sends the user to the licensing page.
        LicenseFileData? atStart = await manager.ValidateLicenseAsync();
        Assert.NotEqual(ValidationCode.VALID, atStart?.ValidationCode);
        // The list must hold a single LicensingPage entry after both calls, so together they send
        // exactly one navigation.
        Assert.Equal(["LicensingPage"], navigations);
    }

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeAnyRequest()
    {
        var server = new LicenseServer();
        await using WebApplication app = await StandInHost.StartAsync(server, 0);
        using ServiceProvider provider = BuildLicensing(StandInHost.BaseAddress(app));

        // With only three groups the key fails the shape check, so no ValidationCode is set and
        // the server records no request.
        LicenseFileData activated = await provider.GetRequiredService<ILicenseManager>().ActivateKeyAsync("A1B2C3-D4E5F6-G7H8I9");

        Assert.False(activated.IsValid);
        Assert.Null(activated.ValidationCode);
        Assert.Empty(server.Requests);
        AssertNoValidLicenceStored();
    }

    [Fact]
    public async Task WithTheServerDownNothingPassesAsValid()
    {
        Uri address;
        // The server runs only long enough to yield a real address; once it is disposed, later
        // calls to that address find nothing listening.
        await using (WebApplication app = await StandInHost.StartAsync(new LicenseServer(), 0))
        {
            address = StandInHost.BaseAddress(app);
        }
        string storedPath = Path.Combine(ApplicationPaths.LogsPath, "licenseFileData.json");
        // A hand-written file that claims VALID with an expiry a year ahead; it must not count
        // while the server is unreachable.
        string licenceFile = WriteHandWrittenLicence(Path.Combine(TestDataRoot.NewFolder("licence"), "customer.lic"));

        // A refused connection is no offline case: no stored or imported licence may stand in.
        using (ServiceProvider provider = BuildLicensing(address))
        {
            var manager = provider.GetRequiredService<ILicenseManager>();

            // Even a well-formed key ends FAILED when the connection is refused.
            LicenseFileData activated = await manager.ActivateKeyAsync(OtherKey);
            Assert.Equal(ValidationCode.FAILED, activated.ValidationCode);
            AssertNoValidLicenceStored();

            // ImportFileAsync takes the source file and the stored-licence path that it writes.
            LicenseFileData imported = await manager.ImportFileAsync(licenceFile, storedPath);
            Assert.Equal(ValidationCode.FAILED, imported.ValidationCode);
            AssertNoValidLicenceStored();
        }

        // Puts the VALID-claiming file in place as the stored licence, so the next provider's
        // start-up check reads it without any import.
        File.Copy(licenceFile, storedPath, overwrite: true);
        // A new provider builds new singletons, so nothing from the first provider carries over
        // into the start-up check.
        using (ServiceProvider provider = BuildLicensing(address))
        {
            LicenseFileData? atStart = await provider.GetRequiredService<ILicenseManager>().ValidateLicenseAsync();
            Assert.Equal(ValidationCode.FAILED, atStart?.ValidationCode);
            // The stored file claimed VALID before this check and does not afterwards, so the
            // failed check rewrote it.
            AssertNoValidLicenceStored();
        }
    }

    [Fact]
    public async Task ImportedLicenceFileIsSentToValidationAndRefused()
    {
        var server = new LicenseServer();
        await using WebApplication app = await StandInHost.StartAsync(server, 0);
        using ServiceProvider provider = BuildLicensing(StandInHost.BaseAddress(app));

        // A file that claims to be a valid licence: only the server's verdict counts.
        string licenceFile = WriteHandWrittenLicence(Path.Combine(TestDataRoot.NewFolder("licence"), "customer.lic"));

        // The file is well formed and claims VALID, yet the server's refusal decides the outcome.
        LicenseFileData imported = await provider.GetRequiredService<ILicenseManager>()
            .ImportFileAsync(licenceFile, Path.Combine(ApplicationPaths.LogsPath, "licenseFileData.json"));

        Assert.Equal(ValidationCode.FAILED, imported.ValidationCode);
        Assert.False(LicenseManager.IsValidLicense(imported));
        Assert.Contains("POST /v1/licenses/actions/validate-key", server.Requests);
        AssertNoValidLicenceStored();
    }

    [Fact]
    public async Task SeqSwitchSendsEventsOnlyWhileOnAndKeepsTheChoice()
    {
        // EventsPath is the file that SeqServer writes received events to; the test reads it to
        // see what arrived.
        var seq = new SeqServer { EventsPath = Path.Combine(TestDataRoot.NewFolder("seq"), "events.clef") };
        await using WebApplication app = await StandInHost.StartAsync(seq, 0);
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Seq:Url"] = StandInHost.BaseAddress(app).ToString() }).Build();
        var services = new ServiceCollection();
        // Registers the logging services, including StandardizedLoggingService, with Seq:Url
        // pointing at the local server.
        services.AddTeldeViaLogging(configuration, TeldeViaHostType.WPF);

        using (ServiceProvider provider = services.BuildServiceProvider())
        {
            var logging = provider.GetRequiredService<StandardizedLoggingService>();
            var logger = provider.GetRequiredService<ILogger<LicensingTests>>();

            logging.ConfigureSeqLogging(true);
            logger.LogInformation("Seq switch on");
            // Events reach the server asynchronously, so this polls up to 100 times at 200 ms
            // (about 20 seconds) and stops as soon as the message appears.
            for (int wait = 0; wait < 100 && !(File.Exists(seq.EventsPath) && File.ReadAllText(seq.EventsPath).Contains("Seq switch on")); wait++)
            {
                await Task.Delay(200);
            }
            // If the loop ran out without the message, this assertion fails the test.
            Assert.Contains("Seq switch on", File.ReadAllText(seq.EventsPath));

            // Switching off before the second message means that message must never reach the
            // server.
            logging.ConfigureSeqLogging(false);
            logger.LogInformation("Seq switch off");
        }

        // Disposing the provider flushed the sinks; the choice is what the next start reads.
        Assert.DoesNotContain("Seq switch off", File.ReadAllText(seq.EventsPath));
        // LoadSeqSettingForStartup reads the persisted switch from the logs folder; false shows
        // that ConfigureSeqLogging(false) was saved.
        Assert.False(TeldeVia.Core.Logging.LoggingServiceCollectionExtensions.LoadSeqSettingForStartup(ApplicationPaths.LogsPath));
    }

    /// <summary>A licence file written by hand that claims VALID, with an expiry ahead.</summary>
    private static string WriteHandWrittenLicence(string path)
    {
        // Written with default System.Text.Json options, the same defaults
        // AssertNoValidLicenceStored reads with, and carrying the same Key that is used for
        // activation.
        File.WriteAllText(path, JsonSerializer.Serialize(new LicenseFileData
        {
            License = new License { Key = Key, Expiry = DateTime.UtcNow.AddYears(1), LastValidated = DateTime.UtcNow },
            IsValid = true,
            ValidationCode = ValidationCode.VALID,
        }));
        return path;
    }

    private static void AssertNoValidLicenceStored()
    {
        // A missing file makes ReadAllText throw and fails the test; the ! assumes the file holds
        // an object and not JSON null.
        var stored = JsonSerializer.Deserialize<LicenseFileData>(
            File.ReadAllText(Path.Combine(ApplicationPaths.LogsPath, "licenseFileData.json")))!;
        // Both fields must say not valid: a file with IsValid false but a VALID code would still
        // fail.
        Assert.False(stored.IsValid);
        Assert.NotEqual(ValidationCode.VALID, stored.ValidationCode);
    }

    /// <summary>The licensing registrations of the program (003 ServicesExtensions), Keygen settings pointing at the stand-in.</summary>
    private static ServiceProvider BuildLicensing(Uri licenceServer, IMessenger? messenger = null)
    {
        // Both APIURL and APIURL2 point at the same server, so falling back to the second URL
        // cannot succeed either.
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Keygen:APIURL"] = licenceServer.ToString(),
            ["Keygen:APIURL2"] = licenceServer.ToString(),
            ["Keygen:APIVersion"] = "v1",
            ["Keygen:Account"] = "teldevia-tests",
            ["Keygen:Product"] = "teldevia-tests",
            ["Keygen:UserAgent"] = "TeldeVia-Tests",
            ["Keygen:Logger"] = "TeldeVia",
            // The stand-in's certificate is self-signed.
            ["Networking:LicenseValidationPrimary:AllowInsecure"] = "true",
            ["Networking:LicenseValidationFallback:AllowInsecure"] = "true",
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging();
        // ValidateDataAnnotations makes missing or malformed Keygen settings throw when the
        // options are first resolved.
        services.AddOptions<KeygenOptions>().Bind(configuration.GetSection("Keygen")).ValidateDataAnnotations();
        services.AddWoolNetworking();
        services.AddSingleton<IHttpClientFactoryService, HttpClientFactoryService>();
        services.AddSingleton<ILicenseManager, LicenseManager>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILicenseServiceConfigurationRepository, LicenseServiceConfigurationRepository>();
        services.AddSingleton<ILicenseFileDataRepository, LicenseFileDataRepository>();
        services.AddSingleton<IMachineRepository, MachineRepository>();
        services.AddSingleton<JsonRepository>();
        // Uses the caller's messenger when a test wants to watch navigations; otherwise it uses
        // the process-wide default.
        services.AddSingleton(messenger ?? WeakReferenceMessenger.Default);
        // The caller owns the provider and disposes it, which also disposes its singletons.
        return services.BuildServiceProvider();
    }
}
