/*
 * Value record tying an anomaly code to a sheet, with an optional first reference and an
 * occurrence count.
 */
namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxAnomaly(string Code, string Sheet, string? FirstReference, int Count);
