/*
 * Reads a spreadsheet package as a forward-only stream of XML parts, keeping every count, length
 * and item number within the limits carried by the package. Opening reads, in order, the package
 * relationships, the workbook part, the shared strings, the styles, the document properties and a
 * count of parts by kind; a failure at any step disposes the package. ReadRows then walks one
 * worksheet through a SheetCursor, yielding rows and filling an XlsxSheetDetails with sheet
 * metadata, and reads the sheet's tables, comments and hyperlink targets only after the last row.
 * Damage that can be worked around is recorded in one shared anomaly table keyed by code and
 * sheet, while damage that cannot be read past raises an XlsxReadException.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>Reads an Office Open XML workbook (.xlsx/.xlsm) one cell at a time.</summary>
/// <remarks>
/// Reading is forward only and bounded: the package is opened first (<see cref="XlsxPackage"/>),
/// then the workbook part that the package relationships name (falling back to the conventional
/// path), then the sheet being asked for. Anything recovered rather than matched to the
/// documented form is reported through <see cref="Anomalies"/>.
/// </remarks>
internal sealed class XlsxWorkbook : IDisposable
{
	private const string DefaultWorkbookPart = "xl/workbook.xml";

	/// <summary>
	/// Content types are lowercased and matched by substring in this order, so longer fragments
	/// must come before shorter ones they contain: "threadedcomments+xml" before "comments+xml",
	/// and "pivottable+xml" and "querytable+xml" before "table+xml".
	/// </summary>
	private static readonly (string Type, string Kind)[] PartTypes =
	{
		("spreadsheetml.sheet.main", "workbook"),
		("sheet.macroenabled.main", "workbook"),
		("spreadsheetml.template.main", "workbook"),
		("template.macroenabled.main", "workbook"),
		("worksheet+xml", "worksheet"),
		("chartsheet+xml", "chartsheet"),
		("dialogsheet+xml", "dialogsheet"),
		("macrosheet+xml", "macrosheet"),
		("sharedstrings+xml", "shared-strings"),
		("styles+xml", "styles"),
		("theme+xml", "theme"),
		("drawingml.chart+xml", "chart"),
		("chartstyle+xml", "chart-style"),
		("chartcolorstyle+xml", "chart-style"),
		("drawing+xml", "drawing"),
		("vmldrawing", "vml-drawing"),
		("threadedcomments+xml", "threaded-comments"),
		("comments+xml", "comments"),
		("person+xml", "persons"),
		("pivottable+xml", "pivot-table"),
		("querytable+xml", "query-table"),
		("table+xml", "table"),
		("pivotcachedefinition+xml", "pivot-cache-definition"),
		("pivotcacherecords+xml", "pivot-cache-records"),
		("externallink+xml", "external-link"),
		("connections+xml", "connections"),
		("slicercache+xml", "slicer"),
		("slicer+xml", "slicer"),
		("timelinecache+xml", "timeline"),
		("timeline+xml", "timeline"),
		("vbaproject", "vba-project"),
		("vbadata", "vba-project"),
		("calcchain+xml", "calc-chain"),
		("core-properties+xml", "core-properties"),
		("extended-properties+xml", "app-properties"),
		("custom-properties+xml", "custom-properties"),
		("relationships+xml", "relationships"),
		("printersettings", "printer-settings"),
		("oleobject", "ole-object"),
		("activex", "activex"),
		("ctrlprops", "form-control"),
		("customxmlproperties", "custom-xml"),
		("image/", "image"),
		("volatiledependencies", "volatile-dependencies"),
		("sheetmetadata", "metadata"),
		("digital-signature", "digital-signature"),
		("customization", "customization"),
	};

	private readonly XlsxPackage _package;
	private readonly XlsxReadLimits _limits;
	private readonly Atoms _atoms;
	private readonly string[] _sharedStrings;
	private readonly XlsxCellStyle[] _styles;
	/// <summary>
	/// One buffer serves every text read of this instance, so two reads on the same workbook must
	/// not overlap.
	/// </summary>
	private readonly char[] _chunk = new char[8192];
	private readonly CancellationToken _openCancellation;
	private readonly bool _hasStylesPart;
	/// <summary>
	/// Holds one entry per (code, sheet): the reference of the first occurrence and how many times
	/// it has been reported.
	/// </summary>
	private readonly Dictionary<(string Code, string? Sheet), (string? Reference, int Count)> _anomalies = new();
	/// <summary>
	/// Counts cells across every sheet and every ReadRows call, so MaxCells limits the workbook as
	/// a whole, and reading a sheet again adds its cells again.
	/// </summary>
	private long _cellsRead;
	private bool _disposed;

	private XlsxWorkbook(XlsxPackage package, CancellationToken cancellationToken)
	{
		_package = package;
		_openCancellation = cancellationToken;
		_limits = package.Limits;
		_atoms = new Atoms(package.NameTable);

		// The package relationships are read once and reused below for the document properties; an
		// empty part name stands for the package root.
		var packageRelationships = package.ReadRelationships(string.Empty);
		WorkbookPart = ResolveWorkbookPart(packageRelationships);

		// Sheets, shared strings and styles are found through the workbook part's own
		// relationships, so the workbook part must be resolved first.
		var relationships = package.ReadRelationships(WorkbookPart);
		(Sheets, DefinedNames, Date1904) = ReadWorkbook(relationships);
		// The shared strings and styles parts are optional: when absent, the workbook has none.
		var sharedStrings = FindRelatedPart(relationships, "/sharedStrings", "sharedStrings.xml");
		_sharedStrings = sharedStrings is null ? Array.Empty<string>() : ReadSharedStrings(sharedStrings);
		var stylesPart = FindRelatedPart(relationships, "/styles", "styles.xml");
		_styles = ReadStyles(stylesPart);
		// Kept apart from _styles because _styles always holds at least one entry; BuildCell
		// reports out-of-range style indexes only when a real styles part exists.
		_hasStylesPart = stylesPart is not null;
		Properties = ReadDocumentProperties(packageRelationships);
		PartInventory = BuildPartInventory();
	}

	public string WorkbookPart { get; }
	public IReadOnlyList<XlsxSheetInfo> Sheets { get; }
	public bool Date1904 { get; }
	public IReadOnlyList<XlsxDefinedName> DefinedNames { get; }
	public IReadOnlyList<XlsxDocumentProperty> Properties { get; }
	public IReadOnlyList<XlsxPartCount> PartInventory { get; }
	/// <summary>Number-format assignments, indexed by style index; a single default entry when the package had no styles part.</summary>
	public IReadOnlyList<XlsxCellStyle> Styles => _styles;
	public int SharedStringCount => _sharedStrings.Length;

	/// <summary>Everything recovered rather than matched to the documented form, one entry per code and sheet with the first reference and a count.</summary>
	public IReadOnlyList<XlsxAnomaly> Anomalies
	{
		get
		{
			var list = new List<XlsxAnomaly>();
			// A fresh snapshot is built on each access, so later reads do not change a list
			// already handed out.
			list.AddRange(_anomalies.Select(item => new XlsxAnomaly(item.Key.Code, item.Key.Sheet, item.Value.Reference, item.Value.Count)));
			return new ReadOnlyCollection<XlsxAnomaly>(list);
		}
	}

	/// <summary>
	/// Opens <paramref name="package"/> and reads workbook-level metadata. The stream is disposed
	/// with the workbook. <paramref name="cancellationToken"/> is honoured while the shared strings,
	/// styles, document properties and part inventory are read, so a cancelled or timed-out open
	/// releases the compressed stream promptly instead of holding it until the owning read finishes.
	/// </summary>
	public static XlsxWorkbook Open(Stream package, XlsxReadLimits? limits = null, CancellationToken cancellationToken = default)
	{
		// Checked before the package is opened so that an already-cancelled open does no I/O.
		cancellationToken.ThrowIfCancellationRequested();
		var image = XlsxPackage.Open(package, limits ?? XlsxReadLimits.Default);
		// From here the package belongs to the new workbook on success; on any failure it is
		// disposed before the exception leaves.
		try
		{
			return new XlsxWorkbook(image, cancellationToken);
		}
		catch (XmlException exception)
		{
			image.Dispose();
			// Any XmlException raised while metadata is read becomes the single "xml:malformed"
			// read error.
			throw Malformed(exception);
		}
		catch
		{
			image.Dispose();
			throw;
		}
	}

	/// <summary>
	/// The style for <paramref name="styleIndex"/>, or the first style when the index is out of range.
	/// </summary>
	public XlsxCellStyle GetStyle(int styleIndex) =>
		styleIndex < 0 || styleIndex >= _styles.Length ? _styles[0] : _styles[styleIndex];

	/// <summary>
	/// Enumerates the rows of <paramref name="sheet"/>, filling <paramref name="details"/> with the
	/// geometry, merges, hyperlink targets and validations as it goes. The tables and comments
	/// related to the sheet are read once the last row has been returned.
	/// </summary>
	public IEnumerable<XlsxRow> ReadRows(XlsxSheetInfo sheet, XlsxSheetDetails? details = null,
		CancellationToken cancellationToken = default)
	{
		// This is an iterator, so these checks and everything below run only when enumeration
		// starts, not when ReadRows is called.
		ArgumentNullException.ThrowIfNull(sheet);
		ObjectDisposedException.ThrowIf(_disposed, this);
		details ??= new XlsxSheetDetails();
		// Chartsheets and other non-worksheets have no rows; their details are marked complete at
		// once.
		if (!sheet.IsWorksheet)
		{
			details.IsComplete = true;
			yield break;
		}

		var relationships = _package.ReadRelationships(sheet.PartName);
		using var cursor = new SheetCursor(this, sheet, details);
		// The cursor records merges, hyperlinks and validations found after sheetData only as it
		// reads on past the last row, so details are filled only when the final MoveNext returns
		// false.
		while (cursor.MoveNext(cancellationToken))
			yield return cursor.Current;
		try
		{
			// Runs only once every row has been consumed; if the caller stops enumerating early,
			// tables, comments and hyperlink targets are not read and IsComplete is not set here.
			ReadSheetRelatedParts(sheet, details, relationships, cancellationToken);
		}
		catch (XmlException exception)
		{
			throw Malformed(exception);
		}

		details.IsComplete = true;
	}

	/// <summary>Raised when the package is well-formed in the zip sense but its workbook markup is not XML.</summary>
	private static XlsxReadException Malformed(XmlException exception) =>
		new("xml:malformed", "A workbook part is not well-formed XML; the file may be damaged.", exception);

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		_package.Dispose();
	}

	internal void ReportAnomaly(string code, string? sheet, string? reference)
	{
		// Later reports keep the first reference and only raise the count; for example bad numbers
		// at B2, C5 and D9 on one sheet give a single entry with reference "B2" and count 3.
		_anomalies[(code, sheet)] =
			_anomalies.TryGetValue((code, sheet), out var existing) ? (existing.Reference, existing.Count + 1) : (reference, 1);
	}

	/// <summary>
	/// The workbook part named by the package relationships (type
	/// ".../office/2006/relationships/officeDocument"), or the conventional path when none is.
	/// </summary>
	private string ResolveWorkbookPart(IReadOnlyList<XlsxRelationship> packageRelationships)
	{
		var part = DefaultWorkbookPart;
		// The first internal relationship whose type ends in "/officeDocument" wins; external
		// targets are ignored because the workbook must be inside the package.
		foreach (var relationship in packageRelationships)
		{
			if (!relationship.IsExternal && relationship.Type.EndsWith("/officeDocument", StringComparison.Ordinal))
			{
				part = relationship.Target;
				break;
			}
		}
		// The conventional path is used unchecked only when no relationship names a part; a named
		// or default part that is absent is fatal.
		if (!_package.Contains(part))
			throw new XlsxReadException("package:missing-workbook", "The .xlsx package has no workbook part; the file may be damaged.");
		return part;
	}

	private (IReadOnlyList<XlsxSheetInfo> Sheets, IReadOnlyList<XlsxDefinedName> DefinedNames, bool Date1904) ReadWorkbook(IReadOnlyList<XlsxRelationship> relationships)
	{
		var sheets = new List<XlsxSheetInfo>();
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var definedNames = new List<XlsxDefinedName>();
		// External relationships are left out because a sheet must point at a part inside the
		// package.
		var byId = IndexRelationships(relationships, null, includeExternal: false);
		var date1904 = false;
		string part = WorkbookPart;
		using var reader = _package.OpenXml(part);

		// When read is false the reader already stands on the node after a consumed element, so
		// the loop must not advance again or it would skip that node.
		var read = true;
		while (!read || _package.Read(reader, part))
		{
			read = true;
			CheckRootNamespace(reader, null);
			if (reader.NodeType != XmlNodeType.Element || !IsMain(reader))
				continue;
			switch (reader.LocalName)
			{
				case "workbookPr":
					// A missing attribute leaves the default 1900 date system; "1" or "true" in
					// any case selects the 1904 system.
					var dateBase = reader.GetAttribute("date1904");
					if (dateBase is not null)
						date1904 = IsTrue(dateBase);
					break;
				case "sheet":
					// The limit is checked before the sheet is added, so a workbook with exactly
					// MaxSheets sheets still opens.
					if (sheets.Count >= _limits.MaxSheets)
						throw XlsxReadException.Limit("sheets", "The workbook has more sheets than the allowed maximum.");
					// An unnamed sheet is given a positional name, e.g. the third sheet becomes
					// "Sheet3".
					var name = reader.GetAttribute("name") ?? "Sheet" + (sheets.Count + 1);
					// Two sheets may not share a name; names are compared without regard to case.
					if (!names.Add(name))
						throw new XlsxReadException("workbook:duplicate-sheet", "The workbook has two sheets with the same name; it may be damaged.");
					// Every listed sheet must resolve to an existing part; a missing id, unknown
					// id or absent part stops the open.
					var relId = RelationshipId(reader);
					XlsxRelationship? relationship = relId is null ? null : byId.GetValueOrDefault(relId);
					if (relationship is null)
						throw new XlsxReadException("package:unresolved-sheet", "A sheet listed in the workbook has no relationship to a part; the file may be damaged.");
					if (!_package.Contains(relationship.Target))
						throw new XlsxReadException("package:missing-sheet-part", "A sheet listed in the workbook is missing from the package; the file may be damaged.");
					sheets.Add(new XlsxSheetInfo(sheets.Count, name, relationship.Target, SheetKindOf(relationship.Type), reader.GetAttribute("state") ?? "visible"));
					break;
				case "definedName":
					if (definedNames.Count >= _limits.MaxMetadataItems)
						throw XlsxReadException.Limit("metadata-items", "The workbook declares more defined names than the allowed maximum.");
					var dname = reader.GetAttribute("name") ?? string.Empty;
					// localSheetId is null when absent or not an integer, which leaves the name
					// workbook-wide.
					int? localSheet = int.TryParse(reader.GetAttribute("localSheetId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
					var hidden = IsTrue(reader.GetAttribute("hidden"));
					var comment = reader.GetAttribute("comment");
					// The formula's text is the name's only payload.
					var text = ReadBoundedText(reader, part);
					definedNames.Add(new XlsxDefinedName(dname, localSheet, hidden, text, comment));
					read = false;
					break;
			}
		}
		return (sheets, definedNames, date1904);
	}

	private static XlsxSheetKind SheetKindOf(string relationshipType) => relationshipType switch
	{
		_ when relationshipType.EndsWith("/worksheet", StringComparison.Ordinal) => XlsxSheetKind.Worksheet,
		_ when relationshipType.EndsWith("/chartsheet", StringComparison.Ordinal) => XlsxSheetKind.Chartsheet,
		_ when relationshipType.EndsWith("/dialogsheet", StringComparison.Ordinal) => XlsxSheetKind.Dialogsheet,
		_ when relationshipType.EndsWith("macrosheet", StringComparison.OrdinalIgnoreCase) => XlsxSheetKind.Macrosheet,
		_ => XlsxSheetKind.Other,
	};

	/// <summary>The part of a package relationship typed <paramref name="typeSuffix"/>, else the conventional <paramref name="defaultFileName"/>, else null.</summary>
	private string? FindRelatedPart(IReadOnlyList<XlsxRelationship> relationships, string typeSuffix, string defaultFileName)
	{
		foreach (var relationship in relationships)
		{
			if (!relationship.IsExternal && relationship.Type.EndsWith(typeSuffix, StringComparison.Ordinal))
			{
				// Unlike FindPackagePart, a declared but missing shared strings or styles part
				// stops the open.
				if (!_package.Contains(relationship.Target))
					throw new XlsxReadException("package:missing-part", "The workbook declares a part that is missing from the package; the file may be damaged.");
				return relationship.Target;
			}
		}
		// The fallback file name is looked for in the workbook part's own directory, not the
		// package root.
		var conventional = XlsxPackage.DirectoryOf(WorkbookPart) + defaultFileName;
		return _package.Contains(conventional) ? conventional : null;
	}

	/// <summary>The shared strings indexed by position, concatenating rich-text runs and dropping phonetic runs.</summary>
	private string[] ReadSharedStrings(string part)
	{
		var strings = new List<string>();
		long total = 0;
		using var reader = _package.OpenXml(part);
		try
		{
			while (_package.Read(reader, part))
			{
				CheckRootNamespace(reader, null);
				// Only si elements in the main or strict namespace count; each one is a shared
				// string whose position is its index.
				if (reader.NodeType != XmlNodeType.Element || !ReferenceEquals(reader.LocalName, _atoms.Si) || !IsMain(reader))
					continue;
				if (strings.Count >= _limits.MaxSharedStrings)
					throw XlsxReadException.Limit("shared-strings", "The workbook has more shared strings than the allowed maximum.");
				// Checked with strings.Count, so cancellation is tested on the first item and then
				// every 4096.
				ThrowIfOpenCancelled(strings.Count);
				var value = ReadStringItem(reader, part, _openCancellation);
				total += value.Length;
				// Bounds the sum of lengths of all shared strings, not each one alone; each single
				// string is bounded by MaxCellCharacters while it is read.
				if (total > _limits.MaxSharedStringCharacters)
					throw XlsxReadException.Limit("shared-string-characters", "The workbook's shared strings are longer together than the allowed maximum.");
				strings.Add(value);
			}
		}
		catch (XmlException exception)
		{
			throw _package.XmlFailure(part, exception);
		}
		// An empty si still adds an empty string, so the indexes cells use stay aligned with
		// document order.
		return [.. strings];
	}

	private string ReadStringItem(XmlReader reader, string part, CancellationToken cancellationToken = default)
	{
		// An empty element is left under the reader; the caller's next read moves past it.
		if (reader.IsEmptyElement)
			return string.Empty;
		var builder = new StringBuilder();
		var depth = reader.Depth;
		var read = true;
		// Returns with the reader on this element's own end tag, unlike AppendBoundedText, so
		// callers read once more before looking at the next node.
		for (var pace = 1; !read || _package.Read(reader, part); pace++)
		{
			// Tests the token on every 1024th node to keep the check cheap.
			if ((pace & 0x3FF) == 0)
				cancellationToken.ThrowIfCancellationRequested();
			read = true;
			if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
				break;
			if (reader.NodeType == XmlNodeType.Element && IsMain(reader))
			{
				// Every t at any depth is appended in order, so rich-text runs join into one
				// string, e.g. runs "Hel" and "lo" give "Hello".
				if (ReferenceEquals(reader.LocalName, _atoms.T))
				{
					AppendBoundedText(reader, part, builder);
					read = false;
				}
				else if (ReferenceEquals(reader.LocalName, _atoms.RPh))
				{
					// Phonetic runs are skipped whole, so their t children never reach the
					// builder.
					reader.Skip();
					read = false;
				}
			}
		}
		return builder.ToString();
	}

	/// <summary>The number-format and format assignments, indexed by style index with built-in codes applied.</summary>
	private XlsxCellStyle[] ReadStyles(string? part)
	{
		var formats = new Dictionary<int, string>();
		var styles = new List<int>();
		if (part is not null)
		{
			using var reader = _package.OpenXml(part);
			// Each holds the depth of an open numFmts or cellXfs element, or -1 when none is open;
			// only their direct children are read.
			var inFormats = -1;
			var inCellXfs = -1;
			while (_package.Read(reader, part))
			{
				if (reader.NodeType == XmlNodeType.EndElement)
				{
					// End tags are handled before the namespace check and close the matching
					// container.
					if (IsMain(reader))
					{
						if (ReferenceEquals(reader.LocalName, _atoms.NumFmts))
							inFormats = -1;
						else if (ReferenceEquals(reader.LocalName, _atoms.CellXfs))
							inCellXfs = -1;
					}
					continue;
				}
				CheckRootNamespace(reader, null);
				if (reader.NodeType != XmlNodeType.Element || !IsMain(reader))
					continue;
				switch (reader.LocalName)
				{
					// An empty numFmts or cellXfs has no end tag to reset the depth, so it is not
					// opened.
					case "numFmts" when !reader.IsEmptyElement:
						inFormats = reader.Depth;
						break;
					case "cellXfs" when !reader.IsEmptyElement:
						inCellXfs = reader.Depth;
						break;
					// A later numFmt with the same id replaces an earlier one.
					case "numFmt" when inFormats >= 0 && reader.Depth == inFormats + 1:
						if (formats.Count >= _limits.MaxNumberFormats)
							throw XlsxReadException.Limit("number-formats", "The workbook declares more number formats than the allowed maximum.");
						if (int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
							formats[id] = reader.GetAttribute("formatCode") ?? string.Empty;
						break;
					// xf elements elsewhere, such as under cellStyleXfs, fail the depth test and
					// are not counted; only cellXfs children give cell style indexes.
					case "xf" when inCellXfs >= 0 && reader.Depth == inCellXfs + 1:
						if (styles.Count >= _limits.MaxStyles)
							throw XlsxReadException.Limit("styles", "The workbook declares more cell styles than the allowed maximum.");
						ThrowIfOpenCancelled(styles.Count);
						// A missing or non-numeric numFmtId counts as format 0, which keeps the
						// entry so later style indexes do not shift.
						styles.Add(int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fmt) ? fmt : 0);
						break;
				}
			}
		}
		// With no styles part or no cellXfs, one default entry with format 0 stands for index 0.
		if (styles.Count == 0)
			styles.Add(0);
		var result = new XlsxCellStyle[styles.Count];
		for (var i = 0; i < result.Length; i++)
		{
			var formatId = styles[i];
			var custom = formats.TryGetValue(formatId, out var customCode);
			// A custom code declared for an id takes the place of the built-in code for that id.
			var code = custom ? customCode! : XlsxNumberFormats.BuiltInCode(formatId);
			result[i] = new XlsxCellStyle(i, formatId, code, custom, XlsxNumberFormats.Classify(formatId, code, custom));
		}
		return result;
	}

	/// <summary>The concatenated character data of the element the reader is on, within the element limits.</summary>
	private string ReadBoundedText(XmlReader reader, string part)
	{
		var builder = new StringBuilder();
		AppendBoundedText(reader, part, builder);
		return builder.ToString();
	}

	/// <summary>
	/// Appends the character data of the element the reader is on to <paramref name="builder"/>,
	/// within the element limits.
	/// </summary>
	private void AppendBoundedText(XmlReader reader, string part, StringBuilder builder)
	{
		if (reader.IsEmptyElement)
		{
			// An empty element yields nothing; the reader is moved past it so callers always
			// resume after the element.
			_package.Read(reader, part);
			return;
		}
		var depth = reader.Depth;
		while (_package.Read(reader, part))
		{
			switch (reader.NodeType)
			{
				case XmlNodeType.Text:
				case XmlNodeType.CDATA:
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					int count;
					// Reads text in buffer-sized pieces and checks the running length before
					// appending, so an over-long value is never fully buffered.
					while ((count = reader.ReadValueChunk(_chunk, 0, _chunk.Length)) > 0)
					{
						if (builder.Length + count > _limits.MaxCellCharacters)
							throw XlsxReadException.Limit("cell-characters", "A cell is longer than the allowed maximum.");
						builder.Append(_chunk, 0, count);
					}
					break;
				case XmlNodeType.EndElement when reader.Depth == depth:
					// Leaves the reader on the node after the end tag; callers set their read flag
					// to false for this reason.
					_package.Read(reader, part);
					return;
				case XmlNodeType.Element:
					// Value elements such as v, f or definedName may hold only text; any child
					// element is treated as damage.
					throw new XlsxReadException("xml:malformed", "A workbook part has markup inside a value element; the file may be damaged.");
			}
		}
	}

	private void AddBounded<T>(List<T> list, T item)
	{
		// Shared by every per-sheet metadata list; the limit applies to each list separately.
		if (list.Count >= _limits.MaxMetadataItems)
			throw XlsxReadException.Limit("metadata-items", "A sheet declares more metadata items than the allowed maximum.");
		list.Add(item);
	}

	private void CheckRootNamespace(XmlReader reader, string? sheet)
	{
		// Only the root element is checked; a root outside the transitional and strict main
		// namespaces is reported, and reading goes on.
		if (reader.NodeType == XmlNodeType.Element && reader.Depth == 0 && !IsMain(reader))
			ReportAnomaly("xml:unknown-namespace", sheet, null);
	}

	/// <summary>
	/// A reference test, valid because both namespace strings were added to the reader's name table
	/// by Atoms.
	/// </summary>
	private bool IsMain(XmlReader reader) => ReferenceEquals(reader.NamespaceURI, _atoms.MainNamespace) || ReferenceEquals(reader.NamespaceURI, _atoms.StrictNamespace);

	/// <summary>
	/// Tries the transitional relationships namespace first, then the strict one.
	/// </summary>
	private static string? RelationshipId(XmlReader reader) =>
		reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
		?? reader.GetAttribute("id", "http://purl.oclc.org/ooxml/officeDocument/relationships");
	internal Dictionary<string, XlsxRelationship> IndexRelationships(IReadOnlyList<XlsxRelationship> relationships, string? sheet, bool includeExternal)
	{
		var result = new Dictionary<string, XlsxRelationship>(StringComparer.Ordinal);
		foreach (var relationship in relationships)
		{
			if (!includeExternal && relationship.IsExternal)
				continue;
			// With duplicate ids the first relationship is kept and the rest are reported.
			if (!result.TryAdd(relationship.Id, relationship))
				ReportAnomaly("relationship:duplicate-id", sheet, null);
		}
		return result;
	}

	/// <summary>Checks for cancellation once every 4096 entries, keeping the open loops responsive without a token read per entry.</summary>
	private void ThrowIfOpenCancelled(int counter)
	{
		// Fires when the counter is a multiple of 4096, including 0.
		if ((counter & 0xFFF) == 0)
			_openCancellation.ThrowIfCancellationRequested();
	}

	/// <summary>
	/// Accepts "1" and "true" in any letter case; null and every other text count as false.
	/// </summary>
	private static bool IsTrue(string? value) => value is "1" or "true" || (value is not null && value.Equals("true", StringComparison.OrdinalIgnoreCase));

	private static int ParseInt(string? value, int fallback) =>
		int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

	/// <summary>Parses "A1" or "C" (a reference without a row is returned with <paramref name="row"/> = -1).</summary>
	internal static bool TryParseReference(ReadOnlySpan<char> reference, out int column, out int row)
	{
		column = -1;
		row = -1;
		long value = 0;
		var letters = 0;
		int i = 0;
		for (; i < reference.Length; i++)
		{
			// Letters are read case-insensitively, so "ab12" parses as "AB12".
			var c = char.ToUpperInvariant(reference[i]);
			if (c is < 'A' or > 'Z')
				break;
			// Eight letters already name a column past Excel's limit; capping here keeps the
			// arithmetic within a long.
			if (++letters > 7)
				return false;
			// Bijective base 26: "AB" gives 1 then 1*26+2 = 28, so column 27.
			value = value * 26 + (c - 'A' + 1);
		}
		if (letters == 0)
			return false;
		// Seven letters can exceed int.MaxValue; the Excel limit is checked by the caller.
		column = (int)Math.Min(value - 1, int.MaxValue);
		// A reference of letters only, such as "C", returns column 2 and row -1.
		if (i == reference.Length)
			return true;
		// NumberStyles.None refuses signs and spaces, and row 0 is refused; on failure the column
		// is reset so no half-parsed value leaks out. "AB12" gives row 11.
		if (!int.TryParse(reference[i..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedRow) || parsedRow < 1)
		{
			column = -1;
			return false;
		}
		row = parsedRow - 1;
		return true;
	}

	/// <summary>The bijective base-26 column name of a zero-based index ("A", "AA", ...).</summary>
	internal static string ColumnName(int column)
	{
		Span<char> letters = stackalloc char[8];
		var length = letters.Length;
		// Fills the buffer from its end; for column 27, dividend 28 gives 'B', then dividend 1
		// gives 'A', so "AB".
		for (var dividend = column + 1; dividend > 0; dividend = (dividend - 1) / 26)
			letters[--length] = (char)('A' + (dividend - 1) % 26);
		return new string(letters[length..]);
	}

	/// <summary>
	/// Both indexes are zero-based; CellReference(27, 11) is "AB12".
	/// </summary>
	internal static string CellReference(int column, int row) => ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);

	/// <summary>The scalar document properties: Dublin Core core, extended (app), and custom.</summary>
	private List<XlsxDocumentProperty> ReadDocumentProperties(IReadOnlyList<XlsxRelationship> packageRelationships)
	{
		var properties = new List<XlsxDocumentProperty>();
		// Each set is read only when its part exists; a missing set adds nothing.
		ReadPropertySet(properties, "core", FindPackagePart(packageRelationships, "core-properties", "docProps/core.xml"));
		ReadPropertySet(properties, "app", FindPackagePart(packageRelationships, "extended-properties", "docProps/app.xml"));
		ReadPropertySet(properties, "custom", FindPackagePart(packageRelationships, "custom-properties", "docProps/custom.xml"));
		return properties;
	}

	private string? FindPackagePart(IReadOnlyList<XlsxRelationship> relationships, string typeSuffix, string defaultPart)
	{
		foreach (var relationship in relationships)
		{
			if (!relationship.IsExternal && relationship.Type.EndsWith(typeSuffix, StringComparison.Ordinal))
			{
				// Unlike FindRelatedPart, a missing property part is only reported, and the set is
				// skipped.
				if (!_package.Contains(relationship.Target))
					ReportAnomaly("part:missing", null, relationship.Target);
				return _package.Contains(relationship.Target) ? relationship.Target : null;
			}
		}
		return _package.Contains(defaultPart) ? defaultPart : null;
	}

	private void ReadPropertySet(List<XlsxDocumentProperty> properties, string set, string? part)
	{
		if (part is null)
			return;
		using var reader = _package.OpenXml(part);
		var read = true;
		// The read flag follows ReadSimpleText, which leaves the reader past the property's end
		// tag.
		for (var pace = 1; !read || _package.Read(reader, part); pace++)
		{
			ThrowIfOpenCancelled(pace);
			read = true;
			// Only children of the root are properties; deeper elements are handled by
			// ReadSimpleText.
			if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1)
				continue;
			// Custom properties carry their name in an attribute and wrap their value in a
			// variant element.
			var name = set == "custom" ? reader.GetAttribute("name") ?? reader.LocalName : reader.LocalName;
			var value = ReadSimpleText(reader, part, descendIntoOneChild: set == "custom");
			read = false;
			// Structured values come back as null and are dropped; an empty element still gives a
			// property with an empty value.
			if (value is not null)
			{
				if (properties.Count >= _limits.MaxMetadataItems)
					throw XlsxReadException.Limit("metadata-items", "The workbook declares more document properties than the allowed maximum.");
				properties.Add(new XlsxDocumentProperty(set, name, value));
			}
		}
	}

	/// <summary>
	/// The character data of the property element under the reader, unless it has element
	/// children, which makes the value a structured one (e.g. a vector) that this reader skips.
	/// With <paramref name="descendIntoOneChild"/>, a custom property carries one wrapper element
	/// around its variant value (vt:lpwstr and the like); the value is whatever single child it has.
	/// </summary>
	private string? ReadSimpleText(XmlReader reader, string part, bool descendIntoOneChild)
	{
		// An empty property gives an empty string, not null.
		if (reader.IsEmptyElement)
		{
			_package.Read(reader, part);
			return string.Empty;
		}
		var depth = reader.Depth;
		// Text counts only at this depth: for core and app properties it sits directly in the
		// element; for custom ones, inside the one wrapper child.
		var valueDepth = depth + (descendIntoOneChild ? 2 : 1);
		var builder = new StringBuilder();
		var structured = false;
		var wrapped = false;
		for (var pace = 1; _package.Read(reader, part); pace++)
		{
			ThrowIfOpenCancelled(pace);
			if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
			{
				_package.Read(reader, part);
				return structured ? null : builder.ToString();
			}
			else if (reader.NodeType == XmlNodeType.Element)
			{
				// Becomes structured on any child when not descending, or, when descending, on a
				// second child element or on nesting below the wrapper; e.g. a wrapper holding "X"
				// gives "X", while a vector with children gives null.
				structured = structured || !descendIntoOneChild || wrapped || reader.Depth != depth + 1;
				wrapped = true;
			}
			else if (!structured && (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace))
			{
				if (reader.Depth != valueDepth)
					continue;
				int count;
				while ((count = reader.ReadValueChunk(_chunk, 0, _chunk.Length)) > 0)
				{
					ThrowIfOpenCancelled(++pace);
					if (builder.Length + count > _limits.MaxCellCharacters)
						throw XlsxReadException.Limit("cell-characters", "A workbook value is longer than the allowed maximum.");
					builder.Append(_chunk, 0, count);
				}
			}
		}
		// Reached only when the part ends before the property's end tag.
		return structured ? null : builder.ToString();
	}

	private List<XlsxPartCount> BuildPartInventory()
	{
		var (overrides, defaults) = _package.ReadContentTypes();
		var counts = new SortedDictionary<string, (int Count, long Bytes)>(StringComparer.Ordinal);
		var pace = 0;
		foreach (var part in _package.PartNames)
		{
			ThrowIfOpenCancelled(++pace);
			var type = PartTypeOf(part, overrides, defaults);
			counts.TryGetValue(type, out var current);
			// Kinds are counted and their declared sizes summed, with negative lengths counted as
			// zero; the sorted dictionary orders the result by kind.
			counts[type] = (current.Count + 1, current.Bytes + Math.Max(0, _package.DeclaredLength(part)));
		}
		return counts.Select(item => new XlsxPartCount(item.Key, item.Value.Count, item.Value.Bytes)).ToList();
	}

	/// <summary>
	/// The kind of a part from its content type, else its family, else its containing directory,
	/// else "other". Content type strings are matched on their distinguishing fragment.
	/// </summary>
	internal static string PartTypeOf(string part, Dictionary<string, string> overrides, Dictionary<string, string> defaults)
	{
		// The content-types part declares no type for itself, so it is named directly.
		if (part.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
			return "content-types";
		var extension = Path.GetExtension(part).TrimStart('.');
		// An override for the exact part comes before the default for its extension.
		if (overrides.TryGetValue(part, out var declared) || defaults.TryGetValue(extension, out declared))
		{
			var normalized = declared.ToLowerInvariant();
			foreach (var (fragment, kind) in PartTypes)
			{
				if (normalized.Contains(fragment, StringComparison.Ordinal))
					return kind;
			}
		}
		// Parts with no known type fall back to their location in the package.
		if (part.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase))
			return "custom-xml";
		if (part.Contains("/media/", StringComparison.OrdinalIgnoreCase))
			return "image";
		if (part.Contains("/embeddings/", StringComparison.OrdinalIgnoreCase))
			return "embedding";
		return "other";
	}

	/// <summary>Tables, comments, and hyperlink targets from the sheet's own relationships and parts.</summary>
	private void ReadSheetRelatedParts(XlsxSheetInfo sheet, XlsxSheetDetails details, IReadOnlyList<XlsxRelationship> relationships, CancellationToken cancellationToken)
	{
		// External relationships are kept here because hyperlinks may refer to them; tables and
		// comments still skip them below.
		var byId = IndexRelationships(relationships, sheet.Name, includeExternal: true);
		// Iterating the index rather than the list reads each id once, even when ids repeat.
		foreach (var relationship in byId.Values)
		{
			if (relationship.IsExternal)
				continue;
			var isTable = relationship.Type.EndsWith("/table", StringComparison.Ordinal);
			if (!isTable && !relationship.Type.EndsWith("/comments", StringComparison.Ordinal))
				continue;
			if (!_package.Contains(relationship.Target))
			{
				ReportAnomaly("part:missing", sheet.Name, relationship.Target);
				continue;
			}
			if (isTable)
				ReadTable(relationship.Target, sheet.Name, details, cancellationToken);
			else
				ReadComments(relationship.Target, sheet.Name, details, cancellationToken);
		}
		// A hyperlink's relationship id is replaced by the relationship's target.
		for (var i = 0; i < details.Hyperlinks.Count; i++)
		{
			var link = details.Hyperlinks[i];
			// While rows are read, Target holds the relationship id from the hyperlink element;
			// hyperlinks with no id, such as those with only a location, keep null.
			if (link.Target is null)
				continue;
			var resolved = byId.GetValueOrDefault(link.Target);
			// An id with no relationship becomes a null target and is reported with the
			// hyperlink's range.
			details.Hyperlinks[i] = link with { Target = resolved?.Target };
			if (resolved is null)
				ReportAnomaly("hyperlink:unresolved", sheet.Name, link.Reference);
		}
	}

	private void ReadTable(string part, string sheetName, XlsxSheetDetails details, CancellationToken cancellationToken)
	{
		using var reader = _package.OpenXml(part);
		var found = false;
		string? name = null, displayName = null, reference = null;
		// Defaults used when the attributes are absent or not integers: one header row, no totals
		// row.
		var headerRows = 1;
		var totalsRows = 0;
		var columns = new List<string>();
		for (var i = 1; _package.Read(reader, part); i++)
		{
			if ((i & 0x3FF) == 0)
				cancellationToken.ThrowIfCancellationRequested();
			CheckRootNamespace(reader, sheetName);
			if (reader.NodeType != XmlNodeType.Element || !IsMain(reader))
				continue;
			switch (reader.LocalName)
			{
				case "table":
					found = true;
					name = reader.GetAttribute("name");
					displayName = reader.GetAttribute("displayName");
					reference = reader.GetAttribute("ref");
					headerRows = ParseInt(reader.GetAttribute("headerRowCount"), 1);
					totalsRows = ParseInt(reader.GetAttribute("totalsRowCount"), 0);
					break;
				case "tableColumn":
					// The columns limit bounds a table's column count, as it bounds a sheet's.
					if (columns.Count >= _limits.MaxColumns)
						throw XlsxReadException.Limit("columns", "A table has more columns than the allowed maximum.");
					columns.Add(reader.GetAttribute("name") ?? string.Empty);
					break;
			}
		}
		// A part with no table element adds nothing to the details.
		if (!found)
			return;
		// An absent display name falls back to the table name, then to an empty string.
		AddBounded(details.Tables, new XlsxTable(name ?? string.Empty, displayName ?? name ?? string.Empty, reference ?? string.Empty, headerRows, totalsRows, columns));
	}

	private void ReadComments(string part, string sheetName, XlsxSheetDetails details, CancellationToken cancellationToken)
	{
		using var reader = _package.OpenXml(part);
		var authors = new List<string>();
		var read = true;
		for (var pace = 1; !read || _package.Read(reader, part); pace++)
		{
			if ((pace & 0x3FF) == 0)
				cancellationToken.ThrowIfCancellationRequested();
			read = true;
			CheckRootNamespace(reader, sheetName);
			if (reader.NodeType != XmlNodeType.Element || !IsMain(reader))
				continue;
			// The root's other children (commentList) carry no records; descending into them is
			// safe and their author/comment children match the cases below.
			if (ReferenceEquals(reader.LocalName, _atoms.Author))
			{
				if (authors.Count >= _limits.MaxMetadataItems)
					throw XlsxReadException.Limit("metadata-items", "A sheet declares more comment authors than the allowed maximum.");
				// Authors are kept in document order, since authorId is a position in this list.
				authors.Add(ReadBoundedText(reader, part));
				read = false;
			}
			else if (ReferenceEquals(reader.LocalName, _atoms.Comment))
			{
				var reference = reader.GetAttribute("ref") ?? string.Empty;
				var authorId = ParseInt(reader.GetAttribute("authorId"), -1);
				// An authorId that is missing, negative or beyond the authors read so far gives a
				// null author.
				var author = authorId >= 0 && authorId < authors.Count ? authors[authorId] : null;
				var value = string.Empty;
				// The comment's text is read from its text element; the comment is stored once
				// the element closes.
				if (!reader.IsEmptyElement)
				{
					var depth = reader.Depth;
					// Consumes the whole comment element; when a comment has several text elements
					// the last one read wins.
					while (_package.Read(reader, part) && (reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth))
					{
						if ((++pace & 0x3FF) == 0)
							cancellationToken.ThrowIfCancellationRequested();
						if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(reader.LocalName, _atoms.Text) && IsMain(reader))
							value = XlsxText.DecodeEscapes(ReadStringItem(reader, part, cancellationToken));
					}
				}
				// Every comment is stored, even with an empty reference or no text.
				AddBounded(details.Comments, new XlsxComment(reference, author, value));
			}
		}
	}

	/// <summary>True when the value is a plain number: the XSD decimal lexical form, or an exponent.</summary>
	internal static bool IsPlainNumber(string value)
	{
		var i = 0;
		var length = value.Length;
		// A leading sign is accepted; digits may sit on either side of the point, so ".5" and "1."
		// both count.
		if (i < length && value[i] is '+' or '-')
			i++;
		var digits = 0;
		while (i < length && char.IsAsciiDigit(value[i]))
		{
			i++;
			digits++;
		}
		if (i < length && value[i] == '.')
		{
			i++;
			while (i < length && char.IsAsciiDigit(value[i]))
			{
				i++;
				digits++;
			}
		}
		// At least one mantissa digit is required, so "-", "." and "e5" fail.
		if (digits == 0)
			return false;
		if (i < length && value[i] is 'E' or 'e')
		{
			i++;
			if (i < length && value[i] is '+' or '-')
				i++;
			var exponentDigits = 0;
			while (i < length && char.IsAsciiDigit(value[i]))
			{
				i++;
				exponentDigits++;
			}
			// An exponent marker with no digits fails, so "1e" and "1e+" are refused while
			// "-1.5e3" passes.
			if (exponentDigits == 0)
				return false;
		}
		// Any trailing character, including a space, makes the value not plain.
		return i == length;
	}

	/// <summary>Walks one worksheet part, returning its rows and recording the sheet metadata met on the way.</summary>
	private sealed class SheetCursor : IDisposable
	{
		private readonly XlsxWorkbook _owner;
		private readonly XlsxSheetInfo _sheet;
		private readonly XlsxSheetDetails _details;
		private readonly XmlReader _reader;
		private readonly Atoms _atoms;
		private readonly string _part;
		/// <summary>
		/// Counts row elements as found, so repeated or misnumbered rows still count against
		/// MaxRowsPerSheet.
		/// </summary>
		private int _rowElements;
		private bool _inSheetData;
		private int _previousRowIndex = -1;
		/// <summary>
		/// False when the last step left the reader on the next unread node, so MoveNextCore must
		/// not advance before looking at it.
		/// </summary>
		private bool _advance = true;

		public SheetCursor(XlsxWorkbook owner, XlsxSheetInfo sheet, XlsxSheetDetails details)
		{
			_owner = owner;
			_sheet = sheet;
			_details = details;
			_atoms = owner._atoms;
			_part = sheet.PartName;
			_reader = owner._package.OpenXml(_part);
		}

		public XlsxRow Current { get; private set; }

		public bool MoveNext(CancellationToken cancellationToken)
		{
			try
			{
				return MoveNextCore(cancellationToken);
			}
			catch (XmlException exception)
			{
				throw _owner._package.XmlFailure(_part, exception);
			}
		}

		public void Dispose() => _reader.Dispose();

		private bool MoveNextCore(CancellationToken cancellationToken)
		{
			var reader = _reader;
			// Reads until the next row or the end of the part; elements outside sheetData are
			// recorded as sheet metadata on the way.
			while (!_advance || _owner._package.Read(reader, _part))
			{
				_advance = true;
				if (reader.NodeType == XmlNodeType.EndElement)
				{
					if (_inSheetData && ReferenceEquals(reader.LocalName, _atoms.SheetData) && _owner.IsMain(reader))
						_inSheetData = false;
					continue;
				}
				_owner.CheckRootNamespace(reader, _sheet.Name);
				if (reader.NodeType != XmlNodeType.Element || !_owner.IsMain(reader))
					continue;
				// Compared by reference with atoms from the same name table.
				object name = reader.LocalName;
				if (_inSheetData)
				{
					if (ReferenceEquals(name, _atoms.Row))
					{
						cancellationToken.ThrowIfCancellationRequested();
						// ReadRow leaves the reader on the row's end tag, or on the row itself
						// when it is empty, so the next call must advance first.
						Current = ReadRow(reader);
						_advance = true;
						return true;
					}
				}
				else if (ReferenceEquals(name, _atoms.SheetData))
				{
					// An empty sheetData has no end tag and no rows, so it is never entered.
					_inSheetData = !reader.IsEmptyElement;
				}
				else if (ReferenceEquals(name, _atoms.Dimension))
				{
					_details.Dimension = reader.GetAttribute("ref");
				}
				else if (ReferenceEquals(name, _atoms.Col))
				{
					if (IsTrue(reader.GetAttribute("hidden")))
					{
						// min and max are one-based; min="3" max="5" gives columns 2 to 4. A
						// missing min starts at column 0 and a missing max makes a single column.
						var first = ParseInt(reader.GetAttribute("min"), 1) - 1;
						var last = ParseInt(reader.GetAttribute("max"), first + 1) - 1;
						// Negative starts are clamped to 0 and an end before its start is raised
						// to the start.
						_owner.AddBounded(_details.HiddenColumns, new XlsxColumnRange(Math.Max(first, 0), Math.Max(last, first)));
					}
				}
				else if (ReferenceEquals(name, _atoms.MergeCell))
				{
					_owner.AddBounded(_details.MergedRanges, reader.GetAttribute("ref") ?? string.Empty);
				}
				else if (ReferenceEquals(name, _atoms.Hyperlink))
				{
					// The relationship id is stored in the target slot here; ReadSheetRelatedParts
					// replaces it with the relationship's target after the last row.
					_owner.AddBounded(_details.Hyperlinks, new XlsxHyperlink(reader.GetAttribute("ref") ?? string.Empty, RelationshipId(reader),
						reader.GetAttribute("location"), reader.GetAttribute("display"), reader.GetAttribute("tooltip")));
				}
				else if (ReferenceEquals(name, _atoms.DataValidation))
				{
					_owner.AddBounded(_details.DataValidations, ReadDataValidation(reader));
					// ReadDataValidation reads past the element, so the loop must look at the
					// current node before reading.
					_advance = false;
				}
			}
			return false;
		}

		private XlsxDataValidation ReadDataValidation(XmlReader reader)
		{
			var range = reader.GetAttribute("sqref") ?? string.Empty;
			var type = reader.GetAttribute("type") ?? "none";
			var comparison = reader.GetAttribute("operator");
			string? formula1 = null;
			string? formula2 = null;
			if (reader.IsEmptyElement)
			{
				// Moves past an empty element so both branches leave the reader after the
				// validation.
				_owner._package.Read(reader, _part);
			}
			else
			{
				var depth = reader.Depth;
				var read = true;
				while (!read || _owner._package.Read(reader, _part))
				{
					read = true;
					if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					{
						_owner._package.Read(reader, _part);
						break;
					}
					if (reader.NodeType != XmlNodeType.Element || !_owner.IsMain(reader))
						continue;
					if (ReferenceEquals(reader.LocalName, _atoms.Formula1))
					{
						formula1 = _owner.ReadBoundedText(reader, _part);
						read = false;
					}
					else if (ReferenceEquals(reader.LocalName, _atoms.Formula2))
					{
						formula2 = _owner.ReadBoundedText(reader, _part);
						read = false;
					}
				}
			}
			// List items are parsed only for validations whose type is "list".
			return new XlsxDataValidation(range, type, comparison, formula1, formula2, type == "list" ? ParseListItems(formula1) : null);
		}

		/// <summary>The items of a quoted, comma-separated list formula; null for any other formula.</summary>
		private static List<string>? ParseListItems(string? formula)
		{
			if (formula is null || formula.Length < 2 || formula[0] != '"' || formula[^1] != '"')
				return null;
			// Doubled quotes become single quotes and the text is split at every comma;
			// "\"Yes,No\"" gives "Yes" and "No", while a range formula gives null.
			return formula[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal).Split(',').ToList();
		}

		private XlsxRow ReadRow(XmlReader reader)
		{
			// The count and the index are both limited, since a sheet could have few row elements
			// with a very large row number.
			if (++_rowElements > _owner._limits.MaxRowsPerSheet)
				throw XlsxReadException.Limit("rows", "A sheet has more rows than the allowed maximum.");
			var reference = reader.GetAttribute("r");
			int rowIndex;
			// A row with no r follows the previous one; rows r="1", no r, r="5" get indexes 0, 1
			// and 4.
			if (reference is null)
			{
				rowIndex = _previousRowIndex + 1;
			}
			else if (!int.TryParse(reference, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
			{
				rowIndex = _previousRowIndex + 1;
				_owner.ReportAnomaly("row:bad-reference", _sheet.Name, null);
			}
			else
			{
				rowIndex = number - 1;
			}
			if (rowIndex >= _owner._limits.MaxRowsPerSheet)
				throw XlsxReadException.Limit("rows", "A sheet has more rows than the allowed maximum.");
			// A row at or before the previous index is still returned, and reported with its
			// one-based number.
			if (rowIndex <= _previousRowIndex)
				_owner.ReportAnomaly(rowIndex == _previousRowIndex ? "row:repeated" : "row:out-of-order", _sheet.Name,
					(rowIndex + 1).ToString(CultureInfo.InvariantCulture));
			_previousRowIndex = rowIndex;
			var hidden = IsTrue(reader.GetAttribute("hidden"));
			if (hidden)
				_owner.AddBounded(_details.HiddenRows, rowIndex);
			// An empty row element has no cells and leaves the reader on itself.
			var cells = reader.IsEmptyElement ? new List<XlsxCell>() : ReadCells(reader, rowIndex);
			_details.RowCount++;
			_details.CellCount += cells.Count;
			return new XlsxRow(rowIndex, cells, hidden);
		}

		private List<XlsxCell> ReadCells(XmlReader reader, int rowIndex)
		{
			var cells = new List<XlsxCell>();
			var depth = reader.Depth;
			var previousColumn = -1;
			var unordered = false;
			var read = true;
			while (!read || _owner._package.Read(reader, _part))
			{
				read = true;
				if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					break;
				if (reader.NodeType != XmlNodeType.Element || !ReferenceEquals(reader.LocalName, _atoms.C) || !_owner.IsMain(reader))
					continue;
				// Counted before the cell is read, across the whole workbook.
				if (++_owner._cellsRead > _owner._limits.MaxCells)
					throw XlsxReadException.Limit("cells", "The workbook has more cells than the allowed maximum.");
				var reference = reader.GetAttribute("r");
				// A cell with no r takes the column after the previous cell, so the first such
				// cell in a row is column 0.
				var column = previousColumn + 1;
				if (reference is not null)
				{
					if (TryParseReference(reference, out var parsedColumn, out var parsedRow))
					{
						column = parsedColumn;
						// The cell stays in the current row even when its reference names another
						// row; only the mismatch is reported.
						if (parsedRow >= 0 && parsedRow != rowIndex)
							_owner.ReportAnomaly("cell:row-mismatch", _sheet.Name, reference);
					}
					else
					{
						// The reported reference is the position the cell is given, not the text
						// it carried.
						_owner.ReportAnomaly("cell:bad-reference", _sheet.Name, CellReference(column, rowIndex));
					}
				}
				if (column >= _owner._limits.MaxColumns)
					throw XlsxReadException.Limit("columns", "A sheet has more columns than the allowed maximum.");
				// Once a cell goes back to an earlier column, the row is sorted after reading and
				// the quick duplicate check below stops.
				unordered |= column < previousColumn;
				// While cells arrive in order, a duplicate can only match the last cell, which it
				// replaces.
				var repeated = !unordered && cells.Count > 0 && cells[^1].ColumnIndex == column;
				previousColumn = column;
				var cell = ReadCell(reader, column, rowIndex);
				read = false;
				if (repeated)
				{
					cells[^1] = cell;
					_owner.ReportAnomaly("cell:duplicate", _sheet.Name, CellReference(column, rowIndex));
				}
				else
				{
					cells.Add(cell);
				}
			}
			if (unordered)
			{
				// OrderBy is stable, so among cells with the same column the last in document
				// order is kept, as in the ordered case; columns C, A, C keep A and the second C,
				// and report C once.
				cells = cells.OrderBy(cell => cell.ColumnIndex).ToList();
				var kept = 0;
				for (var i = 0; i < cells.Count; i++)
				{
					if (i + 1 < cells.Count && cells[i + 1].ColumnIndex == cells[i].ColumnIndex)
					{
						_owner.ReportAnomaly("cell:duplicate", _sheet.Name, CellReference(cells[i].ColumnIndex, rowIndex));
						continue;
					}
					cells[kept++] = cells[i];
				}
				// Drops the slots left over after the duplicates were squeezed out.
				cells.RemoveRange(kept, cells.Count - kept);
			}
			return cells;
		}

		private XlsxCell ReadCell(XmlReader reader, int columnIndex, int rowIndex)
		{
			var type = reader.GetAttribute("t");
			// A missing or non-numeric style index counts as 0.
			var styleIndex = ParseInt(reader.GetAttribute("s"), 0);
			string? value = null;
			string? inlineText = null;
			XlsxFormula? formula = null;
			if (reader.IsEmptyElement)
			{
				_owner._package.Read(reader, _part);
			}
			else
			{
				var depth = reader.Depth;
				var read = true;
				while (!read || _owner._package.Read(reader, _part))
				{
					read = true;
					if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					{
						_owner._package.Read(reader, _part);
						break;
					}
					if (reader.NodeType != XmlNodeType.Element)
						continue;
					if (!_owner.IsMain(reader))
					{
						// Children from other namespaces, such as extension elements, are skipped
						// whole.
						reader.Skip();
						read = false;
						continue;
					}
					object name = reader.LocalName;
					if (ReferenceEquals(name, _atoms.V))
					{
						value = _owner.ReadBoundedText(reader, _part);
						read = false;
					}
					else if (ReferenceEquals(name, _atoms.F))
					{
						var formulaType = reader.GetAttribute("t");
						var range = reader.GetAttribute("ref");
						var sharedIndex = reader.GetAttribute("si");
						formula = new XlsxFormula(_owner.ReadBoundedText(reader, _part), formulaType, range, sharedIndex);
						read = false;
					}
					else if (ReferenceEquals(name, _atoms.Is))
					{
						// The read flag stays true because ReadStringItem stops on the is end tag,
						// and the next read moves past it.
						inlineText = _owner.ReadStringItem(reader, _part);
					}
					else
					{
						// Any other main-namespace child is skipped with its subtree.
						reader.Skip();
						read = false;
					}
				}
			}
			return BuildCell(columnIndex, rowIndex, type, value, inlineText, styleIndex, formula);
		}

		private XlsxCell BuildCell(int columnIndex, int rowIndex, string? type, string? value, string? inlineText, int styleIndex, XlsxFormula? formula)
		{
			void Report(string code) => _owner.ReportAnomaly(code, _sheet.Name, CellReference(columnIndex, rowIndex));

			XlsxCellKind kind;
			var text = value ?? string.Empty;
			var hasValue = value is not null;
			switch (type)
			{
				case null:
				case "n":
					kind = XlsxCellKind.Number;
					// Blank text and values that parse as invariant doubles are not reported; a
					// bad number stays a Number and keeps its text.
					if (hasValue && !string.IsNullOrWhiteSpace(value) && !IsPlainNumber(value!)
						&& !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
						Report("cell:bad-number");
					break;
				case "s":
					kind = XlsxCellKind.SharedString;
					// A blank index is read as a cell with no value rather than as damage.
					if (string.IsNullOrWhiteSpace(value))
					{
						text = string.Empty;
						hasValue = false;
						break;
					}
					// An index that does not resolve is fatal, unlike other cell problems, which
					// are only reported.
					if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) || index < 0 || index >= _owner._sharedStrings.Length)
						throw new XlsxReadException("cell:shared-string-index", "A cell refers to a shared string that does not exist; the file may be damaged.");
					text = _owner._sharedStrings[index];
					break;
				case "inlineStr":
					kind = XlsxCellKind.InlineString;
					// Text from the is element comes first; a v value is the fallback.
					text = inlineText ?? value ?? string.Empty;
					hasValue = inlineText is not null || value is not null;
					break;
				case "str":
					kind = XlsxCellKind.FormulaString;
					break;
				case "b":
					kind = XlsxCellKind.Boolean;
					// Only "0" and "1" are valid boolean values; other text is reported and kept.
					if (hasValue && value is not ("0" or "1"))
						Report("cell:bad-boolean");
					break;
				case "e":
					kind = XlsxCellKind.Error;
					break;
				case "d":
					kind = XlsxCellKind.IsoDate;
					break;
				default:
					// An unknown type is read as a number and reported.
					kind = XlsxCellKind.Number;
					Report("cell:unknown-type");
					break;
			}
			if (_owner._hasStylesPart && (styleIndex < 0 || styleIndex >= _owner._styles.Length))
				Report("cell:bad-style");
			// Also bounds shared strings, which were limited only in total and while each was
			// read.
			if (text.Length > _owner._limits.MaxCellCharacters)
				throw XlsxReadException.Limit("cell-characters", "A cell is longer than the allowed maximum.");
			// A formula with no cached value is reported, unless an inline string gave the text.
			if (formula is not null && !hasValue && (kind != XlsxCellKind.InlineString || inlineText is null))
				Report("cell:formula-without-value");
			return new XlsxCell(columnIndex, kind, text, hasValue, styleIndex, formula);
		}
	}

	/// <summary>The atomized names the reader compares by reference.</summary>
	private sealed class Atoms
	{
		/// <summary>
		/// Adding the names to the reader's name table makes the reader return these same string
		/// instances, so reference comparisons hold only for readers that share this table.
		/// </summary>
		public Atoms(XmlNameTable table)
		{
			MainNamespace = table.Add("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
			StrictNamespace = table.Add("http://purl.oclc.org/ooxml/spreadsheetml/main");
			WorkbookPr = table.Add("workbookPr");
			Sheet = table.Add("sheet");
			DefinedName = table.Add("definedName");
			Si = table.Add("si");
			T = table.Add("t");
			RPh = table.Add("rPh");
			NumFmts = table.Add("numFmts");
			NumFmt = table.Add("numFmt");
			CellXfs = table.Add("cellXfs");
			Xf = table.Add("xf");
			SheetData = table.Add("sheetData");
			Row = table.Add("row");
			C = table.Add("c");
			V = table.Add("v");
			F = table.Add("f");
			Is = table.Add("is");
			Dimension = table.Add("dimension");
			Col = table.Add("col");
			MergeCell = table.Add("mergeCell");
			Hyperlink = table.Add("hyperlink");
			DataValidation = table.Add("dataValidation");
			Formula1 = table.Add("formula1");
			Formula2 = table.Add("formula2");
			Table = table.Add("table");
			TableColumn = table.Add("tableColumn");
			Author = table.Add("author");
			Comment = table.Add("comment");
			Text = table.Add("text");
		}

		public object MainNamespace { get; }
		public object StrictNamespace { get; }
		public object WorkbookPr { get; }
		public object Sheet { get; }
		public object DefinedName { get; }
		public object Si { get; }
		public object T { get; }
		public object RPh { get; }
		public object NumFmts { get; }
		public object NumFmt { get; }
		public object CellXfs { get; }
		public object Xf { get; }
		public object SheetData { get; }
		public object Row { get; }
		public object C { get; }
		public object V { get; }
		public object F { get; }
		public object Is { get; }
		public object Dimension { get; }
		public object Col { get; }
		public object MergeCell { get; }
		public object Hyperlink { get; }
		public object DataValidation { get; }
		public object Formula1 { get; }
		public object Formula2 { get; }
		public object Table { get; }
		public object TableColumn { get; }
		public object Author { get; }
		public object Comment { get; }
		public object Text { get; }
	}
}
