/*
 * Describes a validation rule as a value-equal record: its reference and type, an optional
 * operator, up to two formulas, and a read-only list of items.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxDataValidation(
    string Reference,
    string Type,
    string? Operator,
    string? Formula1,
    string? Formula2,
    IReadOnlyList<string> ListItems);
