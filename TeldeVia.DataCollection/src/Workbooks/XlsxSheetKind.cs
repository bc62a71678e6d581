/*
 * Classifies a workbook sheet by its type, with Other as the catch-all.
 */
namespace TeldeVia.DataCollection.Workbooks;

internal enum XlsxSheetKind
{
    Worksheet,
    Chartsheet,
    Dialogsheet,
    Macrosheet,
    Other
}
