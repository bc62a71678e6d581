/*
 * Tallies one part Type with a count and a byte size held as long.
 */
using System;
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxPartCount(string Type, int Count, long Bytes);
