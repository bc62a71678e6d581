namespace TeldeVia.Core.Options;

/// <summary>Settings section "Branding": the brand the program is built for.</summary>
public class BrandingOptions
{
    public string Brand { get; set; } = string.Empty;
}
