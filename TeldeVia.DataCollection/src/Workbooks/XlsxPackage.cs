/*
 * Reads an .xlsx zip package under fixed size and count limits and gives XML readers over its
 * parts. Open checks the file length and opens the zip. The constructor then indexes every file
 * entry by trimmed, case-insensitive name while totalling and checking the sizes the zip declares.
 * OpenXml wraps each entry's stream in a BoundedStream, which counts the bytes really inflated
 * against the same per-part and whole-package limits through a counter kept on the package.
 * ReadRelationships and ReadContentTypes turn targets and part names into the same keys the index
 * uses, and failures surface as XlsxReadException with a short reason code.
 */
using System.IO.Compression;
using System.Xml;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>A workbook that cannot be read: damaged, not a workbook, or past a read limit. Reason is a short code such as "xml:malformed".</summary>
internal sealed class XlsxReadException : Exception
{
    public XlsxReadException(string reason, string message, Exception? inner = null)
        : base(message, inner) => Reason = reason;

    /// <summary>
    /// Callers can branch on this code without parsing the message, for example "package:not-zip",
    /// "package:missing-part", "xml:malformed" or "limit:parts".
    /// </summary>
    public string Reason { get; }

    /// <summary>A read limit was passed; the reason is "limit:" and the limit's name.</summary>
    public static XlsxReadException Limit(string what, string message) => new("limit:" + what, message);
}

/// <summary>
/// The zip package of a workbook, read within <see cref="XlsxReadLimits"/>. Part names are the zip
/// entry names ("xl/workbook.xml"), compared without regard to case. Every XML reader it opens
/// shares one <see cref="NameTable"/>, so names can be compared by reference.
/// </summary>
internal sealed class XlsxPackage : IDisposable
{
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";

    private readonly ZipArchive _archive;
    /// <summary>
    /// Keys are entry names with any leading slash trimmed, so "/xl/workbook.xml" and
    /// "XL/Workbook.xml" both land on one key.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by every BoundedStream this package opens, so the whole-package limit counts bytes
    /// across all parts read, including a part opened twice.
    /// </summary>
    private long _totalBytesRead;

    private XlsxPackage(ZipArchive archive, XlsxReadLimits limits)
    {
        _archive = archive;
        Limits = limits;
        long declared = 0;
        foreach (var entry in archive.Entries)
        {
            // Names ending in a slash are folder entries with no content; they take no part in the
            // limits or the index.
            if (entry.FullName.EndsWith('/'))
            {
                continue;
            }
            // This tests the index size, so a duplicate name that TryAdd drops below does not
            // count toward MaxParts.
            if (_entries.Count >= limits.MaxParts)
            {
                throw XlsxReadException.Limit("parts", "The workbook has more parts than the allowed maximum.");
            }
            // These checks use the sizes the zip declares; BoundedStream later enforces the same
            // limits on what actually inflates.
            if (entry.Length > limits.MaxPartBytes)
            {
                throw XlsxReadException.Limit("part-bytes", "A workbook part is larger than the allowed size.");
            }
            // A part that inflates far beyond its compressed size is refused once it is big enough to matter.
            if (entry.Length > limits.CompressionRatioFloorBytes && entry.Length > (long)limits.MaxCompressionRatio * Math.Max(1, entry.CompressedLength))
            {
                // With a ratio limit of 100, a part compressed to 1,000 bytes is refused once it
                // declares more than 100,000 bytes and more than the floor. Math.Max(1, ...) keeps
                // a zero compressed length from making the bound zero.
                throw XlsxReadException.Limit("compression-ratio", "A workbook part is compressed more than the allowed ratio.");
            }
            // Every file entry adds to the total, duplicates included, even though only the first
            // of a duplicate name is kept.
            declared += entry.Length;
            if (declared > limits.MaxTotalPartBytes)
            {
                throw XlsxReadException.Limit("total-part-bytes", "The workbook's parts are larger together than the allowed size.");
            }
            // With duplicate names under the case-insensitive comparer, the first entry wins.
            _entries.TryAdd(entry.FullName.TrimStart('/'), entry);
        }
    }

    public XlsxReadLimits Limits { get; }

    /// <summary>
    /// Every reader from OpenXml uses this table, so element and attribute names read from
    /// different parts share one atomized string instance.
    /// </summary>
    public XmlNameTable NameTable { get; } = new NameTable();

    public IEnumerable<string> PartNames => _entries.Keys;

    /// <summary>Opens the package in <paramref name="stream"/>, which is disposed with the package.</summary>
    public static XlsxPackage Open(Stream stream, XlsxReadLimits limits)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(limits);
        // A stream that cannot seek has no known length, so it skips this check and relies on the
        // later part limits.
        if (stream.CanSeek && stream.Length > limits.MaxArchiveBytes)
        {
            throw XlsxReadException.Limit("archive-bytes", "The workbook file is larger than the allowed size.");
        }
        ZipArchive archive;
        try
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch (InvalidDataException exception)
        {
            // The archive was never built, so nothing else would dispose the stream; with
            // leaveOpen false, a built archive owns the stream instead.
            stream.Dispose();
            throw new XlsxReadException("package:not-zip", "The file is not an .xlsx package; it may be damaged.", exception);
        }
        try
        {
            return new XlsxPackage(archive, limits);
        }
        catch
        {
            // A limit thrown by the constructor disposes the archive, and with it the stream,
            // before the exception reaches the caller.
            archive.Dispose();
            throw;
        }
    }

    /// <summary>The folder of a part with its trailing slash ("xl/" for "xl/workbook.xml"), or "" at the root.</summary>
    public static string DirectoryOf(string part)
    {
        // "xl/worksheets/sheet1.xml" gives "xl/worksheets/" and "[Content_Types].xml" gives "".
        var slash = part.LastIndexOf('/');
        return slash < 0 ? string.Empty : part[..(slash + 1)];
    }

    public bool Contains(string part) => _entries.ContainsKey(part);

    /// <summary>
    /// A missing part gives 0. The value is what the zip declares, not what the part inflates to.
    /// </summary>
    public long DeclaredLength(string part) => _entries.TryGetValue(part, out var entry) ? entry.Length : 0;

    /// <summary>A reader over <paramref name="part"/> on the shared name table; DTDs are refused.</summary>
    public XmlReader OpenXml(string part)
    {
        if (!_entries.TryGetValue(part, out var entry))
        {
            throw new XlsxReadException("package:missing-part", "A workbook part is missing from the package; the file may be damaged.");
        }
        // Prohibit makes any DOCTYPE throw an XmlException. CloseInput lets disposing the reader
        // dispose the bounded stream and the entry stream under it.
        var settings = new XmlReaderSettings
        {
            NameTable = NameTable,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CloseInput = true,
        };
        // Every read through this reader passes through the byte counters, so an oversized part
        // fails mid-read with a limit exception.
        return XmlReader.Create(new BoundedStream(this, entry.Open()), settings);
    }

    /// <summary>Moves <paramref name="reader"/> on by one node of <paramref name="part"/>.</summary>
    public bool Read(XmlReader reader, string part) => reader.Read();

    /// <summary>
    /// Builds the exception without throwing it; the callers throw it from their catch blocks.
    /// </summary>
    public XlsxReadException XmlFailure(string part, XmlException exception) =>
        new("xml:malformed", $"The workbook part {part} is not well-formed XML (line {exception.LineNumber}); the file may be damaged.", exception);

    /// <summary>The relationships of <paramref name="part"/> ("" for the package's own), with targets made package-absolute.</summary>
    public IReadOnlyList<XlsxRelationship> ReadRelationships(string part)
    {
        // "xl/workbook.xml" gives "xl/_rels/workbook.xml.rels". The package's own part "" gives
        // "_rels/.rels", because LastIndexOf returns -1 and the slice starts at 0.
        var relsPart = DirectoryOf(part) + "_rels/" + part[(part.LastIndexOf('/') + 1)..] + ".rels";
        var result = new List<XlsxRelationship>();
        if (!Contains(relsPart))
        {
            return result;
        }
        using var reader = OpenXml(relsPart);
        try
        {
            while (Read(reader, relsPart))
            {
                // Only Relationship elements in the package relationships namespace count; other
                // nodes are skipped.
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship" || reader.NamespaceURI != RelationshipsNamespace)
                {
                    continue;
                }
                // This is checked before adding, so at most MaxMetadataItems relationships come
                // back.
                if (result.Count >= Limits.MaxMetadataItems)
                {
                    throw XlsxReadException.Limit("metadata-items", "A part declares more relationships than the allowed maximum.");
                }
                var target = reader.GetAttribute("Target") ?? string.Empty;
                // External targets such as web addresses are kept as written. Internal ones are
                // resolved against the source part's folder, and missing attributes become "".
                var external = string.Equals(reader.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase);
                result.Add(new XlsxRelationship(reader.GetAttribute("Id") ?? string.Empty, reader.GetAttribute("Type") ?? string.Empty,
                    external ? target : Resolve(DirectoryOf(part), target), external));
            }
        }
        catch (XmlException exception)
        {
            throw XmlFailure(relsPart, exception);
        }
        return result;
    }

    /// <summary>The content types: overrides by part name and defaults by extension.</summary>
    public (Dictionary<string, string> Overrides, Dictionary<string, string> Defaults) ReadContentTypes()
    {
        const string part = "[Content_Types].xml";
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Contains(part))
        {
            return (overrides, defaults);
        }
        using var reader = OpenXml(part);
        try
        {
            while (Read(reader, part))
            {
                if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != ContentTypesNamespace)
                {
                    continue;
                }
                var type = reader.GetAttribute("ContentType") ?? string.Empty;
                if (reader.LocalName == "Override" && reader.GetAttribute("PartName") is { } name)
                {
                    // "/xl/workbook.xml" becomes "xl/workbook.xml" to match the index keys; a
                    // repeated part name or extension keeps the last value read.
                    overrides[Uri.UnescapeDataString(name).TrimStart('/')] = type;
                }
                else if (reader.LocalName == "Default" && reader.GetAttribute("Extension") is { } extension)
                {
                    defaults[extension] = type;
                }
            }
        }
        catch (XmlException exception)
        {
            throw XmlFailure(part, exception);
        }
        return (overrides, defaults);
    }

    /// <summary>
    /// The archive was opened with leaveOpen false, so this also disposes the stream passed to
    /// Open.
    /// </summary>
    public void Dispose() => _archive.Dispose();

    /// <summary>Joins a relative target to its source folder; a leading slash makes it package-absolute; "." and ".." are folded.</summary>
    private static string Resolve(string directory, string target)
    {
        // Percent escapes are decoded first so the result matches the zip entry names.
        target = Uri.UnescapeDataString(target);
        // For directory "xl/" and target "../customXml/item1.xml", the path
        // "xl/../customXml/item1.xml" folds to "customXml/item1.xml". A target of "/xl/styles.xml"
        // ignores the folder and gives "xl/styles.xml".
        var path = target.StartsWith('/') ? target : directory + target;
        var segments = new List<string>();
        foreach (var segment in path.Split('/'))
        {
            // Empty segments from a leading or doubled slash are dropped along with ".", so the
            // result never starts with a slash.
            if (segment is "" or ".")
            {
                continue;
            }
            if (segment == "..")
            {
                // A ".." above the package root is dropped rather than kept.
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                continue;
            }
            segments.Add(segment);
        }
        return string.Join('/', segments);
    }

    /// <summary>Counts what a part inflates to and stops past the per-part and whole-package limits, whatever sizes the zip declares.</summary>
    private sealed class BoundedStream(XlsxPackage owner, Stream inner) : Stream
    {
        /// <summary>
        /// Bytes inflated from this one part, also reported as Position.
        /// </summary>
        private long _read;

        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

        /// <summary>
        /// Both Read overloads count, so a reader using either path is held to the same limits.
        /// </summary>
        public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));

        private int Count(int read)
        {
            _read += read;
            owner._totalBytesRead += read;
            // A part may inflate to exactly MaxPartBytes; only a byte past it throws.
            if (_read > owner.Limits.MaxPartBytes)
            {
                throw XlsxReadException.Limit("part-bytes", "A workbook part is larger than the allowed size.");
            }
            if (owner._totalBytesRead > owner.Limits.MaxTotalPartBytes)
            {
                throw XlsxReadException.Limit("total-part-bytes", "The workbook's parts are larger together than the allowed size.");
            }
            return read;
        }

        /// <summary>
        /// The wrapped entry stream is disposed here, which is how disposing an XmlReader from
        /// OpenXml releases the zip entry.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// The inflated length is not known ahead of time, so Length is not offered and callers
        /// have to read to the end.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
