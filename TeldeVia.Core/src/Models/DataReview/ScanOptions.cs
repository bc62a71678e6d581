/*
 * Scan switches: IP and domain searches, plus a custom literal and a regex.
 */
namespace TeldeVia.Core.Models.DataReview;

public sealed record ScanOptions(bool SearchIp, bool SearchDomain, string CustomLiteral, string CustomRegex);
