/*
 * Value record describing one relationship: its id, type, target and whether that target is
 * external.
 */
namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxRelationship(string Id, string Type, string Target, bool IsExternal);
