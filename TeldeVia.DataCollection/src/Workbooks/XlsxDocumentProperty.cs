/*
 * Pairs a property's name and value with the Set it belongs to.
 */
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxDocumentProperty(string Set, string Name, string Value);
