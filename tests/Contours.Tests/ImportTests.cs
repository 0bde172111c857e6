/*
 * Exercises the import path from text to show. MotionFileParser guesses the delimiter, decimal
 * mark, header rows and encoding, then parses the cells into columns and records an error for each
 * bad cell. ImportTiming reads a time column and resamples the values onto a fixed interval.
 * ColumnMatcher pairs columns with axes, ImportWriter writes tracks into shows, and
 * ImportViewModel runs the whole import as steps. ImportChecks flags columns that a motor could
 * not follow. Projects come from a DataService given a set number of new axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyreNia.Import;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Import;
using Xunit;

namespace CyreNia.Tests
{
    public class ImportTests
    {
        [Fact]
        public void SemicolonFileWithHeaderAndDecimalCommaReadsItsNumbers()
        {
            // Semicolons split the cells and commas are decimal marks. The first row is words, so
            // it counts as a header.
            const string text = "Time;Head;Jaw\n0;0,5;1\n0,1;0,75;2\n0,2;1,25;3\n";
            var format = MotionFileParser.DetectText(text, ',');
            Assert.Equal(';', format.Delimiter);
            Assert.True(format.DecimalComma);
            Assert.Equal(1, format.HeaderRows);

            var table = MotionFileParser.ParseText(text, "take", format, CancellationToken.None);
            Assert.Equal(3, table.ColumnCount);
            Assert.Equal(3, table.RowCount);
            // Column 1 is Head. With the header row dropped it keeps the three data rows, and
            // their decimal commas read as points.
            Assert.Equal(new[] { 0.5, 0.75, 1.25 }, table.Columns[1]);
            Assert.Empty(table.Errors);
        }

        [Fact]
        public void TextWithNoNumbersGivesNoRowsOfData()
        {
            const string text = "name,colour\nhead,red\njaw,blue\n";
            var format = MotionFileParser.DetectText(text, ',');
            // A null name makes the table take the parser's name for pasted text. No cell below
            // the header is a number, so every data cell comes back NaN and each bad cell is
            // logged with its text.
            var table = MotionFileParser.ParseText(text, null, format, CancellationToken.None);
            Assert.Equal(MotionFileParser.PastedName, table.Name);
            Assert.All(table.Columns, column => Assert.All(column, value => Assert.True(double.IsNaN(value))));
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.NotANumber && e.Text == "red");
        }

        [Fact]
        public void BadAndMissingCellsAreReportedWhereTheyStand()
        {
            // The format is given outright here, not detected: commas split the cells and one
            // header row is skipped.
            var format = new MotionFormat { Delimiter = ',', HeaderRows = 1 };
            // Error rows and columns count from 1 over the whole text, header included, so the x
            // on the third line is row 3, column 2. Columns[1][1] instead indexes from 0 over data
            // rows only. The short last line has no third cell, which is reported as Missing.
            var table = MotionFileParser.ParseText("t,a,b\n0,1,2\n0.1,x\n", "take", format, CancellationToken.None);
            Assert.Equal(2, table.RowCount);
            Assert.True(double.IsNaN(table.Columns[1][1]));
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.NotANumber && e.Row == 3 && e.Column == 2);
            Assert.Contains(table.Errors, e => e.Kind == ImportErrorKind.Missing && e.Row == 3 && e.Column == 3);
            Assert.Equal(1, table.ErrorCounts[2]);
        }

        /// <summary>
        /// Only the chosen decimal mark is accepted. A point fails when commas are expected, a cell
        /// with two points fails, and the text NaN is refused.
        /// </summary>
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
            // The header time_ms moves UnitsFromHeader to milliseconds over the seconds passed as
            // default. The samples sit 40 ms apart.
            const string text = "time_ms;Pan\n0;0\n40;1,0\n80;3,0\n";
            var format = MotionFileParser.DetectText(text, ',');
            var table = MotionFileParser.ParseText(text, "take", format, CancellationToken.None);
            var timing = new FileTiming { TimeColumn = 0 };
            timing.Units = ImportTiming.UnitsFromHeader(ImportTiming.HeaderCells(table, 0), TimeUnits.Seconds);
            Assert.Equal(TimeUnits.Milliseconds, timing.Units);

            var times = ImportTiming.Times(table, timing);
            Assert.True(times.IsValid);
            Assert.Equal(40.0, times.StepMs);
            // Resampling the 40 ms steps onto 20 ms from 0 to 80 ms gives five points. The new
            // points at 20 and 60 ms fall halfway: 0.5 between 0 and 1, and 2.0 between 1 and 3.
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
                // The byte 0xE9 on its own is not valid UTF-8, so the file is read as code page
                // 1252, where it stands for é.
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
            // HEAD matches Head despite its case, and left_jaw matches Jaw by its ending; both
            // count as ByName. Time then gets Eye, the axis left over, by position. extra finds no
            // axis and is skipped, and no axis is used twice.
            var matches = ColumnMatcher.Match(new[] { "Time", "left_jaw", "HEAD", "extra" }, new[] { "Head", "Jaw", "Eye" });
            Assert.Equal(MatchKind.ByPosition, matches[0].Value);
            Assert.Equal(2, matches[0].Key);
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, MatchKind>(1, MatchKind.ByName), matches[1]);
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, MatchKind>(0, MatchKind.ByName), matches[2]);
            Assert.Equal(MatchKind.Skip, matches[3].Value);
            Assert.Equal(3, matches.Where(m => m.Key >= 0).Select(m => m.Key).Distinct().Count());

            // Pan and Tilt find their axes wherever they stand; what is left goes to the axis left, by position.
            matches = ColumnMatcher.Match(new[] { "Tilt", "Pan", "Jaw open" }, new[] { "Pan", "Tilt", "Mouth" });
            // Pan and Tilt cross over to axes 1 and 0. Jaw open matches nothing by name and takes
            // Mouth, axis 2.
            Assert.Equal(new[] { 1, 0, 2 }, matches.Select(m => m.Key));
            Assert.Equal(new[] { MatchKind.ByName, MatchKind.ByName, MatchKind.ByPosition }, matches.Select(m => m.Value));
        }

        /// <summary>
        /// Gives a DataService whose selected project has count new axes, each added by AxisNew.
        /// </summary>
        private static DataService ProjectWithAxes(int count)
        {
            var data = new DataService(new DataContractSerializationService());
            for (int i = 0; i < count; i++)
                data.AxisNew();
            return data;
        }

        private static ImportedTrack Track(params double[] values)
        {
            // A track sampled every 20 ms, placed from 0 to the time of its last value; three
            // values span 0 to 40 ms.
            return new ImportedTrack(20, values, new Placement(0, (values.Length - 1) * 20));
        }

        [Fact]
        public void ANewShowHasEveryAxisAndTheSelectedShowLosesOnlyTheMappedTakes()
        {
            Project project = ProjectWithAxes(3).SelectedProject;
            Guid pan = project.Axes[0].Id, tilt = project.Axes[1].Id, jaw = project.Axes[2].Id;

            // Only Tilt gets a track, yet the new show has a profile for each axis, in project
            // order, and Pan's stays empty.
            Show created = ImportWriter.NewShow(project, "Wave", new Dictionary<Guid, ImportedTrack> { { tilt, Track(1, 2, 3) } });
            Assert.Equal("Wave", created.Name);
            Assert.Equal(project.Axes.Select(a => a.Id), created.Profiles.Select(p => p.AxisId));
            Assert.Equal(new[] { 1.0, 2, 3 }, created.Profiles[1].RecordedSample.YValues);
            Assert.Equal(20, created.Profiles[1].RecordedSample.Interval);
            Assert.Equal(0, created.Profiles[0].RecordedSample.Count);

            var tracks = new Dictionary<Guid, ImportedTrack> { { pan, Track(5, 6) }, { jaw, Track(7, 8, 9, 10) } };
            // ReplacesTakes is true only when one of the given axes already holds a take. Tilt has
            // one; Pan and Jaw have none yet.
            Assert.True(ImportWriter.ReplacesTakes(created, tracks.Keys.Concat(new[] { tilt })));
            Assert.False(ImportWriter.ReplacesTakes(created, tracks.Keys));
            // WriteAll writes only the axes in the dictionary, so Tilt's take from NewShow stays
            // as it was.
            ImportWriter.WriteAll(created, tracks);
            Assert.Equal(new[] { 5.0, 6 }, created.Profiles[0].RecordedSample.YValues);
            Assert.Equal(new[] { 1.0, 2, 3 }, created.Profiles[1].RecordedSample.YValues);
            Assert.Equal(new[] { 7.0, 8, 9, 10 }, created.Profiles[2].RecordedSample.YValues);
        }

        [Fact]
        public void NewUnitsOnTheFirstFileReachTheFilesTiedToIt()
        {
            var import = new ImportViewModel(ProjectWithAxes(0), null, null, null, null) { RunInBackground = false };
            import.PasteText("t,a\n0,1\n0.02,2\n0.04,3\n");
            import.PasteText("t,b\n0,4\n0.02,5\n0.04,6\n");
            // The two pasted files start tied together. In seconds, their steps of 0.02 give an
            // ImportAtMs of 20.
            Assert.True(import.SameForAll);
            Assert.Equal(20, import.Files[1].ImportAtMs);

            import.Files[0].Units = ImportFileViewModel.UnitChoices.First(c => c.Value == TimeUnits.Milliseconds);
            // While SameForAll holds, a change to the first file's units reaches the second file.
            // Its ImportAtMs moves off 20 along with the first file's.
            Assert.Equal(TimeUnits.Milliseconds, import.Files[1].Units.Value);
            Assert.Equal(import.Files[0].ImportAtMs, import.Files[1].ImportAtMs);
            Assert.NotEqual(20, import.Files[1].ImportAtMs);
        }

        [Fact]
        public void AFileWithNoNumbersIsRefusedWithItsReasonAndNothingIsWritten()
        {
            DataService data = ProjectWithAxes(2);
            Project project = data.SelectedProject;
            // A fresh name in the temp folder keeps separate test runs from meeting each other's
            // files.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "contours-" + Guid.NewGuid() + ".csv");
            System.IO.File.WriteAllText(path, "name,colour\nhead,red\njaw,blue\n");
            try
            {
                var import = new ImportViewModel(data, null, null, null, null) { RunInBackground = false };
                import.AddPaths(new[] { path });

                // The file is still listed, with a time problem and a message, even though none of
                // its cells is a number.
                ImportFileViewModel file = Assert.Single(import.Files);
                Assert.True(file.HasTimeProblem);
                Assert.NotEmpty(file.ProblemMessage);
                // Its one mapped column shows the time error as its check, and importing stays
                // off.
                ImportColumnViewModel column = Assert.Single(import.Columns);
                Assert.True(column.IsMapped);
                Assert.Equal(CheckKind.Error, column.CheckKind);
                Assert.Equal(UIStrings.ImportCheckTimeError, column.CheckText);
                Assert.False(import.CanImport);
                import.NextCommand.Execute(null);
                // Next moves on to the Time step and stops there; with the time problem it cannot
                // go further.
                Assert.Equal(ImportStep.Time, import.Step);
                Assert.False(import.NextCommand.CanExecute(null));

                import.ImportCommand.Execute(null);
                // Import is refused: no show is added to the project and ImportedShow stays null.
                Assert.Empty(project.Shows);
                Assert.Null(import.ImportedShow);
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void AColumnFasterThanTheMotorIsFoundWhereItJumps()
        {
            double? limit = ImportChecks.SpeedLimit(50000);
            Assert.Equal(4000.0 / 60.0, limit.Value, 9);
            // A zero input gives no limit at all.
            Assert.Null(ImportChecks.SpeedLimit(0));
            Assert.Null(ImportChecks.TooFastAtMs(new[] { 0.0, 0.5, 1.0 }, 10, limit));
            // With 10 ms steps, a step of 0.5 stays under the limit, but the jump of 1.5 from 0.5
            // to 2.0 does not. The jump is reported at its time: sample 2 × 10 ms = 20.
            Assert.Equal(20.0, ImportChecks.TooFastAtMs(new[] { 0.0, 0.5, 2.0 }, 10, limit));
            // Ends 100 ms apart count as different with steps of 10 and 50 ms; ends 40 ms apart do
            // not.
            Assert.True(ImportChecks.EndAtDifferentTimes(new[] { 1000.0, 1100.0 }, new[] { 10, 50 }));
            Assert.False(ImportChecks.EndAtDifferentTimes(new[] { 1000.0, 1040.0 }, new[] { 10, 50 }));
        }
    }
}
