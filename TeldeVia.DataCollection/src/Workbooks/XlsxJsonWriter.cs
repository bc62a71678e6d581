using System.Buffers;
using System.Globalization;
using System.Text;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>
/// Minimal streaming JSON text writer for workbook data.
/// Produces strict RFC 8259 JSON with \u00xx escapes for control characters.
/// </summary>
internal sealed class XlsxJsonWriter : IAsyncDisposable, IDisposable
{
    private readonly StreamWriter _writer;
    private readonly Stack<bool> _hasItems = new();
    private bool _afterPropertyName;
    private bool _lineBreakPending;

    public XlsxJsonWriter(Stream output, int bufferSize = 65536)
    {
        ArgumentNullException.ThrowIfNull(output);
        _writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize, leaveOpen: true)
        {
            NewLine = "\n",
        };
    }

    public void WriteStartObject()
    {
        BeforeValue();
        _writer.Write('{');
        _hasItems.Push(false);
    }

    public void WriteEndObject()
    {
        _hasItems.Pop();
        _writer.Write('}');
    }

    public void WriteStartArray()
    {
        BeforeValue();
        _writer.Write('[');
        _hasItems.Push(false);
    }

    public void WriteEndArray()
    {
        _hasItems.Pop();
        _writer.Write(']');
    }

    public void WritePropertyName(string name)
    {
        BeforeValue();
        WriteEscaped(name);
        _writer.Write(':');
        _afterPropertyName = true;
    }

    public void WriteString(string? value)
    {
        if (value is null)
        {
            WriteNull();
            return;
        }

        BeforeValue();
        WriteEscaped(value);
    }

    /// <summary>Writes a property together with a string value.</summary>
    public void WriteString(string name, string? value)
    {
        WritePropertyName(name);
        WriteString(value);
    }

    /// <summary>
    /// Writes a string property only when the value is not null.
    /// </summary>
    public void WriteOptionalString(string name, string? value)
    {
        if (value is not null)
        {
            WriteString(name, value);
        }
    }

    public void WriteNumber(long value)
    {
        BeforeValue();
        _writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }

    public void WriteNumber(string name, long value)
    {
        WritePropertyName(name);
        WriteNumber(value);
    }

    public void WriteBoolean(string name, bool value)
    {
        WritePropertyName(name);
        BeforeValue();
        _writer.Write(value ? "true" : "false");
    }

    public void WriteNull()
    {
        BeforeValue();
        _writer.Write("null");
    }

    /// <summary>
    /// Marks that the next value or property name should start on a new line (display layout only, no semantics).
    /// </summary>
    public void BreakLineBeforeNextValue() => _lineBreakPending = true;

    public Task FlushAsync(CancellationToken cancellationToken) => _writer.FlushAsync(cancellationToken);

    public void Flush() => _writer.Flush();

    public void Dispose() => _writer.Dispose();

    public ValueTask DisposeAsync() => _writer.DisposeAsync();

    /// <summary>Standard JSON string escape, including \u00xx for control characters.</summary>
    public static string Escape(string value)
    {
        using var buffer = new StringWriter(CultureInfo.InvariantCulture);
        WriteEscaped(buffer, value);
        return buffer.ToString();
    }

    private void WriteEscaped(string value)
    {
        WriteEscaped(_writer, value);
    }

    private static void WriteEscaped(TextWriter writer, string value)
    {
        writer.Write('"');

        // Hot path: nothing needs escaping.
        if (value.AsSpan().IndexOfAny(MayNeedEscape) < 0)
        {
            writer.Write(value);
            writer.Write('"');
            return;
        }

        var chunkStart = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            string? escape = c switch
            {
                '"' => "\\\"",
                '\\' => @"\\",
                '\b' => @"\b",
                '\t' => @"\t",
                '\n' => @"\n",
                '\f' => @"\f",
                '\r' => @"\r",
                < ' ' => @"\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture),
                _ => null,
            };

            // UTF-16 supplementary characters pass through intact; lone surrogates are escaped. The
            // candidate set also holds lone surrogates, so pair members are validated before being skipped.
            if (escape is null)
            {
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    i++;
                    continue;
                }

                if (!char.IsSurrogate(c))
                {
                    continue;
                }

                escape = @"\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture);
            }

            if (i > chunkStart)
            {
                writer.Write(value.AsSpan(chunkStart, i - chunkStart));
            }

            writer.Write(escape);
            chunkStart = i + 1;
        }

        if (chunkStart < value.Length)
        {
            writer.Write(value.AsSpan(chunkStart));
        }

        writer.Write('"');
    }

    private void BeforeValue()
    {
        if (_afterPropertyName)
        {
            _afterPropertyName = false;
            return;
        }

        if (_hasItems.Count > 0)
        {
            if (_hasItems.Peek())
            {
                _writer.Write(',');
            }
            else
            {
                _hasItems.Pop();
                _hasItems.Push(true);
            }
        }

        if (_lineBreakPending)
        {
            _lineBreakPending = false;
            _writer.Write('\n');
        }
    }

    // Every character the escape routine acts on: quote, backslash, the C0 control range and the surrogate block.
    private static readonly SearchValues<char> MayNeedEscape =
        SearchValues.Create("\"\\" + new string([.. Enumerable.Range(0, 0x20).Select(code => (char)code)])
            + new string([.. Enumerable.Range(0xD800, 0x800).Select(code => (char)code)]));
}
