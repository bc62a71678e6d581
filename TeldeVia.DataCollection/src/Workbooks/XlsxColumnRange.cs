/*
 * Immutable pair of First and Last column numbers, compared by value.
 */
namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxColumnRange(int First, int Last);
