/*
 * Runs motor work from start to finish against connections found through
 * MotorConnection.FindMotors: loading a program until the motor reports it saved, compiling and
 * checking axis programs against the base program, linking and connecting motors through
 * ConnectionService, loading shows into motor memory, the terminal's send and receive, and
 * streaming, leaving out or stopping a show. Each test picks its own serial number from the list
 * put in the motors setting, so no two tests drive the same motor on the shared bus. Work the view
 * models post for the UI thread is queued in a ConcurrentQueue and run by the test itself, and
 * Until polls for what other threads bring about.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Communication;
using CyreNia.Model;
using CyreNia.Programming;
using CyreNia.Services;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // The stand-in's bus is one per process: the motor tests share it, one after another.
    public class MotorTests
    {
        /// <summary>
        /// Sets the motors setting before every search so FindMotors sees all ten serial numbers;
        /// Single throws unless exactly one found motor has the number asked for, and asserting
        /// Connect fails the test here rather than leaving a disconnected motor to confuse later
        /// steps.
        /// </summary>
        private static MotorConnection Motor(string serialNo)
        {
            Environment.SetEnvironmentVariable(MotorConnection.MotorsSetting, "9101,9102,9103,9104,9105,9106,9107,9108,9109,9110");
            var motor = MotorConnection.FindMotors().Single(m => m.MotorSerialNo == serialNo);
            Assert.True(motor.Connect());
            return motor;
        }

        // A project with one axis, selected.
        private static DataService OneAxis()
        {
            // A fresh DataService over the data-contract serializer; AxisNew puts one axis in its
            // selected project and the test selects it, so callers can reach it either through
            // Axes[0] or SelectedAxis.
            var data = new DataService(new DataContractSerializationService());
            data.AxisNew();
            data.SelectedAxis = data.SelectedProject.Axes[0];
            return data;
        }

        /// <summary>
        /// Polls done every 10 ms up to 500 times, about five seconds, calling meanwhile before
        /// each sleep; the last assertion checks done once more so a timeout fails the test instead
        /// of slipping through. Tests pass a meanwhile that drains posted UI work, since otherwise
        /// what they wait for would never run.
        /// </summary>
        private static void Until(Func<bool> done, Action meanwhile = null)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                if (meanwhile != null) meanwhile();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        [Fact]
        public async Task AProgramIsLoadedUntilTheMotorSaysSaved()
        {
            var link = new MotorLink(Motor("9101"));
            // Prepare turns the program text into the lines LoadAsync sends; once the load ends as
            // Saved, the link's resolution holds the K37 value from the program, here 30.
            var lines = MotorProgram.Prepare("// base program\nK37=30\nS1=100\n$1\n");
            Assert.Equal(MotorProgramOutcome.Saved, await MotorProgram.LoadAsync(link, lines, null, 5, 2000));
            Assert.Equal(30, link.Resolution.K37);
        }

        [Fact]
        public async Task AMotorThatNeverAnswersTheSaveIsNoAnswer()
        {
            var motor = Motor("9102");
            // With Answers off the motor never replies, so the load cannot end as Saved and gives
            // NoAnswer; a null link gives NotConnected straight away.
            motor.Answers = false;
            var outcome = await MotorProgram.LoadAsync(new MotorLink(motor), MotorProgram.Prepare("S1=100\n$1\n"), null, 5, 300);
            Assert.Equal(MotorProgramOutcome.NoAnswer, outcome);
            Assert.Equal(MotorProgramOutcome.NotConnected, await MotorProgram.LoadAsync(null, new[] { "S1=1" }));
        }

        [Fact]
        public void AProgramIsCompiledAndRefusedOnTheLineThatUsesTheBaseProgramsBank()
        {
            // The base program read from MotorProgram.DefaultPath is what the user's compiled
            // lines are checked against.
            string basecml = File.ReadAllText(MotorProgram.DefaultPath);
            string mine = "// wave\n#define far 1200\nB2\nP3=far\n^3\nEND\n";
            // Compiling puts the #define's value on a line of its own ahead of the code, uses that
            // name in its place in P3=far, and drops the comment line, giving the five expected
            // lines.
            IList<string> compiled = AxisProgram.CompiledLines(CmpCompiler.Compile(mine));
            Assert.Equal(new[] { "N1.1=1200", "B2", "P3=N1.1", "^3", "END" }, compiled);
            // Check returns null when nothing in the compiled lines clashes with the base program.
            Assert.Null(AxisProgram.Check(basecml, compiled, mine));

            string taken = "#define home 500\nB1\nP2=home\n^2\nEND\n";
            ProgramRefusal refusal = AxisProgram.Check(basecml, AxisProgram.CompiledLines(CmpCompiler.Compile(taken)), taken);
            Assert.Equal("B1", refusal.Statement);
            Assert.Equal(2, refusal.CodeLine);
            Assert.Throws<CompileException>(() => CmpCompiler.Compile("B2\n/* never ends"));
            Assert.Equal(new[] { "B2", "^3", "END" }, AxisProgram.CompiledLines(CmpCompiler.Compile("/* wave **/\nB2\n^3\nEND\n")));
        }

        [Fact]
        public async Task TheConnectionServiceFindsAMotorLinksItToAnAxisAndConnectsIt()
        {
            // Motor sets the motors setting and proves the motor connects; disconnecting it then
            // leaves the connecting to ConnectionService.
            Motor("9103").Disconnect();
            DataService data = OneAxis();
            Axis axis = data.SelectedProject.Axes[0];
            var told = new List<string>();
            // The second argument runs each piece of work directly with a throwaway progress, and
            // told collects the messages the service would tell the user; the test expects none.
            var service = new ConnectionService(data, (message, work) => work(new Progress<string>()), told.Add);

            // Refresh searches in the background, so Connections is read only after IsSearching
            // has gone false.
            service.Refresh();
            Until(() => !service.IsSearching);
            Connection found = service.Connections.Single(c => c.SerialNo == "9103");
            Assert.False(found.HasAxis);

            // Linking gives the axis a motor with this serial number and marks the found
            // connection as having an axis.
            service.AddConnectionInfo(axis, "9103");
            Assert.True(found.HasAxis);
            Assert.Equal("9103", axis.Motor.MotorSerialNo);
            await service.ConnectWithProgressAsync(axis);
            Assert.True(axis.IsConnected);
            Assert.Empty(told);

            // Removing the link undoes all of it: the axis loses its connection info and its
            // connection, and the connection its axis.
            service.RemoveConnectionInfo(found);
            Assert.False(axis.HasConnectionInfo || axis.IsConnected || found.HasAxis);
            service.Cleanup();
        }

        [Fact]
        public async Task AMotorConnectedOnAPoolThreadReachesTheTerminalsCommandsOnTheUiThread()
        {
            Motor("9110").Disconnect();
            DataService data = OneAxis();
            Axis axis = data.SelectedAxis;
            var told = new List<string>();
            var service = new ConnectionService(data, (message, work) => work(new Progress<string>()), told.Add);
            service.Refresh();
            Until(() => !service.IsSearching);
            service.AddConnectionInfo(axis, "9110");
            var posted = new ConcurrentQueue<Action>();
            // The terminal gets a factory that makes a MotorLink from an axis's motor, and
            // posted.Enqueue as its way onto the UI thread; nothing posted runs until the test
            // drains the queue.
            var terminal = new AxisMotorViewModel(data, null, a => a.Motor != null ? new MotorLink(a.Motor) : null,
                                                  posted.Enqueue, () => MotorProgram.DefaultPath);
            terminal.TerminalOpen = true;

            // As a WPF button refuses its command's news off its own thread.
            int ui = Environment.CurrentManagedThreadId, raised = 0;
            // Any raise on a thread other than ui throws here, so a raise made straight from the
            // connecting thread would surface as an error rather than be counted.
            terminal.SendCommand.CanExecuteChanged += (s, e) =>
            {
                if (Environment.CurrentManagedThreadId != ui) throw new InvalidOperationException("not the UI thread");
                raised++;
            };
            // Connecting may finish on a pool thread, which is why the terminal must post its
            // command update instead of raising it there.
            await service.ConnectWithProgressAsync(axis);
            Assert.Empty(told);

            // ui is set to the thread that continues after the await, and the queue is drained on
            // it, so the posted raises count as coming from the UI thread.
            ui = Environment.CurrentManagedThreadId;
            Action next;
            while (posted.TryDequeue(out next)) next();
            // raised > 0 shows the update reached the command through the posted route, and
            // CanExecute shows the terminal can now send.
            Assert.True(raised > 0 && terminal.SendCommand.CanExecute(null));
            terminal.Cleanup();
            service.Cleanup();
        }

        [Fact]
        public async Task TwoShowsAreLoadedIntoTheMotorAndOneThatDoesNotFitIsRefused()
        {
            var motor = Motor("9104");
            DataService data = OneAxis();
            Project project = data.SelectedProject;
            Axis axis = project.Axes[0];
            foreach (double[] take in new[] { new[] { 0d, 90, 180 }, new[] { 10d, 20 } })
            {
                var show = new Show(project, "Show");
                show.Profiles[0].RecordedSample.Interval = 100;
                show.Profiles[0].RecordedSample.YValues = take.ToList();
                project.Shows.Add(show);
            }
            // Two shows, with takes of three and two points, are added first; MotorLoadPlan.For
            // builds this axis's splines across all the project's shows.
            List<MotorLoadSpline> splines = MotorLoadPlan.For(project, axis);
            var percents = new ConcurrentQueue<int>();
            var progress = new Reports(percents.Enqueue);

            // The last reported percent is 100, and the motor holds one show per take with a pulse
            // per point; the first take's third point, 180, arrives as 180 times PositionMultiple,
            // rounded.
            Assert.Equal(MotorShowsOutcome.Sent, await MotorShows.LoadAsync(new MotorLink(motor), splines, progress, CancellationToken.None, 5));
            Assert.Equal(100, percents.Last());
            Assert.Equal(new[] { 3, 2 }, motor.Shows.Select(s => s.Pulses.Length));
            Assert.Equal((int)Math.Round(180 * axis.AxisProperties.PositionMultiple), motor.Shows[0].Pulses[2]);

            // One word short of what WordsNeeded says the splines take, the load is Refused and
            // the two shows already in the motor stay as they were.
            motor.ShowRoom = MotorMemory.WordsNeeded(splines) - 1;
            Assert.Equal(MotorShowsOutcome.Refused, await MotorShows.LoadAsync(new MotorLink(motor), splines, null, CancellationToken.None, 5));
            Assert.Equal(2, motor.Shows.Count);
        }

        [Fact]
        public void TheTerminalSendsATypedLineAndShowsTheMotorsAnswer()
        {
            DataService data = OneAxis();
            // The motor is put on the selected axis directly, without going through
            // ConnectionService.
            data.SelectedAxis.Motor = Motor("9105");
            var posted = new ConcurrentQueue<Action>();
            var terminal = new AxisMotorViewModel(data, null, a => a.Motor != null ? new MotorLink(a.Motor) : null,
                                                  posted.Enqueue, () => MotorProgram.DefaultPath);
            terminal.TerminalOpen = true;
            Assert.True(terminal.CanType);

            terminal.Command = "?99";
            // Send shows the typed line at once, while the motor's answer comes back on another
            // thread and is posted through the queue, so Until drains the queue as it waits for
            // both lines.
            terminal.Send();
            Action next;
            Until(() => terminal.Lines.Count >= 2, () => { while (posted.TryDequeue(out next)) next(); });
            // The typed line is shown after "> ", the answer as received, and the command box is
            // emptied once sent.
            Assert.Equal(new[] { "> ?99", "Ux.1=8" }, terminal.Lines.Select(l => l.Text));
            Assert.Equal(new[] { TerminalLineKind.Typed, TerminalLineKind.Received }, terminal.Lines.Select(l => l.Kind));
            Assert.Equal(string.Empty, terminal.Command);
            terminal.Cleanup();
        }

        [Fact]
        public void AShowStreamsItsTakesToTheMotorsFromATimeOnAndStopShowStopsThem()
        {
            var motor = Motor("9106");
            DataService data = OneAxis();
            Project project = data.SelectedProject;
            Axis axis = project.Axes[0];
            axis.Motor = motor;
            double multiple = axis.AxisProperties.PositionMultiple;
            var show = new Show(project, "Show");
            Profile profile = show.Profiles[0];
            profile.RecordedSample.Interval = 50;
            profile.RecordedSample.YValues = new List<double> { 0, 1, 2, 3 };
            var reported = new ConcurrentQueue<int>();
            // receivedStream reports each streamed point's position as it goes, queued for the
            // check after the take ends.
            motor.receivedStream += (time, position, speed, torque, id) => reported.Enqueue(position);

            // The take runs to its end on the motor, its points reported as it goes.
            show.StartShow(0, null);
            Assert.True(motor.SplineStreaming);
            Until(() => !motor.SplineStreaming);
            Assert.Equal((int)Math.Round(3 * multiple), motor.Position);
            Assert.Equal((int)Math.Round(3 * multiple), reported.Last());

            // From 300 ms on, the point editor's take in place of the profile's; Stop stops the motor there.
            var edited = new EditedTake(profile.Id, Enumerable.Range(0, 20).Select(i => (double)i).ToList(), 100);
            // From 300 ms the edited take's twenty points, 0 to 19, stream in place of the
            // profile's own.
            show.StartShow(300, edited);
            Assert.True(motor.SplineStreaming);
            // StopShow ends streaming at once; the position still holds 100 ms later and lies
            // below the last point, 19 times PositionMultiple, so the motor stopped short of the
            // end.
            show.StopShow();
            Assert.False(motor.SplineStreaming);
            int stoppedAt = motor.Position;
            Thread.Sleep(100);
            Assert.Equal(stoppedAt, motor.Position);
            Assert.True(stoppedAt < (int)Math.Round(19 * multiple));
        }

        [Fact]
        public void AnAxisTheRunLeavesOutStaysStillWhileTheOthersStream()
        {
            DataService data = OneAxis();
            Project project = data.SelectedProject;
            data.AxisNew();
            project.Axes[0].Motor = Motor("9108");
            project.Axes[1].Motor = Motor("9109");
            var show = new Show(project, "Show");
            foreach (Profile profile in show.Profiles)
            {
                profile.RecordedSample.Interval = 50;
                profile.RecordedSample.YValues = new List<double> { 0, 1, 2, 3 };
            }

            // Both axes get the same take, and the list passed to StartShow names the second axis,
            // so only the first axis's motor streams while the second stays still.
            show.StartShow(0, null, new List<Axis> { project.Axes[1] });
            Assert.True(project.Axes[0].Motor.SplineStreaming);
            Assert.False(project.Axes[1].Motor.SplineStreaming);
            show.StopShow();
        }

        [Fact]
        public void GoingToTheCursorRunsEachAxisMotorToItsTarget()
        {
            var motor = Motor("9107");
            DataService data = OneAxis();
            Axis axis = data.SelectedProject.Axes[0];
            axis.Motor = motor;
            var show = new Show(data.SelectedProject, "Show");
            axis.TargetPosition = 1.5;
            // ShowRunToPosition runs the axis to its TargetPosition, 1.5, so the motor should
            // reach 1.5 times PositionMultiple, rounded, and report StatusInPosition within
            // Until's five seconds.
            show.ShowRunToPosition();
            int target = (int)Math.Round(1.5 * axis.AxisProperties.PositionMultiple);
            Until(() => motor.Position == target && motor.Status == MotorConnection.StatusInPosition);
        }

        /// <summary>
        /// An IProgress&lt;int&gt; that calls its action on the reporting thread itself, unlike
        /// Progress&lt;T&gt;, which posts to a captured context; so every percent is in the queue
        /// by the time LoadAsync returns.
        /// </summary>
        private sealed class Reports : IProgress<int>
        {
            private readonly Action<int> report;

            internal Reports(Action<int> report)
            {
                this.report = report;
            }

            public void Report(int value)
            {
                report(value);
            }
        }
    }
}
