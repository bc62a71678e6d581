/*
 * Records a comment's cell reference, optional author and text as immutable values.
 */
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxComment(string Reference, string? Author, string Text);
