/*
 * Binds the embedded production settings file the way the program's services bind it and runs the
 * start validation on it. BuildLikeTheProgram registers four option sections with data-annotation
 * checks and ValidateOnStart, plus the licence configuration repository. The first test expects
 * validation to pass and the repository to return the Keygen values from the file. The second test
 * removes Keygen:Account from a copy and expects validation to fail naming that key.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TeldeVia.Core.Options;
using TeldeVia.Core.Repositories.Keygen;

namespace TeldeVia.Tests;

/// <summary>
/// The settings file the program embeds (TeldeVia.WPF/appsettings.Production.json, linked
/// into the test output), bound as AddCoreApplicationServices binds it.
/// </summary>
public class StartupTests
{
    private static readonly string ShippedSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");

    [Fact]
    public void ShippedSettingsPassTheStartValidationAndGiveTheLicenceConfiguration()
    {
        var configuration = new ConfigurationBuilder().AddJsonFile(ShippedSettings).Build();
        using var provider = BuildLikeTheProgram(configuration);

        // ValidateOnStart registers IStartupValidator. Validate runs every registered options
        // validation right now and throws if any of them fails.
        provider.GetRequiredService<IStartupValidator>().Validate();

        var licence = provider.GetRequiredService<ILicenseServiceConfigurationRepository>().GetLicenseServiceConfiguration();
        // Comparing against the configuration keeps the test independent of the actual URL and
        // account.
        Assert.Equal(configuration["Keygen:APIURL"], licence.KeygenAPIURL);
        Assert.Equal(configuration["Keygen:Account"], licence.KeygenAccount);
        Assert.False(string.IsNullOrEmpty(provider.GetRequiredService<IOptions<WoolAPIsOptions>>().Value.SasTokenUrl));
    }

    [Fact]
    public void ACopyWithARequiredKeyRemovedFailsTheStartValidation()
    {
        var settings = JsonNode.Parse(File.ReadAllText(ShippedSettings))!;
        // The edit is made on a parsed copy, so the shipped file is left untouched.
        settings["Keygen"]!.AsObject().Remove("Account");
        var copy = Path.Combine(TestDataRoot.NewFolder("settings"), "appsettings.Production.json");
        File.WriteAllText(copy, settings.ToJsonString());

        using var provider = BuildLikeTheProgram(new ConfigurationBuilder().AddJsonFile(copy).Build());

        // The exception message includes the failing member's name, which is what this assertion
        // relies on.
        var failure = Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IStartupValidator>().Validate());
        Assert.Contains("Account", failure.Message);
    }

    /// <summary>The option sections of AddCoreApplicationServices (003 ServicesExtensions) and the licence configuration reader.</summary>
    private static ServiceProvider BuildLikeTheProgram(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddOptions<WoolAPIsOptions>().Bind(configuration.GetSection("WoolAPIs")).ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<KeygenOptions>().Bind(configuration.GetSection("Keygen")).ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<SeqOptions>().Bind(configuration.GetSection("Seq")).ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<BrandingOptions>().Bind(configuration.GetSection("Branding")).ValidateDataAnnotations().ValidateOnStart();
        services.AddSingleton<ILicenseServiceConfigurationRepository, LicenseServiceConfigurationRepository>();
        return services.BuildServiceProvider();
    }
}
