/*
 * Mutable holder with nullable fields that match SiteConfiguration's, using lower-case property
 * names.
 */
namespace TeldeVia.Core.Models;

public class SiteInfo
{
    public List<string>? siteNames { get; set; }
    public List<string>? projectNames { get; set; }
    public string? lastSite { get; set; }
    public string? lastProject { get; set; }
}
