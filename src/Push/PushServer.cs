using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CyreNia.Model;
using CyreNia.ViewModel;

namespace CyreNia.Push {
    /// <summary>One motor's link, status and position, as a tool reads them.</summary>
    public sealed class PushMotor {
        /// <summary>The motor's serial number; blank is no motor linked.</summary>
        public string Serial { get; set; }
        /// <summary>
        /// Only whether the axis reports its motor connected; Enabled also needs its status.
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>It is connected and its status counts as enabled.</summary>
        public bool Enabled { get; set; }

        /// <summary>Where it is now, in the axis's unit.</summary>
        public double Position { get; set; }

        /// <summary>The motor is known to hold no Contours program.</summary>
        public bool NoProgram { get; set; }

        /// <summary>The axis's motor.</summary>
        public static PushMotor Of(Axis axis) {
            // A null axis gives a blank motor: no serial, not connected, not enabled, at 0.
            // Callers then read it as "no motor is linked".
            if (axis == null) {
                return new PushMotor();
            }
            var link = new PushMotor { Serial = axis.SerialNo, Connected = axis.IsConnected };
            // Enabled requires the connection too, so a disconnected motor's last status never
            // counts as enabled.
            link.Enabled = axis.IsConnected && StartReadiness.IsEnabled(axis.Status);
            // The unrounded position, so distances and the near-start test don't depend on how
            // many decimals the axis shows.
            link.Position = axis.UnroundedPosition;
            link.NoProgram = axis.HasProgram == false;
            return link;
        }
    }

    /// <summary>
    /// One axis a show from run_show plays on: its motor's state, where the take starts it, and how far its motor is from there in the axis's own unit.
    /// </summary>
    public sealed class RunAxis {
        /// <summary>
        /// Only the axis is set here; For fills in the rest. Name reads through Axis, so Axis must
        /// not be null, and For makes entries only for profiles that have one.
        /// </summary>
        public RunAxis(Axis axis) {
            Axis = axis;
        }

        public Axis Axis { get; private set; }
        public string Name { get { return Axis.Name; } }

        /// <summary>The motor can run it: linked, connected, and not known to lack a Contours program.</summary>
        public bool Plays { get; set; }

        /// <summary>Why it won't play.</summary>
        public string WhyNot { get; set; }

        /// <summary>Where the take starts it.</summary>
        public double Start { get; set; }

        /// <summary>
        /// The take's start minus the motor's position, in the axis's unit and signed. Start 120
        /// with the motor at 100 gives 20. Set only when Plays.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>The motor isn't near the take's start: it moves there first.</summary>
        public bool Away { get; set; }

        /// <summary>Its motor isn't enabled.</summary>
        public bool Disabled { get; set; }

        /// <summary>How long its motor takes to move to the start at the axis's Run To speed and acceleration.</summary>
        public TimeSpan MoveTime { get; set; }

        /// <summary>
        /// The show's axes that have takes, each once, with its motor's state and its distance from the take's position at fromMs.
        /// </summary>
        public static List<RunAxis> For(Show show, int fromMs, Func<Axis, PushMotor> motorOf) {
            var axes = new List<RunAxis>();
            foreach (Profile profile in show.Profiles) {
                // Profiles without an axis or without data are skipped. The duplicate test
                // compares axis ids, so when two profiles share an axis, the first in
                // show.Profiles wins.
                if (profile.Axis == null || !profile.HasData() || axes.Any(a => a.Axis.Id == profile.Axis.Id)) {
                    continue;
                }
                var entry = new RunAxis(profile.Axis);
                // The entry is added before the checks, so an axis that won't play is still listed
                // with its WhyNot, and its Start stays 0.
                axes.Add(entry);
                // A null from motorOf counts as a blank motor, that is, none linked.
                var motor = motorOf(profile.Axis) ?? new PushMotor();
                double start;
                if (!profile.TryRunToPosition(fromMs, out start)) {
                    // With fromMs 2500 this reads "its take ends before 2.5 s".
                    entry.WhyNot = "its take ends before " + Seconds(fromMs / 1000.0);
                    continue;
                }
                entry.Start = start;
                // The first failing reason wins: no link, then not connected, then no program.
                if (string.IsNullOrEmpty(motor.Serial)) {
                    entry.WhyNot = "no motor is linked to it";
                } else if (!motor.Connected) {
                    entry.WhyNot = "its motor isn't connected";
                } else if (motor.NoProgram) {
                    entry.WhyNot = "its motor has no Contours program (load it on the Axes tab's Motor tab)";
                }
                if (entry.WhyNot != null) {
                    continue;
                }
                // A disabled motor still plays; Disabled only flags it.
                entry.Plays = true;
                entry.Disabled = !motor.Enabled;
                entry.Distance = start - motor.Position;
                // The factor scales the distance into the units the Run To speed and acceleration
                // are converted to. The absolute values keep the move time from depending on the
                // sign of the factor or the direction of the move.
                double factor = profile.Axis.AxisProperties.PositionMultiple;
                // Only away axes get a MoveTime; the others keep a zero TimeSpan.
                entry.Away = !StartReadiness.IsNearStart(motor.Position, start, factor);
                if (entry.Away) {
                    entry.MoveTime = LoopStartWait.MoveTime(Math.Abs(entry.Distance) * Math.Abs(factor),
                        Axis.MotorRunToSpeed(profile.Axis.TargetSpeed, factor),
                        Axis.MotorRunToAcceleration(profile.Axis.TargetAcceleration, factor));
                }
            }
            // Entries follow the order of show.Profiles.
            return axes;
        }

        /// <summary>The distance, as Contours shows it.</summary>
        public string DistanceText {
            // Formatted the way the live display shows distances, so the run question matches what
            // the user sees elsewhere.
            get { return LiveUpdateViewModel.DistanceText(Axis, Distance); }
        }

        internal static string Seconds(double seconds) {
            // Rounded to three decimals, trailing zeros dropped, with '.' whatever the culture:
            // 2.5 gives "2.5 s", 1.23456 gives "1.235 s", 3 gives "3 s".
            return Math.Round(seconds, 3).ToString("0.###", CultureInfo.InvariantCulture) + " s";
        }
    }

    /// <summary>
    /// One run from run_show whose motors first move to the show's start: the run begins once every away axis has arrived,
    /// or the motors stop when they take longer than the timeout.
    /// </summary>
    internal sealed class PushRun {
        private readonly string showName;
        private readonly IList<RunAxis> away;
        private readonly Action<RunAxis> moveToStart;
        private readonly Func<RunAxis, bool> arrived;
        private readonly Action<RunAxis> stopMove;
        private readonly Func<string> run;
        private readonly Action<string> ended;
        /// <summary>
        /// Set in Begin; read only while Moving.
        /// </summary>
        private DateTime deadline;

        /// <summary>The away axes are the ones to move: the rest are at their starts already.</summary>
        public PushRun(string showName, IList<RunAxis> playing, Action<RunAxis> moveToStart,
                       Func<RunAxis, bool> arrived, Action<RunAxis> stopMove,
                       Func<string> run, Action<string> ended) {
            this.showName = showName;
            // The away axes are fixed here. Later changes to an entry's Away aren't seen, though
            // the entries are the same objects.
            away = playing.Where(a => a.Away).ToList();
            this.moveToStart = moveToStart;
            this.arrived = arrived;
            this.stopMove = stopMove;
            this.run = run;
            this.ended = ended;

            // Only the away axes' move times count. Begin doesn't use the timeout when none is
            // away.
            Timeout = LoopStartWait.TimeoutFor(away.Select(a => a.MoveTime));
        }

        /// <summary>How long the moving to the start may take before the run is cancelled.</summary>
        public TimeSpan Timeout { get; private set; }

        /// <summary>Still moving the away axes to their starts.</summary>
        public bool Moving { get; private set; }

        public string ShowName { get { return showName; } }

        /// <summary>Starts the away axes toward their starts, or the run at once when none is away: the text for a failure, or null.</summary>
        public string Begin(DateTime now) {
            // With none away the run starts at once and Moving stays false, so Tick and Stop do
            // nothing afterwards.
            if (away.Count == 0) {
                return run();
            }
            // The deadline is set before Moving, so the first Tick already compares against it.
            deadline = now + Timeout;
            Moving = true;
            foreach (RunAxis a in away) {
                moveToStart(a);
            }
            // Null here means the moves have started; a failure of the run itself comes later,
            // through ended from Tick.
            return null;
        }

        /// <summary>One tick while moving: the run begins once every away axis has arrived; past the timeout the motors stop and the run is cancelled.</summary>
        public void Tick(DateTime now) {
            if (!Moving) {
                return;
            }
            // Every away axis is asked on every tick, including those that arrived earlier, so the
            // run begins only on a tick when all of them report arrived.
            List<RunAxis> pending = away.Where(a => !arrived(a)).ToList();
            if (pending.Count == 0) {
                // Cleared before run(), so a Stop or Tick made while the run starts has nothing to
                // do.
                Moving = false;
                string failure = run();
                // ended is called here only on failure; a run that starts reports nothing through
                // it.
                if (failure != null) {
                    ended("Claude's run of \"" + showName + "\" didn't start: " + failure);
                }
                return;
            }
            // Arrival is tested before the deadline, so axes that all arrive on the deadline's
            // tick still get the run.
            if (now < deadline) {
                return;
            }
            // The motors are stopped before ended reports the cancel, and Moving is cleared so
            // later ticks do nothing.
            Stop();
            // With two late axes and a 12.5 s timeout, this reads: Claude's run of "Wave" was
            // cancelled: Tilt and Pan didn't reach their start within 12.5 s.
            ended(string.Format(CultureInfo.InvariantCulture,
                "Claude's run of \"{0}\" was cancelled: {1} didn't reach {2} start within {3}.",
                showName, Join(pending.Select(a => a.Name).ToList()),
                pending.Count == 1 ? "its" : "their", RunAxis.Seconds(Timeout.TotalSeconds)));
        }

        /// <summary>Stops moving the away axes to their starts.</summary>
        public void Stop() {
            // Only the moves to the start are stopped. Once the run has begun, Moving is false and
            // this leaves the motors alone.
            if (!Moving) {
                return;
            }
            Moving = false;
            foreach (RunAxis a in away) {
                stopMove(a);
            }
        }

        /// <summary>
        /// "A", "A and B", "A, B and C"; an empty list gives "none", though Tick never passes one.
        /// </summary>
        internal static string Join(IList<string> names) {
            if (names.Count == 0) {
                return "none";
            }
            if (names.Count == 1) {
                return names[0];
            }
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }
    }
}
