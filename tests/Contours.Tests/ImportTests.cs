using System.Linq;
using System.Threading;
using CyreNia.Import;
using Xunit;

namespace CyreNia.Tests
{
    public class ImportTests
    {
        [Fact]
        public void SemicolonFileWithHeaderAndDecimalCommaReadsItsNumbers()
        {
            const string text = "Time;Head;Jaw\n0;0,5;1\n0,1;0,75;2\n0,2;1,25;3\n";
            var format = MotionFileParser.DetectText(text, ',');
            Assert.Equal(';', format.Delimiter);
            Assert.True(format.DecimalComma);
            Assert.Equal(1, format.HeaderRows);

            var table = MotionFileParser.ParseText(text, "take", format, CancellationToken.None);
            Assert.Equal(3, table.ColumnCount);
            Assert.Equal(3, table.RowCount);
            Assert.Equal(new[] { 0.5, 0.75, 1.25 }, table.Columns[1]);
            Assert.Empty(table.Errors);
        }

        [Fact]
        public void TextWithNoNumbersGivesNoRowsOfData()
        {
            const string text = "name,colour\nhead,red\njaw,blue\n";
            var format = MotionFileParser.DetectText(text, ',');
            var table = MotionFileParser.ParseText(text, null, format, CancellationToken.None);
            Assert.Equal(MotionFileParser.PastedName, table.Name);
            Assert.All(table.Columns, column => Assert.All(column, value => Assert.True(double.IsNaN(value))));
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.NotANumber && e.Text == "red");
        }

        [Fact]
        public void BadAndMissingCellsAreReportedWhereTheyStand()
        {
            var format = new MotionFormat { Delimiter = ',', HeaderRows = 1 };
            var table = MotionFileParser.ParseText("t,a,b\n0,1,2\n0.1,x\n", "take", format, CancellationToken.None);
            Assert.Equal(2, table.RowCount);
            Assert.True(double.IsNaN(table.Columns[1][1]));
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.NotANumber && e.Row == 3 && e.Column == 2);
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.Missing && e.Row == 3 && e.Column == 3);
            Assert.Equal(1, table.ErrorCounts[2]);
        }

        [Theory]
        [InlineData("0.45", false, true, 0.45)]
        [InlineData("0,45", true, true, 0.45)]
        [InlineData("0.45", true, false, 0)]
        [InlineData("1.285.43", false, false, 0)]
        [InlineData("NaN", false, false, 0)]
        public void NumbersFollowTheDecimalMark(string cell, bool decimalComma, bool parses, double expected)
        {
            double value;
            Assert.Equal(parses, MotionFileParser.TryParseNumber(cell, decimalComma, out value));
            if (parses) Assert.Equal(expected, value);
        }

        [Fact]
        public void AMillisecondTimeColumnIsResampledToTheChosenInterval()
        {
            const string text = "time_ms;Pan\n0;0\n40;1,0\n80;3,0\n";
            var format = MotionFileParser.DetectText(text, ',');
            var table = MotionFileParser.ParseText(text, "take", format, CancellationToken.None);
            var timing = new FileTiming { TimeColumn = 0 };
            timing.Units = ImportTiming.UnitsFromHeader(ImportTiming.HeaderCells(table, 0), TimeUnits.Seconds);
            Assert.Equal(TimeUnits.Milliseconds, timing.Units);

            var times = ImportTiming.Times(table, timing);
            Assert.True(times.IsValid);
            Assert.Equal(40.0, times.StepMs);
            var values = ImportTiming.Resample(times.TimesMs, table.Columns[1], new Placement(0, times.LastMs), 20, CancellationToken.None);
            Assert.Equal(new[] { 0.0, 0.5, 1.0, 2.0, 3.0 }, values);
        }

        [Fact]
        public void AnUnevenTimeColumnIsFoundAtItsRow()
        {
            const string text = "t,a\n0,1\n0.1,2\n0.2,3\n0.45,4\n0.5,5\n";
            var table = MotionFileParser.ParseText(text, "take", MotionFileParser.DetectText(text, ','), CancellationToken.None);
            var times = ImportTiming.Times(table, new FileTiming { TimeColumn = 0, Units = TimeUnits.Seconds });
            Assert.Equal(TimeProblem.Uneven, times.Problem);
            Assert.Equal(5, times.ProblemRow);
        }

        [Fact]
        public void AFileThatIsNotUtf8IsReadAsWindows1252()
        {
            string path = System.IO.Path.GetTempFileName();
            try
            {
                System.IO.File.WriteAllBytes(path, new byte[] { (byte)'T', (byte)'\xE9', (byte)'t', (byte)'e', (byte)',', (byte)'a', 10, (byte)'0', (byte)',', (byte)'1', 10 });
                var format = MotionFileParser.DetectFile(path, ',');
                var table = MotionFileParser.ParseFile(path, format, CancellationToken.None, null);
                Assert.Equal("T\u00e9te", table.HeaderName(0));
                Assert.Equal(1252, table.Format.Encoding.CodePage);
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void ColumnsMatchAxesByNameThenByEndingThenByPlace()
        {
            var matches = ColumnMatcher.Match(new[] { "Time", "left_jaw", "HEAD", "extra" }, new[] { "Head", "Jaw", "Eye" });
            Assert.Equal(MatchKind.ByPosition, matches[0].Value);
            Assert.Equal(2, matches[0].Key);
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, MatchKind>(1, MatchKind.ByName), matches[1]);
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, MatchKind>(0, MatchKind.ByName), matches[2]);
            Assert.Equal(MatchKind.Skip, matches[3].Value);
            Assert.Equal(3, matches.Where(m => m.Key >= 0).Select(m => m.Key).Distinct().Count());
        }

        [Fact]
        public void AColumnFasterThanTheMotorIsFoundWhereItJumps()
        {
            double? limit = ImportChecks.SpeedLimit(50000);
            Assert.Equal(4000.0 / 60.0, limit.Value, 9);
            Assert.Null(ImportChecks.SpeedLimit(0));
            Assert.Null(ImportChecks.TooFastAtMs(new[] { 0.0, 0.5, 1.0 }, 10, limit));
            Assert.Equal(20.0, ImportChecks.TooFastAtMs(new[] { 0.0, 0.5, 2.0 }, 10, limit));
            Assert.True(ImportChecks.EndAtDifferentTimes(new[] { 1000.0, 1100.0 }, new[] { 10, 50 }));
            Assert.False(ImportChecks.EndAtDifferentTimes(new[] { 1000.0, 1040.0 }, new[] { 10, 50 }));
        }
    }
}
