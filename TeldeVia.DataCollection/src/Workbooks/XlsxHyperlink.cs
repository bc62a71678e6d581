/*
 * Holds a hyperlink's reference; target, location, display text and tooltip may each be null.
 */
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxHyperlink(string Reference, string? Target, string? Location, string? Display, string? Tooltip);
