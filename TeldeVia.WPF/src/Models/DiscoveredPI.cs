/*
 * Holds a list of PrivateInfo entries that starts empty, not null.
 */
namespace TeldeVia.WPF.Models;

public class DiscoveredPI
{
    public List<PrivateInfo> PrivateInfos { get; set; }

    public DiscoveredPI()
    {
        PrivateInfos = new List<PrivateInfo>();
    }
}
