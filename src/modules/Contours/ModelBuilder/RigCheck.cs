using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder {
	/// <summary>How far a rig can be driven by its axes, found by leaning on the solver.</summary>
	/// <remarks>
	/// Reports drives that fight each other or move nothing, poses at the ends of each axis
	/// the rig can't reach (and what stopped it), which parts each axis moves over the range
	/// it reaches, cables whose path changes as an axis moves, and how far each pose asked for
	/// gets.
	/// </remarks>
	public static class RigCheck {
		/// <summary>Times a pose is solved again while the solver says it's still settling.</summary>
		public const int MaxPoseCalls = 60;

		/// <summary>How far an axis must move a mate to count as touching it: 0.1° or 0.1 mm.</summary>
		public const double MotionShown = 0.1;

		/// <summary>
		/// Points sampled across a drive's range: <c>8</c> intervals, so an axis is looked
		/// at at nine values between its low end and its high one.
		/// </summary>
		public const int SweepSteps = 8;

		/// <summary>
		/// How far a cable's anchor is dragged, as a fraction of the axis' own range: long
		/// enough that a line which should have crossed a wheel's edge to get off it
		/// shows it, not so long that it drags it round the back of the mechanism.
		/// </summary>
		internal const double CableStep = 0.1;

		/// <summary>Halvings to find where a drive stops reaching, between the last point a pose managed.</summary>
		internal const int ReachSteps = 7;

		/// <summary>Which end of an axis's range a pose was taken at.</summary>
		private const int Low = 0, High = 2;

		/// <summary>The lines at which a part travels, when its line has no joint.</summary>
		internal const int MatePartLines = 8;

		/// <summary>Looks at the assembly and the rig; says where the rig doesn't do what it promises.</summary>
		/// <param name="rig">The rig as the axis panel has it.</param>
		/// <param name="axes">The axes the user sees.</param>
		/// <param name="modelSizeMm">The model's size, for the default range of an unlimited joint.</param>
		/// <param name="prepare">Prepares the rig for solving.</param>
		/// <param name="asked">Further poses to check the parts land on: each one's key is a rig axis and the value the angle or movement to drive it to.</param>
		/// <param name="token">Stops the search; long rigs have many axes and many poses to try.</param>
		public static RigCheckResult Run(ModelRig rig, IList<AxisInfo> axes, double modelSizeMm,
			Func<ModelRig, PreparedRig> prepare, CancellationToken token,
			IList<IDictionary<Guid, double>> asked = null) {
			var timer = Stopwatch.StartNew();
			var problems = new List<string>();

			PreparedRig prepared;
			// Cancellation is let through so a stopped check ends as cancelled rather than being
			// reported as a rig that couldn't be solved.
			try { prepared = prepare(rig); }
			catch (Exception ex) when (!(ex is OperationCanceledException)) {
				// A rig malformed enough to fail solving has nothing sensible to
				// simulate; say what's wrong with it rather than trying anyway.
				problems.Add("Contours couldn't solve the rig: " + ex.Message);
				// Nothing was posed here, so the count of poses checked is zero and there are no
				// movements to report.
				return new RigCheckResult(problems, 0, timer.Elapsed, null, null);
			}
			// A check nobody waits on any more stops here.
			token.ThrowIfCancellationRequested();
			var solver = prepared.Solver;
			var names = RigSpec.JointNames(rig);
			// Joint keys must be unique; ToDictionary throws on a repeated key.
			var jointByKey = rig.Joints.ToDictionary(j => RigConstraints.JointKey(j.Id), j => j);
			Func<string, string> driveName = k => {
				RigJoint j;
				if (jointByKey.TryGetValue(k, out j) && names.TryGetValue(j.Id, out var jn)) return jn;
				return prepared.MateNames.TryGetValue(k, out var mn) && !string.IsNullOrWhiteSpace(mn) ? mn : k;
			};
			var mateDriven = prepared.MateDrives
				.Where(kv => kv.Value.DriveAxes().Any())
				.ToDictionary(kv => kv.Key, kv => kv.Value);
			// Only mate drives are mapped, one mate per key; a repeated key throws here.
			var mateOf = solver.Drives.Where(d => !d.IsJoint).ToDictionary(d => d.Key, d => d.Mate);
			Func<RigJoint, bool> driven = RigAxisRange.IsAxisDriven;

			// Every drive on a joint an axis drives: one fighting another over the
			// same motion, or one the joints around it keep from moving at all.
			foreach (var d in solver.Drives) {
				RigJoint j;
				if (!jointByKey.TryGetValue(d.Key, out j) || !driven(j)) continue;
				if (d.Fights.Count > 0) {
					problems.Add("'" + driveName(d.Key) + "' fights " + string.Join(", ",
						d.Fights.Select(f => "'" + driveName(f.Key) + "'")) + " over the same motion: two drives can't both set it.");
				} else if (d.Moves.Count == 0) {
					problems.Add("'" + driveName(d.Key) + "' moves nothing: the joints around it hold it (a linkage locked by a joint in the wrong place or along the wrong axis)." + JointsAround(rig, j, names));
				}
			}

			// Every axis's range, by the joints it drives.
			var ranges = new Dictionary<Guid, Tuple<double, double>>();
			var wideToo = new Dictionary<Guid, bool>();
			// A mate drive is paired with its mate only where the solver has a drive under the
			// same key; the others take no part in any axis range.
			var driversOf = mateDriven.Where(kv => mateOf.ContainsKey(kv.Key))
				.Select(kv => new KeyValuePair<IAxisDriven, Mate>(kv.Value, mateOf[kv.Key])).ToList();
			var driven2 = rig.Joints.Where(driven).ToList();
			foreach (var axis in axes) {
				// The model's size sets one of the defaults passed for an unlimited joint: a 500
				// mm model passes 10 mm.
				var r = RigAxisRange.Of(axis.Id, driven2, driversOf, 30.0, modelSizeMm * 0.02, out var wide);
				// An axis with no range is left out of every pose, sweep and cable check below.
				if (r == null) continue;
				ranges[axis.Id] = r;
				wideToo[axis.Id] = wide;
			}

			// Every pose the rig is asked to find: both ends of every axis, and,
			// with more than one axis, all of them together at both ends.
			var poses = new List<Tuple<string, Dictionary<Guid, double>, Guid, int>>();
			foreach (var a in axes.Where(a => ranges.ContainsKey(a.Id))) {
				poses.Add(Tuple.Create(a.Name + " low", new Dictionary<Guid, double> { [a.Id] = ranges[a.Id].Item1 }, a.Id, Low));
				poses.Add(Tuple.Create(a.Name + " high", new Dictionary<Guid, double> { [a.Id] = ranges[a.Id].Item2 }, a.Id, High));
			}
			// With a single axis, "all low" and "all high" would repeat that axis's own two poses.
			if (ranges.Count > 1) {
				poses.Add(Tuple.Create("all low", ranges.ToDictionary(kv => kv.Key, kv => kv.Value.Item1), Guid.Empty, Low));
				poses.Add(Tuple.Create("all high", ranges.ToDictionary(kv => kv.Key, kv => kv.Value.Item2), Guid.Empty, High));
			}
			// Counted before any solving: three ranged axes give 3 × 2 + 2 = 8 poses, a single one
			// gives 2.
			int checkedCount = poses.Count;

			// Which rigid body each assembly part is in, for generalising the
			// movements found into "the lid".
			var units = prepared.Constraints == null ? new Dictionary<Guid, int>() : prepared.Constraints.BodyUnits;
			// Which bodies the simulator moves, and where they stand at each
			// axis's ends, and the axes that couldn't reach one of their ends.
			var movers = Movers(rig, units, prepared);
			var posesAt = new Dictionary<Tuple<Guid, int>, Dictionary<int, PartPose>>();
			var over = new HashSet<Guid>();

			// The solver as it was found, restored once the check is done.
			MateSolver.State start = solver.Keep();
			// Each drive by its key, for reading where it stands.
			var driveOf = solver.Drives.GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.First());
			foreach (var pose in poses) {
				token.ThrowIfCancellationRequested();
				var result = Pose(pose.Item2, out var values, out var from, true);
				// Several drives can carry the same name, so each name is reported once.
				var stopped = result.Unreached.Select(driveName).Distinct().ToList();
				if (pose.Item3 != Guid.Empty) {
					// Only single-axis poses are kept; "all low" and "all high" carry an empty id
					// and feed only the problem list.
					posesAt[Tuple.Create(pose.Item3, pose.Item4)] = Lines();
					if (stopped.Count > 0) over.Add(pose.Item3);
				}
				if (stopped.Count == 0) continue;
				string why = WhyStopped(result, driveName);
				// A drive no limit stops but the linkage locks on: naming how far
				// it got beats saying it can't get there.
				if (result.Locked && result.AtLimit.Count == 0) {
					var travel = values.Where(kv => result.Unreached.Contains(kv.Key)).Select(kv => new Travel(driveName(kv.Key),
						from[kv.Key], solver.ValueOf(driveOf[kv.Key].Mate), kv.Value, driveOf[kv.Key].Mate.IsAngle)).ToList();
					// Only when something really ran out; a drive left a fraction short
					// keeps the report on the locked linkage.
					var stopShort = OutOfTravel(travel);
					if (stopShort != null) why = stopShort;
				}
				problems.Add("At " + pose.Item1 + " (" + Positions(pose.Item2, axes) + ") the rig can't reach: "
					+ string.Join(", ", stopped.Select(n => "'" + n + "'")) + "." + why);
			}
			solver.Restore(start);
			// The loop-joint advice is added only when some other problem was already found.
			if (problems.Count > 0) problems.AddRange(HeldTwice(rig, names));

			// Then each axis is swept across its range, recording which bodies it
			// moves and how far.
			var moves = new List<AxisMotion>();
			foreach (var axis in axes.Where(a => ranges.ContainsKey(a.Id))) {
				// Both ends must have been read for the axis to be swept at all.
				if (!posesAt.ContainsKey(Tuple.Create(axis.Id, Low)) || !posesAt.ContainsKey(Tuple.Create(axis.Id, High))) continue;
				var range = ranges[axis.Id];
				// An axis counts as not continuous when either of its ends was missed.
				bool continuous = !over.Contains(axis.Id);
				if (!continuous) {
					// The axis couldn't reach one of its ends: find the part of its
					// range it does reach, starting from the middle, and read the
					// movement over that.
					token.ThrowIfCancellationRequested();
					// Each probe solves from the start pose, so one probe's result doesn't depend
					// on the last.
					Func<double, bool> reachesMiddle = v => Pose(new Dictionary<Guid, double> { [axis.Id] = v }, out _, out _).Unreached.Count == 0;
					var found = ReachedRange(range, reachesMiddle(0.5 * (range.Item1 + range.Item2)), reachesMiddle, token);
					IList<BodyMotion> reached = new List<BodyMotion>();
					int added = 0;
					if (found != null) {
						// The fine sweep gives up on the first value it misses; ends and middle
						// are then read instead, whether reached or not.
						var spread = AxisSpread(axis.Id, found.Item1, found.Item2) ?? EndsAndMiddle(axis.Id, found.Item1, found.Item2);
						reached = BodiesMoved(movers, solver.Set, spread, out added, KeysOf);
					}
					moves.Add(new AxisMotion(axis.Name, axis.Unit, range.Item1, range.Item2, false,
						reached, wideToo[axis.Id], found?.Item1 ?? double.NaN, found?.Item2 ?? double.NaN, added));
					continue;
				}
				token.ThrowIfCancellationRequested();
				var sweep = AxisSpread(axis.Id, range.Item1, range.Item2) ?? EndsAndMiddle(axis.Id, range.Item1, range.Item2);
				int split;
				var swept = BodiesMoved(movers, solver.Set, sweep, out split, KeysOf);
				moves.Add(new AxisMotion(axis.Name, axis.Unit, range.Item1, range.Item2, true,
					swept, wideToo[axis.Id], null, null, split));
			}
			// Every cable with an anchor on a moving body: its path is read a little
			// either side of each axis's middle, to see whether it changes the way a
			// cable can't.
			var cables = rig.Cables.Where(c => c.Anchors.Count >= 2 && c.Anchors.Any(p => units.ContainsKey(p.Body))).ToList();
			if (cables.Count > 0) {
				// The anchors are given where the model was placed at the start;
				// each one follows its body from there.
				solver.Restore(start);
				// Taken straight after restoring, so these are each body's poses at the start,
				// which the anchors are given against.
				var modelled = units.Values.Distinct().ToDictionary(u => u, u => solver.PoseOf(u));
				// Where an anchor is now: taken into its body's own frame at the
				// start, then placed by where that body stands now. An anchor on no
				// moving body stays where it is.
				Func<RigCableAnchor, Point3D> atLine = p => {
					var at = new Point3D(p.X, p.Y, p.Z);
					int u;
					if (!units.TryGetValue(p.Body, out u) || !modelled.ContainsKey(u)) return at;
					var pose = modelled[u];
					// The start pose is undone with the transposed rotation: an anchor 10 mm along
					// x from a body that hasn't moved since the start comes back at the same
					// point.
					var local = pose.R.ApplyTransposed((Vector3D)at - pose.T);
					return (Point3D)solver.PoseOf(u).Point(local);
				};
				Func<IList<IList<Point3D>>> lines = () => cables.Select(c => (IList<Point3D>)c.Anchors.Select(atLine).ToList()).ToList();
				foreach (var a in axes.Where(a => ranges.ContainsKey(a.Id))) {
					token.ThrowIfCancellationRequested();
					// Just either side of the middle of the range, a step of
					// CableStep of the range apart.
					var range = ranges[a.Id];
					double middle = (range.Item1 + range.Item2) / 2;
					// Half the step each side of the middle: a range of -30 to 30 is read at -3
					// and 3, a tenth of the range apart.
					double step = (range.Item2 - range.Item1) * CableStep / 2;
					// A range with no width, or one whose ends are reversed, gives nothing to
					// compare.
					if (step <= 0) continue;
					Dictionary<string, double> values, from;
					if (Pose(new Dictionary<Guid, double> { [a.Id] = middle - step }, out values, out from).Unreached.Count > 0) continue;
					var min = lines();
					if (Pose(new Dictionary<Guid, double> { [a.Id] = middle + step }, out from, out values).Unreached.Count > 0) continue;
					var max = lines();
					for (int k = 0; k < cables.Count; k++) {
						// A cable whose anchors all stayed within 1e-6 of where they were has
						// nothing to judge.
						if (Enumerable.Range(0, max[k].Count).All(i => (max[k][i] - min[k][i]).Length < 1e-6)) continue;
						var change = CableChange.Of(min[k], max[k], CableStep);
						if (change.Fails) problems.Add(change.Problem(cables[k].Name, a.Name, a.Unit, range.Item1, range.Item2));
					}
				}
			}

			// Every pose asked for is approached from rest in SweepSteps steps,
			// recording what moves on the way, or what stopped it.
			var posed = new List<PoseMotion>();
			foreach (var at in asked ?? new List<IDictionary<Guid, double>>()) {
				token.ThrowIfCancellationRequested();
				var series = new List<IDictionary<int, PartPose>>();
				string error = "";
				for (int i = 0; i <= SweepSteps; i++) {
					// The i-th step drives each axis to i/8 of its target: 40 is read at 0, 5, 10
					// and so on up to 40.
					var read = at.ToDictionary(kv => kv.Key, kv => kv.Value * i / (double)SweepSteps);
					// Only the first step starts from rest; each later one carries on from where
					// the last was solved, so the pose is approached rather than jumped to.
					var got = Pose(read, out var _, out var _, i == 0);
					if (got.Unreached.Count > 0) {
						error = "It can't reach " + string.Join(", ", got.Unreached.Select(driveName).Distinct().Select(n => "'" + n + "'"))
							+ "." + WhyStopped(got, driveName);
						break;
					}
					series.Add(Lines());
				}
				int split = 0;
				// Fewer than two readings leave no movement to measure.
				var times = series.Count < 2 ? new List<BodyMotion>() : BodiesMoved(movers, solver.Set, series, out split, KeysOf);
				// The fraction reached counts steps after rest: stopping at step 5 leaves readings
				// 0 to 4, so 4/8 = 0.5; stopping at rest gives 0.
				posed.Add(new PoseMotion(at, series.Count == 0 ? 0.0 : (series.Count - 1) / (double)SweepSteps, error, times, split));
			}

			// Everything the check's own drives pushed into the solver is taken
			// back.
			solver.Restore(start);
			return new RigCheckResult(problems, checkedCount, timer.Elapsed, moves, posed);

			// Drives the rig's axes to the given values and solves.
			MatePoseResult Pose(IDictionary<Guid, double> axisValues, out Dictionary<string, double> values, out Dictionary<string, double> from, bool fromStart = true) {
				// Poses are solved one after another; one from the start restores
				// the solver first, so it doesn't begin where the last one left it.
				if (fromStart) solver.Restore(start);
				// An axis the pose doesn't name reads 0, so every other axis sits at zero.
				Func<Guid, double?> value = id => axisValues.TryGetValue(id, out var v) ? (double?)v : 0.0;
				values = new Dictionary<string, double>();
				foreach (var d in solver.Drives) {
					double setting;
					if (d.IsJoint) {
						RigJoint j;
						if (!jointByKey.TryGetValue(d.Key, out j) || !driven(j)) continue;
						setting = j.ValueAt(value);
					} else {
						MateDrive drive;
						if (!mateDriven.TryGetValue(d.Key, out drive)) continue;
						setting = drive.ValueAt(value);
					}
					// An angle is set in degrees where the solver counts radians.
					values[d.Key] = d.Mate.IsAngle ? setting * Math.PI / 180.0 : setting;
				}
				// Where each drive stands before the pose, to tell how far it got.
				from = values.Keys.ToDictionary(k => k, k => solver.ValueOf(driveOf[k].Mate));
				// Solved again while the solver says the pose is still settling,
				// up to MaxPoseCalls times.
				MatePoseResult result;
				int tries = 0;
				// Solved at least once, however many tries are allowed.
				do {
					result = solver.Pose(values);
					tries++;
				} while (result.Pending && tries < MaxPoseCalls);
				return result;
			}

			// Where every mover stands now, by its unit.
			Dictionary<int, PartPose> Lines() {
				// Movers sharing a unit are read once.
				return movers.Select(m => m.Value).Distinct().ToDictionary(u => u, u => solver.PoseOf(u));
			}

			// The mesh keys of a unit, or none where the constraints don't have it.
			IList<string> KeysOf(int u) {
				if (prepared.Constraints == null || u < 0 || u >= prepared.Constraints.Meshes.Count) return new List<string>();
				return prepared.Constraints.Meshes[u];
			}

			// Where the movers stand at SweepSteps+1 evenly spaced values from low
			// to high, each following on from the last. Null where one isn't reached.
			List<IDictionary<int, PartPose>> AxisSpread(Guid id, double low, double high) {
				var series = new List<IDictionary<int, PartPose>>();
				for (int i = 0; i <= SweepSteps; i++) {
					token.ThrowIfCancellationRequested();
					// With a range of -30 to 30, step 3 reads -30 + 60 × 3/8 = -7.5.
					double value = low + (high - low) * i / (double)SweepSteps;
					var read = new Dictionary<Guid, double> { [id] = value };
					// The whole sweep is dropped as soon as one value isn't reached.
					if (Pose(read, out var _, out var _, i == 0).Unreached.Count > 0) return null;
					series.Add(Lines());
				}
				return series;
			}

			// Where the movers stand at the low end, the middle and the high end,
			// each solved from the start whether it's reached or not.
			List<IDictionary<int, PartPose>> EndsAndMiddle(Guid id, double low, double high) {
				var series = new List<IDictionary<int, PartPose>>();
				foreach (var value in new[] { low, (low + high) / 2, high }) {
					Pose(new Dictionary<Guid, double> { [id] = value }, out var _, out var _, true);
					series.Add(Lines());
				}
				return series;
			}
		}

		/// <summary>
		/// The sub-range of a sweep that is reached, found from a reached point by bisecting
		/// towards each end for where reaching gives way.
		/// </summary>
		/// <remarks>
		/// Reaching is treated as an interval: the search starts from the middle if that's reached,
		/// else from zero, the low end or the high end, and a rig that reaches none of them yields
		/// no range at all.
		/// </remarks>
		internal static Tuple<double, double> ReachedRange(Tuple<double, double> range, bool middleReached,
			Func<double, bool> reaches, CancellationToken token) {
			double low = range.Item1, high = range.Item2;
			double good = (low + high) / 2;
			// An end the rig reaches bounds the range itself; otherwise the gap
			// between the last reached value and the end is halved ReachSteps times.
			Func<double, double> towards = end => {
				// An end that is reached is taken as it is, with no search.
				if (reaches(end)) return end;
				var reachedGood = good;
				var reachedEnd = end;
				// Seven halvings leave the gap 1/128 of what it was: from 0 towards an unreached
				// 64 the bound lands within 0.5 of where reaching gives way.
				for (int i = 0; i < ReachSteps; i++) {
					token.ThrowIfCancellationRequested();
					double mid = (reachedGood + reachedEnd) / 2;
					if (reaches(mid)) reachedGood = mid; else reachedEnd = mid;
				}
				// Only a value that was actually reached is returned, never the unreached side of
				// the gap.
				return reachedGood;
			};
			// The closure reads this value, so it must be set before either end is searched.
			if (middleReached) good = (low + high) / 2;
			else if (low <= 0 && high >= 0 && reaches(0)) good = 0;
			else if (reaches(low)) good = low;
			else if (reaches(high)) good = high;
			else return null;
			double bound1 = towards(low);
			double bound2 = towards(high);
			// Bounds that meet at a single value, or that come out reversed, give no range.
			if (!(bound2 > bound1)) return null;
			return Tuple.Create(bound1, bound2);
		}

		/// <summary>
		/// The bodies of the model that moved during a drag, with how far and about what from
		/// <paramref name="low"/> to <paramref name="high"/>.
		/// </summary>
		internal static IList<BodyMotion> BodiesMoved(IList<KeyValuePair<string, int>> movers, MateSet set,
			IDictionary<int, PartPose> low, IDictionary<int, PartPose> high, IDictionary<int, PartPose> middle = null) {
			int unused;
			return BodiesMoved(movers, set, low, high, middle, out unused);
		}

		/// <summary>
		/// The bodies of the model that moved, and how many more moved than the result lists.
		/// </summary>
		internal static IList<BodyMotion> BodiesMoved(IList<KeyValuePair<string, int>> movers, MateSet set,
			IDictionary<int, PartPose> low, IDictionary<int, PartPose> high, IDictionary<int, PartPose> middle,
			out int moreParts, Func<int, IList<string>> keysOf = null) {
			var series = middle == null
				? (IList<IDictionary<int, PartPose>>)new List<IDictionary<int, PartPose>> { low, high }
				: new List<IDictionary<int, PartPose>> { low, middle, high };
			return BodiesMoved(movers, set, series, out moreParts, keysOf);
		}

		/// <summary>
		/// The bodies a pose series moved, alike movements of parts merged, with at most
		/// <see cref="MaxParts"/> merged groups kept; <paramref name="moreParts"/> counts the parts
		/// in the groups left out. The turn is summed from one pose to the next, so a part that
		/// moves and comes back still shows.
		/// </summary>
		internal static IList<BodyMotion> BodiesMoved(IList<KeyValuePair<string, int>> movers,
			MateSet set, IList<IDictionary<int, PartPose>> poses, out int moreParts,
			Func<int, IList<string>> keysOf = null) {
			var moved = new List<BodyMotion>();
			foreach (var m in movers) {
				int u = m.Value;
				// A unit outside the mate set, or missing from any reading, isn't measured.
				if (u < 0 || u >= set.Parts.Count || poses.Count < 2
					|| poses.Any(p => p == null || !p.ContainsKey(u))) continue;
				var at = poses[0][u];
				var now = poses[poses.Count - 1][u];
				var pivot = set.Parts[u].Centre;
				// The shift is taken between the first and last readings only, so a centre that
				// goes out and comes back reads as not moved, unlike the turn.
				double moveMm = (now.Point(pivot) - at.Point(pivot)).Length;
				// The turn from one reading to the next, summed along the series.
				var about = new Vector3D();
				double total = 0;
				for (int i = 1; i < poses.Count; i++) {
					Vector3D part;
					double turn = Turn(poses[i - 1][u], poses[i][u], out part);
					// Each step's axis is weighted by how far it turned, so the larger turns set
					// the overall direction.
					about += part * turn;
					total += turn;
				}
				double turnDegrees = total;
				// Below the threshold the axis is zeroed, so a tiny turn doesn't report a
				// direction.
				if (turnDegrees < MotionShown || about.Length < 1e-12) {
					about = new Vector3D();
				} else {
					about.Normalize();
				}
				// Only what turned or moved by at least MotionShown counts as moved.
				if (turnDegrees >= MotionShown || moveMm >= MotionShown) {
					var part = new BodyMotion(m.Key, turnDegrees, about, moveMm);
					// Mesh keys are listed only for assembly parts; rig bodies keep none.
					if (keysOf != null && m.Key.StartsWith("part ", StringComparison.Ordinal)) {
						part.Parts = (keysOf(u) ?? new List<string>()).ToList();
					}
					moved.Add(part);
				}
			}
			var merged = Merged(moved);
			// Rig bodies, with a count of zero, are always kept; only groups of parts are ranked,
			// by degrees plus millimetres, and the top eight kept.
			var kept = new HashSet<int>(merged.Select((g, i) => new { g, i }).Where(x => x.g.Item2 > 0)
				.OrderByDescending(x => x.g.Item1.TurnDegrees + x.g.Item1.MoveMm)
				.Take(MaxParts).Select(x => x.i));
			// Counts parts, not groups: two dropped groups of 3 and 5 parts give 8.
			moreParts = merged.Where((g, i) => g.Item2 > 0 && !kept.Contains(i)).Sum(g => g.Item2);
			return merged.Where((g, i) => g.Item2 == 0 || kept.Contains(i)).Select(g => g.Item1).ToList();
		}
		/// <summary>How many merged groups of parts are kept when a drag moved more.</summary>
		private const int MaxParts = 8;

		/// <summary>Every body the simulation moves, by its model unit.</summary>
		/// <remarks>
		/// The rig's own bodies under their names, then, where the assembly's mates drive anything,
		/// every other part of the mate set that isn't ground and has meshes, as "part" and its name.
		/// </remarks>
		private static IList<KeyValuePair<string, int>> Movers(ModelRig rig, IDictionary<Guid, int> units, PreparedRig prepared) {
			var r = new List<KeyValuePair<string, int>>();
			// A rig body with no unit isn't simulated and is left out.
			foreach (var b in rig.Bodies) { int u; if (units.TryGetValue(b.Id, out u)) r.Add(new KeyValuePair<string, int>(b.Name, u)); }
			var c = prepared.Constraints;
			// Without mate drives, nothing outside the rig's own bodies can move.
			if (c == null || c.Set == null || prepared.MateDrives.Count == 0) return r;
			var named = new HashSet<int>(units.Values);
			for (int i = 0; i < c.Set.Parts.Count; i++) {
				var part = c.Set.Parts[i];
				// A unit already named by a rig body isn't listed again as a part.
				if (named.Contains(i) || part.Ground || i >= c.Meshes.Count || c.Meshes[i].Count == 0) continue;
				r.Add(new KeyValuePair<string, int>("part " + part.Name, i));
			}
			return r;
		}

		/// <summary>
		/// One movement per group of parts that turn and move alike, with how many parts each
		/// group holds; a rig body's own movement stands alone with a count of zero.
		/// </summary>
		private static IList<Tuple<BodyMotion, int>> Merged(IList<BodyMotion> moved) { var groups = new List<Tuple<BodyMotion, int>>(); var used = new HashSet<int>();
			// Parts that turn and move by the same amounts, about the same axis, are one movement.
			for (int i = 0; i < moved.Count; i++) { if (used.Contains(i)) continue;
				var first = moved[i];
				// A rig body is never merged with anything else.
				if (!first.Body.StartsWith("part ", StringComparison.Ordinal)) { groups.Add(Tuple.Create(first, 0)); continue; }
				// Strips the five characters of "part ".
				var names = new List<string> { first.Body.Substring(5) };
				var parts = first.Parts.ToList();
				for (int j = i + 1; j < moved.Count; j++) { var next = moved[j];
					if (used.Contains(j) || !next.Body.StartsWith("part ", StringComparison.Ordinal)) continue;
					// Each candidate is compared with the group's first movement, not with the
					// others already added.
					if (Math.Abs(next.TurnDegrees - first.TurnDegrees) >= MotionShown || Math.Abs(next.MoveMm - first.MoveMm) >= MotionShown) continue;
					// A turn about another axis is another movement.
					if (first.TurnDegrees >= MotionShown && Vector3D.DotProduct(next.About, first.About) <= 0.999) continue;
					used.Add(j); names.Add(next.Body.Substring(5)); parts.AddRange(next.Parts); }
				// Names that aren't catalogue codes are listed first.
				names = names.Where(n => !Catalogue.IsMatch(n)).Concat(names.Where(n => Catalogue.IsMatch(n))).ToList(); var shown = names.Skip(1).ToList();
				// The first name, then how many more and up to four of them.
				string body = "part " + names[0] + (shown.Count == 0 ? "" : " and " + shown.Count + " more (" + string.Join(", ", shown.Take(4)) + (shown.Count > 4 ? ", ..." : "") + ")");
				groups.Add(Tuple.Create(new BodyMotion(body, first.TurnDegrees, first.About, first.MoveMm) { Parts = parts.Distinct().ToList() }, names.Count)); } return groups; }

		/// <summary>
		/// How far a rotation has moved, in degrees, and which way round it turns in space.
		/// </summary>
		private static double Turn(PartPose from, PartPose to, out Vector3D about) {
			// The rotation from the first to the second; its axis is read from the
			// skew part of the relative rotation.
			var relative = to.R * from.R.Transposed();
			double degrees = from.R.AngleTo(to.R) * 180.0 / Math.PI;
			// For a turn of θ about n this skew part is 2 sin θ n; at a half turn it vanishes, so
			// the axis reads as zero.
			about = new Vector3D(relative.M21 - relative.M12, relative.M02 - relative.M20, relative.M10 - relative.M01);
			if (about.Length < 1e-12) about = new Vector3D();
			else about.Normalize();
			return degrees;
		}

		/// <summary>
		/// The other joints on the bodies a drive's joint connects, by the name the rig gives each
		/// one, or nothing when there are none.
		/// </summary>
		internal static string JointsAround(ModelRig rig, RigJoint drive, IDictionary<Guid, string> names) {
			var bodies = new HashSet<Guid> { drive.ChildBody };
			// An empty parent id names no body, so it isn't collected.
			if (drive.ParentBody != Guid.Empty) bodies.Add(drive.ParentBody);
			var around = rig.Joints
				.Where(k => !ReferenceEquals(k, drive) && (bodies.Contains(k.ChildBody) || k.ParentBody != Guid.Empty && bodies.Contains(k.ParentBody)))
				.Select(k => names.TryGetValue(k.Id, out var jn) ? "'" + jn + "'" : null)
				.Where(n => n != null).Distinct().ToList();
			if (around.Count <= 0) return "";
			return " The joints around it: " + string.Join(", ", around) + ".";
		}

		/// <summary>
		/// Bodies whose joint follows another joint while a loop joint places them too: held both
		/// ways, the linkage locks.
		/// </summary>
		internal static IList<string> HeldTwice(ModelRig rig, IDictionary<Guid, string> names) {
			var held = new List<string>();
			foreach (var body in rig.Bodies) {
				var own = rig.JointMoving(body.Id);
				if (own == null || !own.IsFollowing) continue;
				// A loop joint is any other joint on this body that isn't the one moving its own
				// child; only the first such joint is reported.
				var loop = rig.Joints.FirstOrDefault(k => !ReferenceEquals(k, own) && !ReferenceEquals(rig.JointMoving(k.ChildBody), k)
					&& (k.ChildBody == body.Id || k.ParentBody == body.Id));
				if (loop == null) continue;
				var followed = rig.Joints.FirstOrDefault(k => k.Id == own.FollowsJoint);
				string followedName, loopName;
				held.Add("'" + body.Name + "' follows " + (followed != null && names.TryGetValue(followed.Id, out followedName) ? "'" + followedName + "'" : "another joint")
					+ " and the loop joint '" + (names.TryGetValue(loop.Id, out loopName) ? loopName : "?")
					+ "' places it too: held both ways, the linkage locks. Make its joint passive, or leave the loop joint out.");
			}
			return held;
		}

		/// <summary>
		/// Why a pose wasn't reached: the limits that stopped it, or a linkage that locks.
		/// </summary>
		internal static string WhyStopped(MatePoseResult result, Func<string, string> driveName) {
			// A drive that hit several limits is reported once.
			var held = result.AtLimit.GroupBy(h => h.Key).Select(g => g.First()).ToList();
			if (held.Count > 0) return " " + string.Join(" ", held.Select(h => "'" + driveName(h.Key) + "' stops it at its "
				+ (h.AtMaximum ? "upper" : "lower") + " limit, " + LimitText(h) + "."));
			return result.Locked ? " No limit stops it: the linkage locks, so a joint is in the wrong place or along the wrong axis." : "";
		}

		/// <summary>
		/// What gave out when a drive stopped short for nothing a limit holds it to: which drives ran
		/// out of travel, and by how much, or null when nothing did.
		/// </summary>
		/// <remarks>
		/// A drive counts as running out when it wanted to move and got at least a hundredth of the
		/// way; one that barely moved is left to the report on the locked linkage.
		/// </remarks>
		internal static string OutOfTravel(IList<Travel> stopped) {
			// Out of 1.0 wanted from 0, reaching 0.005 is under a hundredth and stays with the
			// locked linkage, while 0.4 counts; a drive that wanted no change is ignored.
			var runOut = stopped.Where(t => Math.Abs(t.Wanted - t.From) > 1e-9
				&& Math.Abs(t.Got - t.From) >= 0.01 * Math.Abs(t.Wanted - t.From)).ToList();
			if (runOut.Count == 0) return null;
			Func<double, bool, string> shown = (v, angle) => angle
				? (v * 180.0 / Math.PI).ToString("0.#", Inv) + "°"
				: v.ToString("0.##", Inv) + " mm";
			var drives = runOut.Select(t => "'" + t.Name + "' gets to " + shown(t.Got, t.IsAngle) + " of " + shown(t.Wanted, t.IsAngle));
			return " " + string.Join(", ", drives) + ": the mechanism runs out of travel there. "
				+ (runOut.Count == 1 ? "Narrow its limits to what it reaches" : "Narrow their limits to what they reach") + ", or move the joints if it should go further.";
		}

		public static string LimitText(MateLimitHit hit) {
			bool angle = hit.IsAngle;
			return hit.LimitShown.ToString("0.##", Inv) + (angle ? "°" : " mm");
		}

		private static string Positions(Dictionary<Guid, double> at, IList<AxisInfo> axes) {
			if (at.Count == 0) return "every axis at 0";
			// Every key comes from an axis's range, so each one has an axis to name it.
			return string.Join(", ", at.Select(kv => axes.First(a => a.Id == kv.Key).Name + " " + kv.Value.ToString("0.###", Inv)));
		}

		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		// A name with four digits before any underscore, space or comma: a
		// catalogue code.
		private static readonly Regex Catalogue = new Regex(@"^[^_ ,]*\d{4}");
		/// <summary>A value a drive stopped at, and where it wanted to be.</summary>
		internal sealed class Travel {
			public Travel(string name, double from, double got, double wanted, bool isAngle) {
				Name = name; From = from; Got = got; Wanted = wanted; IsAngle = isAngle;
			}
			public string Name { get; private set; }
			public double From { get; private set; }
			public double Got { get; private set; }
			public double Wanted { get; private set; }
			public bool IsAngle { get; private set; }
		}
	}
}
