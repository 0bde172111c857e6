using System.Collections.Generic;
using System.Linq;

namespace CyreNia.Import
{
    /// <summary>
    /// One place in the file the parser could not use.
    /// </summary>
    public sealed class ImportError
    {
        public ImportError(int row, int column, ImportErrorKind kind, string text)
        {
            Row = row;
            Column = column;
            Kind = kind;
            Text = text;
        }

        /// <summary>1-based, and counting from the top of the file.</summary>
        public int Row { get; private set; }

        /// <summary>0-based.</summary>
        public int Column { get; private set; }

        public ImportErrorKind Kind { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>One line of the file as written, before anything was decided about it.</summary>
    public sealed class RawRow
    {
        public RawRow(int row, string[] cells, bool isHeader)
        {
            Row = row;
            Cells = cells;
            IsHeader = isHeader;
        }

        /// <summary>1-based.</summary>
        public int Row { get; private set; }

        public string[] Cells { get; private set; }

        /// <summary>True for the lines that were not parsed, so the table shows them separately.</summary>
        public bool IsHeader { get; private set; }
    }

    /// <summary>
    /// A file read to the end: the columns, and the rows that could not be used.
    /// </summary>
    public sealed class MotionTable
    {
        /// <summary>
        /// Internal, so tables are made only inside this assembly. Lists and arrays are stored as
        /// given, not copied.
        /// </summary>
        internal MotionTable(
            string name, string path, MotionFormat format,
            List<string[]> headerRows, double[][] columns, int[] rowNumbers,
            List<RawRow> firstRows, List<ImportError> errors, int[] errorCounts,
            ImportError[] firstErrors)
        {
            Name = name;
            Path = path;
            Format = format;
            HeaderRows = headerRows;
            Columns = columns;
            RowNumbers = rowNumbers;
            FirstRows = firstRows;
            Errors = errors;
            ErrorCounts = errorCounts;
            FirstErrors = firstErrors;
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
        public MotionFormat Format { get; private set; }

        /// <summary>The rows held back as the header.</summary>
        public IReadOnlyList<string[]> HeaderRows { get; private set; }

        /// <summary>One array per column.</summary>
        public double[][] Columns { get; private set; }

        /// <summary>
        /// RowCount is read from this array, so it needs one entry per data row.
        /// </summary>
        public int[] RowNumbers { get; private set; }
        public int ColumnCount { get { return Columns.Length; } }
        public int RowCount { get { return RowNumbers.Length; } }

        /// <summary>The first rows as written, for showing before any of it is parsed.</summary>
        public IReadOnlyList<RawRow> FirstRows { get; private set; }

        public IReadOnlyList<ImportError> Errors { get; private set; }
        public int[] ErrorCounts { get; private set; }
        public ImportError[] FirstErrors { get; private set; }

        /// <summary>The last header row's name for a column, if that row named it.</summary>
        public string HeaderName(int column)
        {
            // Only the last header row names columns; any rows above it are ignored here.
            if (HeaderRows.Count == 0)
                return null;

            var row = HeaderRows[HeaderRows.Count - 1];
            // A column beyond the end of a short header row has no name, the same as a negative
            // index.
            if (column < 0 || column >= row.Length)
                return null;

            // A blank cell counts as no name, so callers see null and never whitespace.
            return string.IsNullOrWhiteSpace(row[column]) ? null : row[column];
        }
    }
}
