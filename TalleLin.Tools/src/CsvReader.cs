/*
 * Reads RFC 4180 CSV text one record at a time. Fields are split on commas and records on CRLF, LF
 * or a lone CR. A field that opens with a double quote runs to the matching closing quote, may hold
 * commas and line breaks, and writes a quote as two; it comes back with Quoted set. Blank lines
 * between records are skipped, and RecordLine is the line on which the record began.
 */
using System.Text;

namespace TalleLin.Tools;

/// <summary>CSV text as a record source; the first record is the header.</summary>
public sealed class CsvReader : IRecordSource
{
    private readonly TextReader _reader;
    private readonly StringBuilder _field = new();
    /// <summary>The line the next character is on.</summary>
    private int _line = 1;

    public CsvReader(TextReader reader)
    {
        _reader = reader;
    }

    public int RecordLine { get; private set; }

    public bool TryRead(List<CsvField> fields)
    {
        fields.Clear();
        int c = _reader.Read();
        while (c is '\r' or '\n')
        {
            EndLine(c);
            c = _reader.Read();
        }
        if (c < 0)
        {
            return false;
        }
        RecordLine = _line;
        while (true)
        {
            _field.Clear();
            bool quoted = c == '"';
            if (quoted)
            {
                // Inside quotes everything is text until a quote that is not doubled. A missing
                // closing quote takes the rest of the input as the field.
                while ((c = _reader.Read()) >= 0)
                {
                    if (c == '"')
                    {
                        if (_reader.Peek() != '"')
                        {
                            c = _reader.Read();
                            break;
                        }
                        _reader.Read();
                    }
                    else if (c == '\n' || (c == '\r' && _reader.Peek() != '\n'))
                    {
                        _line++;
                    }
                    _field.Append((char)c);
                }
            }
            // An unquoted field, or stray text after a closing quote, runs to the next comma or
            // line end.
            while (c >= 0 && c != ',' && c != '\r' && c != '\n')
            {
                _field.Append((char)c);
                c = _reader.Read();
            }
            fields.Add(new CsvField(_field.ToString(), quoted));
            if (c != ',')
            {
                break;
            }
            c = _reader.Read();
        }
        if (c >= 0)
        {
            EndLine(c);
        }
        return true;
    }

    public void Dispose() => _reader.Dispose();

    /// <summary>Counts the line that <paramref name="c"/> ends, taking the LF of a CRLF with it.</summary>
    private void EndLine(int c)
    {
        if (c == '\r' && _reader.Peek() == '\n')
        {
            _reader.Read();
        }
        _line++;
    }
}
