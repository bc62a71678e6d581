/*
 * Two PowerMaxLive scan depths; QuickCheck is zero, the default value.
 */
namespace TeldeVia.Core.Models.Storage;

public enum PowerMaxLiveScanType
{
    QuickCheck,
    Standard
}
