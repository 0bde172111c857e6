using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CsvHelper;
using CsvHelper.Configuration;

namespace CyreNia.Import
{
    // One file's job is to turn bytes into table. It knows nothing about axes, motors or tracks.
    // It never throws for content it didn't expect: every bad cell becomes an error with its row
    // and remembered, up to a cap, and every column keeps the same length by becoming NaN.
    public static class MotionFileParser
    {
        // The delimiters tried, in this order.
        static readonly char[] Candidates = new char[] { '\t', ';', ',' };

        /// <summary>
        /// This is the most lines read for detection; the parse itself reads everything.
        /// </summary>
        public const int SampleLines = 50;
        /// <summary>
        /// Rows, header and data alike, are kept raw for the preview.
        /// </summary>
        public const int FirstRowsKept = 20;
        /// <summary>
        /// Errors listed in full; the per-column counts and first errors go on past this.
        /// </summary>
        public const int ErrorsKept = 200;
        public const string PastedName = "Pasted data";
        /// <summary>
        /// Data rows between cancellation checks and progress reports.
        /// </summary>
        const int RowsPerCheck = 4096;

        // Windows-1252, the fallback for files that are not UTF-8, is a code page .NET offers only
        // once its provider is registered.
        static MotionFileParser()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // --------------------------------------------------------------------------------------
        // Layout detection, from the first fifty lines, which must never be most of a large file.

        public static MotionFormat DetectFile(string path, char fallbackDelimiter)
        {
            Encoding encoding;
            // The encoding the sample was read with, byte order mark or fallback included, goes
            // with the format so the parse reads the same way.
            var format = Detect(ReadFirstLines(path, SampleLines, out encoding), fallbackDelimiter);
            format.Encoding = encoding;
            return format;
        }

        public static MotionFormat DetectText(string text, char fallbackDelimiter)
        {
            var lines = new List<string>();
            // Null text reads as empty.
            using (var reader = new StringReader(text ?? string.Empty))
            {
                string line;
                while (lines.Count < SampleLines && (line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            return Detect(lines, fallbackDelimiter);
        }

        internal static MotionFormat Detect(IList<string> lines, char fallbackDelimiter)
        {
            var text = string.Join("\n", lines);
            var format = new MotionFormat();
            List<string[]> records = null;

            // The second half of the sample, not the first: files often open with a header block.
            foreach (var candidate in Candidates)
            {
                var read = ReadRecords(text, candidate);
                if (read.Count == 0) continue;
                // One record is its own second half; three leave the last two. Tab is tried before
                // semicolon, so "1,5;2,5" is taken as semicolon-delimited.
                var rest = read.Skip(read.Count / 2).ToList();
                if (rest.All(r => r.Length > 1))
                {
                    format.Delimiter = candidate;
                    records = read;
                    break;
                }
            }
            if (records == null)
            {
                // Only a semicolon or tab fallback is honoured; anything else becomes a comma.
                format.Delimiter = fallbackDelimiter == ';' || fallbackDelimiter == '\t'
                    ? fallbackDelimiter : ',';
                format.DelimiterDetected = false;
                records = ReadRecords(text, format.Delimiter);
            }

            // "0.45" under a comma delimiter is one column; under a semicolon delimiter it is the
            // same number written the European way. Read both ways and look at what parses.
            if (format.Delimiter != ',')
            {
                var dot = 0;
                var comma = 0;
                double ignored;
                foreach (var cell in records.SelectMany(r => r))
                {
                    if (cell.IndexOf('.') >= 0 && TryParseNumber(cell, false, out ignored))
                        dot++;
                    else if (cell.IndexOf(',') >= 0 && TryParseNumber(cell, true, out ignored))
                        comma++;
                }
                // A decimal comma needs at least one comma number and no dot number; a file of
                // whole numbers keeps the dot.
                format.DecimalComma = comma > 0 && dot == 0;
            }

            // Everything before the first record that is all numbers, so an odd file with mess at
            // line 40 still reads; the preview shows what these lines were.
            int first = records.FindIndex(r => IsNumberRow(r, format.DecimalComma));
            // HeaderRows counts non-blank records, as Parse does. With no all-number record the
            // first record is taken as the header; an empty sample has none.
            format.HeaderRows = first >= 0 ? first : Math.Min(1, records.Count);
            return format;
        }

        // --------------------------------------------------------------------------------------
        // Parsing. Cancellable and reporting a fraction, so a background thread can do it.

        public static MotionTable ParseFile(string path, MotionFormat format, CancellationToken token,
            IProgress<double> progress)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var used = format.Clone();
            // Strict UTF-8 comes first, so a file that isn't UTF-8 fails with an exception and is
            // read again below.
            if (used.Encoding == null) used.Encoding = StrictUtf8();
            try
            {
                return ParseStream(path, name, used, token, progress);
            }
            catch (Exception ex) when (IsDecodingError(ex))
            {
                // A file that is not valid UTF-8 is read again as Windows-1252.
                used.Encoding = Encoding.GetEncoding(1252);
                // The retry starts again from the first byte, so progress may fall back. A
                // decoding error here is not caught.
                return ParseStream(path, name, used, token, progress);
            }
        }

        static bool IsDecodingError(Exception ex)
        {
            // A decoding error can arrive wrapped in another exception, so the whole
            // InnerException chain is searched.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is DecoderFallbackException) return true;
            return false;
        }

        public static MotionTable ParseText(string text, string name, MotionFormat format, CancellationToken token)
        {
            using (var reader = new StringReader(text ?? string.Empty))
                return Parse(reader, name ?? PastedName, null, format.Clone(), token, null, null);
        }

        // "0.45", or "0,45" under a decimal comma, and no thousands separators: "1.285.43" is
        // rejected by the floating-point parse.
        public static bool TryParseNumber(string cell, bool decimalComma, out double value)
        {
            value = 0;
            if (cell == null) return false;
            var text = cell.Trim();
            if (decimalComma)
            {
                // Under a decimal comma a dot makes the cell unreadable, so "1.5" isn't read as
                // 1.5 where commas mark decimals.
                if (text.IndexOf('.') >= 0) return false;
                text = text.Replace(',', '.');
            }
            // Text such as "NaN" or "Infinity" is rejected, so NaN in a column only ever means a
            // blank or unreadable cell.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        // --------------------------------------------------------------------------------------

        static MotionTable ParseStream(string path, string name, MotionFormat format,
            CancellationToken token, IProgress<double> progress)
        {
            // FileShare.ReadWrite lets a file that another program still has open for writing be
            // read. A byte order mark overrides the encoding passed to the reader.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, format.Encoding, true))
            {
                // Read the preamble now so CurrentEncoding says what was actually used.
                reader.Peek();
                format.Encoding = reader.CurrentEncoding;
                // The length is at least 1, so an empty file doesn't divide by zero. The stream's
                // position runs ahead of the parser by the reader's buffer, hence the cap at 1.
                var length = Math.Max(1L, stream.Length);
                Func<double> fraction = () => Math.Min(1.0, (double)stream.Position / length);
                return Parse(reader, name, path, format, token, progress, fraction);
            }
        }

        static MotionTable Parse(TextReader reader, string name, string path, MotionFormat format,
            CancellationToken token, IProgress<double> progress, Func<double> fraction)
        {
            var header = new List<string[]>();
            var columns = new List<List<double>>();
            var rowNumbers = new List<int>();
            var firstRows = new List<RawRow>();
            var errors = new List<ImportError>();
            var errorCounts = new List<int>();
            var firstErrors = new List<ImportError>();
            int read = 0;
            using (var parser = new CsvParser(reader, Configuration(format.Delimiter)))
            {
                while (parser.Read())
                {
                    var cells = parser.Record;
                    // All-blank records are neither counted nor kept, the rule ReadRecords
                    // follows, so HeaderRows from detection lines up with this count.
                    if (cells.All(string.IsNullOrWhiteSpace)) continue;
                    read++;
                    bool isHeader = read <= format.HeaderRows;
                    if (firstRows.Count < FirstRowsKept)
                        firstRows.Add(new RawRow(parser.Row, cells, isHeader));
                    if (isHeader)
                    {
                        // Header cells are kept trimmed.
                        header.Add(cells.Select(c => c.Trim()).ToArray());
                        continue;
                    }

                    if (columns.Count == 0)
                    {
                        // Width from the header if any, else the first data row: a table whose
                        // first row is short still keeps its trailing columns as NaN cells.
                        int width = header.Count > 0 ? LastNonBlank(header[header.Count - 1]) + 1 : 0;
                        AddColumns(columns, errorCounts, firstErrors, Math.Max(width, LastNonBlank(cells) + 1), 0);
                    }
                    else if (LastNonBlank(cells) >= columns.Count)
                    {
                        // A row wider than everything before it: the earlier rows get NaN rather
                        // than the columns growing out of step.
                        AddColumns(columns, errorCounts, firstErrors, LastNonBlank(cells) + 1, rowNumbers.Count);
                    }

                    // Errors and RowNumbers carry the parser's row number, not the index among
                    // data rows.
                    int rowNumber = parser.Row;
                    // Every column gets exactly one value per data row, so all columns stay as
                    // long as rowNumbers. Cells past the table's width are ignored, which happens
                    // only when they are blank.
                    for (int c = 0; c < columns.Count; c++)
                    {
                        double value;
                        // A row shorter than the table gives NaN with a Missing error.
                        if (c >= cells.Length)
                        {
                            value = double.NaN;
                            AddError(new ImportError(rowNumber, c + 1, ImportErrorKind.Missing, string.Empty),
                                errors, errorCounts, firstErrors);
                        }
                        else if (string.IsNullOrWhiteSpace(cells[c]))
                        {
                            // A blank cell is NaN without an error.
                            value = double.NaN;
                        }
                        else if (!TryParseNumber(cells[c], format.DecimalComma, out value))
                        {
                            // The error keeps the trimmed text that failed to parse.
                            value = double.NaN;
                            AddError(new ImportError(rowNumber, c + 1, ImportErrorKind.NotANumber, cells[c].Trim()),
                                errors, errorCounts, firstErrors);
                        }
                        columns[c].Add(value);
                    }
                    rowNumbers.Add(rowNumber);

                    if (rowNumbers.Count % RowsPerCheck == 0)
                    {
                        token.ThrowIfCancellationRequested();
                        if (progress != null && fraction != null) progress.Report(fraction());
                    }
                }
            }
            // Checked once more after the last row, so a late cancel still throws instead of
            // returning a table.
            token.ThrowIfCancellationRequested();
            // 1 is reported even when no fraction was given.
            if (progress != null) progress.Report(1);
            return new MotionTable(name, path, format, header,
                columns.Select(c => c.ToArray()).ToArray(), rowNumbers.ToArray(),
                firstRows, errors, errorCounts.ToArray(), firstErrors.ToArray());
        }

        /// <summary>
        /// A new column starts with blankRows NaNs, one per data row already read, and no errors
        /// for them. errorCounts and firstErrors grow alongside it, one entry per column.
        /// </summary>
        static void AddColumns(List<List<double>> columns, List<int> errorCounts,
            List<ImportError> firstErrors, int count, int blankRows)
        {
            while (columns.Count < count)
            {
                var column = new List<double>(Math.Max(16, blankRows));
                for (int i = 0; i < blankRows; i++) column.Add(double.NaN);
                columns.Add(column);
                errorCounts.Add(0);
                firstErrors.Add(null);
            }
        }

        static void AddError(ImportError error, List<ImportError> errors, List<int> errorCounts,
            List<ImportError> firstErrors)
        {
            // Columns in errors are 1-based.
            int column = error.Column - 1;
            errorCounts[column]++;
            if (firstErrors[column] == null) firstErrors[column] = error;
            // Every error is counted; only the first ErrorsKept are listed.
            if (errors.Count < ErrorsKept) errors.Add(error);
        }

        static int LastNonBlank(string[] cells)
        {
            for (int i = cells.Length - 1; i >= 0; i--)
                if (!string.IsNullOrWhiteSpace(cells[i])) return i;
            // Returns -1 for an all-blank row, so it adds no width.
            return -1;
        }

        static bool IsNumberRow(string[] record, bool decimalComma)
        {
            bool any = false;
            foreach (var cell in record)
            {
                if (string.IsNullOrWhiteSpace(cell)) continue;
                double ignored;
                if (!TryParseNumber(cell, decimalComma, out ignored)) return false;
                any = true;
            }
            // A row of blanks alone is not a number row.
            return any;
        }

        static List<string[]> ReadRecords(string text, char delimiter)
        {
            var records = new List<string[]>();
            using (var parser = new CsvParser(new StringReader(text), Configuration(delimiter)))
                while (parser.Read())
                {
                    var record = parser.Record;
                    if (!record.All(string.IsNullOrWhiteSpace)) records.Add(record);
                }
            return records;
        }

        static CsvConfiguration Configuration(char delimiter)
        {
            // Lines starting with '#' are comments in both detection and parsing. BadDataFound
            // null lets malformed quoting through instead of throwing.
            return new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                AllowComments = true,
                Comment = '#',
                IgnoreBlankLines = true,
                BadDataFound = null
            };
        }

        // On .NET Framework a UTF8Encoding with throwOnInvalid false replaces bad bytes silently,
        // which is how data arrives quietly wrong; with it true, a bad byte is an exception the
        // caller answers with the Windows-1252 reading.
        static Encoding StrictUtf8() { return new UTF8Encoding(false, true); }

        static List<string> ReadFirstLines(string path, int count, out Encoding encoding)
        {
            try
            {
                return ReadFirstLines(path, count, StrictUtf8(), out encoding);
            }
            catch (Exception ex) when (IsDecodingError(ex))
            {
                // This is the same fallback as ParseFile, for the sample lines.
                return ReadFirstLines(path, count, Encoding.GetEncoding(1252), out encoding);
            }
        }

        static List<string> ReadFirstLines(string path, int count, Encoding asked, out Encoding encoding)
        {
            var lines = new List<string>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, asked, true))
            {
                // Peek reads the preamble so CurrentEncoding reflects a byte order mark.
                reader.Peek();
                encoding = reader.CurrentEncoding;
                string line;
                while (lines.Count < count && (line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            return lines;
        }
    }
}
