// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Communication.MotorConnection, one motor on the bus and the link to it. It moves nothing real; it
// answers as a motor does:
// - Each line written (split at CR/LF; WriteDelay waits its gap after each) goes out on the link's own thread:
//   LineSent(line, Sent) as it leaves, then LineSent(line, Received) when the motor's echo of it comes back,
//   then the motor's replies, if any, as LineReceived(reply, Received).
// - It carries out, outside banks (B<n>/L<n> ... END): "$..." saves the program and answers "Saved.";
//   "K<n>[.id]=<v>" sets K[n], and K37 sets Resolution; "|..." homes to position 0; "P<n>[.id]=<v>" sets a
//   position and "^<n>[.id]" runs to it; "?99[.id]" answers
//   "Ux.<id>=<status>" and "?96[.id]" answers "Px.<id>=<position>". Answers = false makes it answer nothing.
// - Status word: 0 while moving, 8 in position, 16 disabled.
// - While a spline runs (Spline.StreamSpline, or a show from its memory through Spline.EEPSplines_Execute)
//   SplineStreaming is true and the position follows the Catmull-Rom curve through the points; while a run or
//   a data capture (CML.StartDataCapture) goes on it reports receivedStream every stream period.
// - WriteShows fills its memory room (ShowRoom words; MotorLoadSpline.Words each) over a short while,
//   TransmitPercent going to 100; the shows stay there until written over.
// - The bus, on this machine, is the setting CONTOURS_STUB_MOTORS (an environment variable, read at every
//   search): motor serial numbers separated by commas, each with "@address" if wanted, for example
//   CONTOURS_STUB_MOTORS="10231,10232@COM7,10233@127.0.0.1". A serial port is made up when none is given;
//   an IP address makes a network (UDP) motor, which cannot take firmware. With the setting empty or absent
//   FindMotors finds none. A motor keeps its state (K, program, shows) for as long as the process runs.
// Events come on the link's thread or its timers' threads (System.Threading), never the caller's dispatcher.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Spline;

namespace CoolMuscle.Communication
{
    public class MotorConnection : INotifyPropertyChanged
    {
        /// <summary>The environment variable that names the motors on the stand-in bus.</summary>
        public const string MotorsSetting = "CONTOURS_STUB_MOTORS";

        /// <summary>The status word's bits.</summary>
        public const int StatusMoving = 0;
        public const int StatusInPosition = 8;
        public const int StatusDisabled = 16;

        private const int EchoMs = 1;
        private const int DefaultPeriodMs = 10;
        private const int MotionPeriodMs = 20;
        private const int HomeSpeed = 20000;
        private const int WriteTickMs = 10;
        private const int WordsPerTick = 2000;

        private static readonly object busGate = new object();
        private static readonly Dictionary<string, MotorConnection> bus = new Dictionary<string, MotorConnection>(StringComparer.Ordinal);

        private static readonly Regex KLine = new Regex(@"^K0*(\d+)(?:\.\d+)?=(-?\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PLine = new Regex(@"^P0*(\d+)(?:\.\d+)?=(-?\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex RunLine = new Regex(@"^\^0*(\d+)(?:\.\d+)?$", RegexOptions.CultureInvariant);
        private static readonly Regex QueryLine = new Regex(@"^\?0*(\d+)(?:\.(\d+))?$", RegexOptions.CultureInvariant);
        private static readonly Regex BlockStart = new Regex(@"^[BL]\d+(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex BlockEnd = new Regex(@"^END(?:\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly object gate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly short[] k = new short[100];

        private string address;
        private bool onBus;
        private bool connected;
        private BlockingCollection<Outgoing> outgoing;
        private bool inBlock;

        private MotorResolution resolution;
        private bool programSaved;
        private bool? hasProgram;

        private bool enabled = true;
        private int position;
        private int dataPeriodMs = DefaultPeriodMs;

        private bool homing;
        private int goal;
        private readonly Dictionary<int, int> positions = new Dictionary<int, int>();
        private bool capturing;
        private long captureStart;
        private bool streaming;
        private int[] runPulses;
        private int runIntervalMs;
        private int runStreamMs;
        private long runStart;
        private int lastSamplePosition;
        private long lastSampleAt;
        private long lastTickAt;
        private Timer motionTimer;
        private int motionPeriod;
        private int ticking;

        private PositionFollower follower;
        private bool followMoving;

        private List<MotorLoadSpline> shows = new List<MotorLoadSpline>();
        private int showRoom = 32768;
        private bool writing;
        private List<MotorLoadSpline> writingShows;
        private long writeTotal;
        private long writeDone;
        private int writeRound;
        private int transmitPercent;
        private Timer writeTimer;

        private string firmwareVersion = "3.20";
        private bool updatingFirmware;
        private bool flashing;
        private bool inFlashModule;

        public MotorConnection(string serialNo, string address)
        {
            MotorSerialNo = serialNo;
            this.address = address ?? string.Empty;
            k[37] = 10;
            resolution = new MotorResolution(10);
            Answers = true;
            CML = new CmlCommands(this);
            Spline = new SplineCommands(this);
            EEP = new EepInfo();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>A report of the motor while a run or a data capture goes on.</summary>
        public event ReceivedStreamHandler receivedStream;

        /// <summary>A line written: Sent as it leaves, Received when its echo comes back.</summary>
        public event EventHandler<MotorLineEventArgs> LineSent;

        /// <summary>A line the motor answered.</summary>
        public event EventHandler<MotorLineEventArgs> LineReceived;

        /// <summary>The link went.</summary>
        public event EventHandler Lost;

        /// <summary>What is known of the firmware, or whether it is being updated, changed.</summary>
        public event EventHandler FirmwareChanged;

        public string MotorSerialNo { get; private set; }

        /// <summary>The serial port or the IP address it is on.</summary>
        public string Address
        {
            get { lock (gate) return address; }
        }

        /// <summary>On the network (UDP) rather than a serial port.</summary>
        public bool IsUdp
        {
            get
            {
                IPAddress ip;
                return IPAddress.TryParse(Address, out ip);
            }
        }

        public bool IsConnected
        {
            get { lock (gate) return connected; }
        }

        public CmlCommands CML { get; private set; }

        public SplineCommands Spline { get; private set; }

        public EepInfo EEP { get; private set; }

        /// <summary>The K registers as last set.</summary>
        public short[] K
        {
            get { return k; }
        }

        /// <summary>The resolution the motor is at, from the last K37 it was given.</summary>
        public MotorResolution Resolution
        {
            get { lock (gate) return resolution; }
        }

        /// <summary>True while a spline or a show runs.</summary>
        public bool SplineStreaming
        {
            get { lock (gate) return streaming; }
        }

        /// <summary>Where the motor is, in pulses.</summary>
        public int Position
        {
            get { lock (gate) return position; }
        }

        /// <summary>The status word: 0 moving, 8 in position, 16 disabled.</summary>
        public int Status
        {
            get { lock (gate) return StatusNow(); }
        }

        /// <summary>Whether the motor answers at all (its echo still comes back); true unless a test says otherwise.</summary>
        public bool Answers { get; set; }

        /// <summary>Whether the motor holds a saved program; null until asked (connecting asks).</summary>
        public bool? HasProgram
        {
            get { lock (gate) return hasProgram; }
        }

        public string FirmwareVersion
        {
            get { lock (gate) return connected ? firmwareVersion : null; }
        }

        /// <summary>The board: 9.</summary>
        public int HardwareVersion
        {
            get { return IsConnected ? 9 : 0; }
        }

        public bool InFlashModule
        {
            get { lock (gate) return inFlashModule; }
        }

        public bool CanTakeFirmware
        {
            get { return !IsUdp; }
        }

        public bool UpdatingFirmware
        {
            get { lock (gate) return updatingFirmware; }
        }

        /// <summary>The words of show memory.</summary>
        public int ShowRoom
        {
            get { lock (gate) return showRoom; }
            set { lock (gate) showRoom = Math.Max(0, value); }
        }

        /// <summary>The shows in memory, show 1 first.</summary>
        public IList<MotorLoadSpline> Shows
        {
            get { lock (gate) return shows.ToList().AsReadOnly(); }
        }

        /// <summary>How far the last WriteShows has got.</summary>
        public int TransmitPercent
        {
            get { lock (gate) return transmitPercent; }
        }

        /// <summary>The motors the bus offers now (see the top of this file); the same object for the same serial number.</summary>
        public static IList<MotorConnection> FindMotors()
        {
            var found = new List<MotorConnection>();
            int port = 3;
            lock (busGate)
            {
                foreach (KeyValuePair<string, string> named in Named())
                {
                    string where = named.Value ?? "COM" + port.ToString(CultureInfo.InvariantCulture);
                    port++;
                    MotorConnection motor;
                    if (!bus.TryGetValue(named.Key, out motor))
                    {
                        motor = new MotorConnection(named.Key, where);
                        bus[named.Key] = motor;
                    }
                    lock (motor.gate)
                    {
                        motor.onBus = true;
                        if (!motor.connected)
                        {
                            motor.address = where;
                        }
                    }
                    found.Add(motor);
                }
            }
            return found;
        }

        /// <summary>Opens the link; false when the motor is no longer on the bus.</summary>
        public bool Connect()
        {
            lock (gate)
            {
                if (connected)
                {
                    return true;
                }
                if (onBus && !Named().Any(n => n.Key == MotorSerialNo))
                {
                    return false;
                }
                connected = true;
                inBlock = false;
                hasProgram = programSaved;
                outgoing = new BlockingCollection<Outgoing>();
                var pump = new Thread(Pump);
                pump.IsBackground = true;
                pump.Name = "CoolMuscle stand-in " + MotorSerialNo;
                pump.Start(outgoing);
            }
            Changed("IsConnected", "HasProgram", "Resolution", "Status");
            OnFirmwareChanged();
            return true;
        }

        /// <summary>Closes the link; what was running stops, and Lost is raised.</summary>
        public void Disconnect()
        {
            PositionFollower ending;
            bool wasStreaming;
            lock (gate)
            {
                if (!connected)
                {
                    return;
                }
                connected = false;
                wasStreaming = streaming;
                streaming = false;
                homing = false;
                capturing = false;
                ending = follower;
                follower = null;
                followMoving = false;
                if (writing)
                {
                    StopWritingLocked();
                    shows = new List<MotorLoadSpline>();
                }
                if (flashing)
                {
                    inFlashModule = true;
                }
                outgoing.CompleteAdding();
                outgoing = null;
                TimeMotionLocked();
            }
            if (ending != null)
            {
                ending.End("The motor was disconnected", false);
            }
            Changed("IsConnected", wasStreaming ? "SplineStreaming" : null, "Status");
            OnFirmwareChanged();
            EventHandler lost = Lost;
            if (lost != null)
            {
                lost(this, EventArgs.Empty);
            }
        }

        public void Write(string text)
        {
            Queue(text, 0);
        }

        /// <summary>Writes line by line, waiting <paramref name="delayMs"/> after each.</summary>
        public void WriteDelay(string text, int delayMs)
        {
            Queue(text, Math.Max(0, delayMs));
        }

        /// <summary>Asks whether the motor holds a program; HasProgram changes with the answer.</summary>
        public void AskProgram()
        {
            lock (gate)
            {
                if (!connected)
                {
                    return;
                }
                hasProgram = programSaved;
            }
            Changed("HasProgram");
        }

        /// <summary>Asks the motor its resolution; Resolution changes with the answer.</summary>
        public void AskResolution()
        {
            if (IsConnected)
            {
                Changed("Resolution");
            }
        }

        /// <summary>
        /// Starts writing the shows into the memory room, over what was there. False, and nothing written, when
        /// the motor is not connected, is writing or running, or they do not fit.
        /// </summary>
        public bool WriteShows(IList<MotorLoadSpline> splines)
        {
            lock (gate)
            {
                if (!connected || writing || streaming || updatingFirmware || splines == null)
                {
                    return false;
                }
                List<MotorLoadSpline> taken = splines.Select(s => s ?? new MotorLoadSpline(null, 0)).ToList();
                long words = taken.Sum(s => (long)s.Words);
                if (words > showRoom)
                {
                    return false;
                }
                writingShows = taken;
                writeTotal = Math.Max(1, words);
                writeDone = 0;
                transmitPercent = 0;
                writing = true;
                writeRound++;
                writeTimer = new Timer(WriteTick, writeRound, WriteTickMs, WriteTickMs);
            }
            Changed("TransmitPercent");
            return true;
        }

        /// <summary>Stops a write of shows; the memory room is left empty.</summary>
        public void CancelWrite()
        {
            lock (gate)
            {
                if (!writing)
                {
                    return;
                }
                StopWritingLocked();
                shows = new List<MotorLoadSpline>();
            }
        }

        /// <summary>Writes a firmware image into the motor: asking, flasher, flashing, restart.</summary>
        public async Task<FirmwareLoadResult> UpdateFirmwareAsync(FirmwareFile file, IProgress<FirmwareLoadProgress> progress,
                                                                  CancellationToken cancel, Action<string> log)
        {
            var took = Stopwatch.StartNew();
            var result = new FirmwareLoadResult();
            result.LinesTotal = file == null ? 0 : file.Lines.Count;
            lock (gate)
            {
                string refusal = !connected ? null
                    : updatingFirmware ? "an update is already running"
                    : file == null ? "there is no firmware to write"
                    : IsUdp ? "a motor on the network can't take firmware"
                    : streaming ? "the motor is running a show"
                    : null;
                if (!connected || refusal != null)
                {
                    result.Outcome = connected ? FirmwareLoadOutcome.FailedBeforeWriting : FirmwareLoadOutcome.NotConnected;
                    result.Reason = refusal;
                    result.Took = took.Elapsed;
                    return result;
                }
                updatingFirmware = true;
                result.Resumed = inFlashModule;
            }
            OnFirmwareChanged();

            try
            {
                Say(log, "Asking the motor to take firmware");
                Report(progress, FirmwareLoadStage.Asking, 0, true);
                await Task.Delay(20).ConfigureAwait(false);
                for (int percent = 0; percent <= 100; percent += 25)
                {
                    if (!IsConnected)
                    {
                        return Ended(result, FirmwareLoadOutcome.Lost, "the link went");
                    }
                    if (cancel.IsCancellationRequested)
                    {
                        return Ended(result, FirmwareLoadOutcome.Cancelled, null);
                    }
                    Report(progress, FirmwareLoadStage.Flasher, percent, true);
                    await Task.Delay(5).ConfigureAwait(false);
                }

                Say(log, "Writing " + file.Lines.Count + " lines");
                lock (gate)
                {
                    flashing = true;
                }
                result.FlashTouched = true;
                int step = Math.Max(1, file.Lines.Count / 50);
                for (int i = 0; i < file.Lines.Count; i++)
                {
                    if (!IsConnected)
                    {
                        return Ended(result, FirmwareLoadOutcome.Lost, "the link went while the flash was being written");
                    }
                    result.LinesSent = i + 1;
                    if (i % step == 0 || i == file.Lines.Count - 1)
                    {
                        Report(progress, FirmwareLoadStage.Flashing, (int)(100L * (i + 1) / file.Lines.Count), false);
                        await Task.Delay(1).ConfigureAwait(false);
                    }
                }

                Say(log, "Restarting the motor");
                Report(progress, FirmwareLoadStage.Restarting, 100, false);
                await Task.Delay(20).ConfigureAwait(false);
                lock (gate)
                {
                    if (!connected)
                    {
                        return Ended(result, FirmwareLoadOutcome.Lost, "the link went while the motor restarted");
                    }
                    flashing = false;
                    inFlashModule = false;
                    if (file.Version != null)
                    {
                        firmwareVersion = file.Version;
                    }
                }
                result.Checksum = file.Checksum;
                Say(log, "Checksum " + file.Checksum);
                return Ended(result, FirmwareLoadOutcome.Updated, null);
            }
            finally
            {
                lock (gate)
                {
                    updatingFirmware = false;
                    flashing = false;
                }
                result.Took = took.Elapsed;
                OnFirmwareChanged();
            }
        }

        public override string ToString()
        {
            return MotorSerialNo + " at " + Address;
        }

        // Called by UDPListener.Disconnect: the network motors go.
        internal static void DisconnectUdp()
        {
            List<MotorConnection> motors;
            lock (busGate)
            {
                motors = bus.Values.ToList();
            }
            foreach (MotorConnection motor in motors.Where(m => m.IsUdp))
            {
                motor.Disconnect();
            }
        }

        // --- what CML and Spline ask of the motor ---

        internal ushort DataPeriod
        {
            get { lock (gate) return (ushort)dataPeriodMs; }
            set
            {
                lock (gate)
                {
                    dataPeriodMs = value;
                    TimeMotionLocked();
                }
            }
        }

        // The input whose K27 digit is 2, counted from the right; 0 for none.
        internal short HomeSensor
        {
            get
            {
                string digits = K27Text(k[27]);
                int at = digits.IndexOf('2');
                return (short)(at >= 0 ? digits.Length - at : 0);
            }
            set
            {
                var digits = new StringBuilder(K27Text(k[27]));
                digits.Replace('2', '0');
                int at = digits.Length - value;
                if (value >= 2 && value <= 4 && at >= 0)
                {
                    digits[at] = '2';
                }
                short word;
                if (short.TryParse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out word))
                {
                    k[27] = word;
                }
            }
        }

        internal void Enable(bool on)
        {
            if (!on)
            {
                StopMotion("The motor was disabled");
            }
            lock (gate)
            {
                enabled = on;
            }
            Changed("Status");
        }

        internal void StopMotion(string why)
        {
            PositionFollower ending;
            bool wasStreaming;
            lock (gate)
            {
                wasStreaming = streaming;
                streaming = false;
                homing = false;
                ending = follower;
                follower = null;
                followMoving = false;
                TimeMotionLocked();
            }
            if (ending != null)
            {
                ending.End(why, false);
            }
            Changed(wasStreaming ? "SplineStreaming" : null, "Status");
        }

        internal void Home(int to = 0)
        {
            PositionFollower ending;
            bool wasStreaming;
            lock (gate)
            {
                if (!connected || !enabled)
                {
                    return;
                }
                wasStreaming = streaming;
                streaming = false;
                ending = follower;
                follower = null;
                followMoving = false;
                homing = true;
                goal = to;
                TimeMotionLocked();
            }
            if (ending != null)
            {
                ending.End("The motor went home", false);
            }
            Changed(wasStreaming ? "SplineStreaming" : null, "Status");
        }

        internal void Capture(bool on)
        {
            lock (gate)
            {
                if (on && !connected)
                {
                    return;
                }
                if (on && !capturing)
                {
                    captureStart = clock.ElapsedMilliseconds;
                    lastSamplePosition = position;
                    lastSampleAt = captureStart;
                }
                capturing = on;
                TimeMotionLocked();
            }
        }

        internal void RunSpline(int[] pulses, int intervalMs, int streamIntervalMs)
        {
            PositionFollower ending;
            bool started;
            lock (gate)
            {
                if (!connected || !enabled || pulses == null || pulses.Length == 0 || intervalMs < 1)
                {
                    return;
                }
                ending = follower;
                follower = null;
                followMoving = false;
                homing = false;
                runPulses = (int[])pulses.Clone();
                runIntervalMs = intervalMs;
                runStreamMs = Math.Max(0, streamIntervalMs);
                runStart = clock.ElapsedMilliseconds;
                lastSamplePosition = position;
                lastSampleAt = runStart;
                started = !streaming;
                streaming = true;
                TimeMotionLocked();
            }
            if (ending != null)
            {
                ending.End("The motor started a show", false);
            }
            if (started)
            {
                Changed("SplineStreaming", "Status");
            }
        }

        internal void RunShow(int number, int streamIntervalMs)
        {
            MotorLoadSpline show;
            lock (gate)
            {
                if (number < 1 || number > shows.Count)
                {
                    return;
                }
                show = shows[number - 1];
            }
            RunSpline(show.Pulses, show.IntervalMs, streamIntervalMs);
        }

        // --- what a PositionFollower asks of the motor ---

        // Null when it has the motor now; otherwise why not. The follower it took over from is given back.
        internal string TakeFollower(PositionFollower next, out PositionFollower previous)
        {
            previous = null;
            lock (gate)
            {
                if (!connected)
                {
                    return "The motor is not connected";
                }
                if (streaming)
                {
                    return "The motor is running a show";
                }
                if (updatingFirmware)
                {
                    return "The motor's firmware is being updated";
                }
                if (follower != next)
                {
                    previous = follower;
                }
                follower = next;
                homing = false;
                enabled = true;
                TimeMotionLocked();
            }
            Changed("Status");
            return null;
        }

        // Moves the motor for its follower; false when the follower no longer has it.
        internal bool FollowMove(PositionFollower who, int to, bool moving)
        {
            bool moved;
            bool statusChanged;
            lock (gate)
            {
                if (!connected || follower != who)
                {
                    return false;
                }
                moved = position != to;
                position = to;
                statusChanged = followMoving != moving;
                followMoving = moving;
            }
            Changed(moved ? "Position" : null, statusChanged ? "Status" : null);
            return true;
        }

        internal void ReleaseFollower(PositionFollower who)
        {
            lock (gate)
            {
                if (follower != who)
                {
                    return;
                }
                follower = null;
                followMoving = false;
            }
            Changed("Status");
        }

        // --- the link ---

        private void Queue(string text, int delayMs)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            BlockingCollection<Outgoing> queue;
            lock (gate)
            {
                if (!connected)
                {
                    return;
                }
                queue = outgoing;
            }
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    queue.Add(new Outgoing(line, delayMs));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        private void Pump(object state)
        {
            var queue = (BlockingCollection<Outgoing>)state;
            foreach (Outgoing line in queue.GetConsumingEnumerable())
            {
                lock (gate)
                {
                    if (!connected || !ReferenceEquals(queue, outgoing))
                    {
                        continue;
                    }
                }
                Raise(LineSent, new MotorLineEventArgs(line.Text, MotorLineKind.Sent));
                Thread.Sleep(EchoMs);
                Raise(LineSent, new MotorLineEventArgs(line.Text, MotorLineKind.Received));
                foreach (string reply in Carry(line.Text))
                {
                    Raise(LineReceived, new MotorLineEventArgs(reply, MotorLineKind.Received));
                }
                if (line.DelayMs > 0)
                {
                    Thread.Sleep(line.DelayMs);
                }
            }
        }

        // Carries out one line, giving back the replies.
        private IList<string> Carry(string text)
        {
            var replies = new List<string>();
            var changed = new List<string>();
            bool home = false;
            int homeTo = 0;
            lock (gate)
            {
                foreach (string part in text.Split(','))
                {
                    string statement = part.Trim();
                    if (inBlock)
                    {
                        inBlock = !BlockEnd.IsMatch(statement);
                        continue;
                    }
                    if (BlockStart.IsMatch(statement))
                    {
                        inBlock = true;
                        continue;
                    }
                    if (statement.StartsWith("$", StringComparison.Ordinal))
                    {
                        programSaved = true;
                        hasProgram = true;
                        changed.Add("HasProgram");
                        if (Answers)
                        {
                            replies.Add("Saved.");
                        }
                        continue;
                    }
                    if (statement.StartsWith("|", StringComparison.Ordinal))
                    {
                        home = true;
                        homeTo = 0;
                        continue;
                    }
                    Match place = PLine.Match(statement);
                    int number;
                    int pulses;
                    if (place.Success && int.TryParse(place.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number)
                        && int.TryParse(place.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out pulses))
                    {
                        positions[number] = pulses;
                        continue;
                    }
                    Match run = RunLine.Match(statement);
                    if (run.Success && int.TryParse(run.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                    {
                        home = true;
                        homeTo = positions.TryGetValue(number, out homeTo) ? homeTo : position;
                        continue;
                    }
                    Match set = KLine.Match(statement);
                    if (set.Success)
                    {
                        int register;
                        long value;
                        if (int.TryParse(set.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out register)
                            && register < k.Length
                            && long.TryParse(set.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                        {
                            k[register] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
                            if (register == 37)
                            {
                                resolution = new MotorResolution(k[37]);
                                changed.Add("Resolution");
                            }
                        }
                        continue;
                    }
                    Match query = QueryLine.Match(statement);
                    if (query.Success && Answers)
                    {
                        string id = query.Groups[2].Success ? query.Groups[2].Value : "1";
                        if (query.Groups[1].Value == "99")
                        {
                            replies.Add("Ux." + id + "=" + StatusNow().ToString(CultureInfo.InvariantCulture));
                        }
                        else if (query.Groups[1].Value == "96")
                        {
                            replies.Add("Px." + id + "=" + position.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            if (home)
            {
                Home(homeTo);
            }
            Changed(changed.ToArray());
            return replies;
        }

        // --- motion and streaming ---

        private int StatusNow()
        {
            if (!enabled)
            {
                return StatusDisabled;
            }
            return streaming || homing || followMoving ? StatusMoving : StatusInPosition;
        }

        // Starts, retimes or stops the motion timer for what is going on.
        private void TimeMotionLocked()
        {
            bool active = connected && (streaming || capturing || homing);
            if (!active)
            {
                if (motionTimer != null)
                {
                    motionTimer.Dispose();
                    motionTimer = null;
                }
                return;
            }

            int data = dataPeriodMs > 0 ? dataPeriodMs : DefaultPeriodMs;
            int period = streaming ? (runStreamMs > 0 ? runStreamMs : data) : capturing ? data : MotionPeriodMs;
            if (motionTimer == null)
            {
                lastTickAt = clock.ElapsedMilliseconds;
                motionPeriod = period;
                motionTimer = new Timer(Tick, null, period, period);
            }
            else if (period != motionPeriod)
            {
                motionPeriod = period;
                motionTimer.Change(period, period);
            }
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1)
            {
                return;
            }
            try
            {
                bool sample = false;
                int time = 0;
                int at = 0;
                int speed = 0;
                int torque = 0;
                int point = 0;
                var changed = new List<string>();
                lock (gate)
                {
                    if (!connected)
                    {
                        return;
                    }
                    long now = clock.ElapsedMilliseconds;
                    double seconds = Math.Max(1, now - lastTickAt) / 1000.0;
                    lastTickAt = now;
                    int before = position;
                    int statusBefore = StatusNow();

                    if (streaming)
                    {
                        int elapsed = (int)(now - runStart);
                        int length = (runPulses.Length - 1) * runIntervalMs;
                        if (elapsed >= length)
                        {
                            elapsed = length;
                            streaming = false;
                            changed.Add("SplineStreaming");
                        }
                        position = SplineAt(runPulses, runIntervalMs, elapsed);
                        point = Math.Min(runPulses.Length - 1, elapsed / runIntervalMs);
                        time = elapsed;
                        sample = true;
                    }
                    else if (homing)
                    {
                        int step = (int)Math.Max(1, HomeSpeed * seconds);
                        position = Math.Abs(goal - position) <= step ? goal : position + Math.Sign(goal - position) * step;
                        homing = position != goal;
                    }

                    if (capturing && !sample)
                    {
                        time = (int)(now - captureStart);
                        sample = true;
                    }
                    if (sample)
                    {
                        long since = Math.Max(1, now - lastSampleAt);
                        speed = (int)Math.Round((position - lastSamplePosition) * 1000.0 / since);
                        torque = Math.Min(100, Math.Abs(speed) / 1000);
                        lastSamplePosition = position;
                        lastSampleAt = now;
                        at = position;
                    }
                    if (position != before)
                    {
                        changed.Add("Position");
                    }
                    if (StatusNow() != statusBefore)
                    {
                        changed.Add("Status");
                    }
                    TimeMotionLocked();
                }

                if (sample)
                {
                    ReceivedStreamHandler handler = receivedStream;
                    if (handler != null)
                    {
                        try
                        {
                            handler(time, at, speed, torque, point);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("CoolMuscle stand-in: a stream handler threw: " + e.Message);
                        }
                    }
                }
                Changed(changed.ToArray());
            }
            finally
            {
                Interlocked.Exchange(ref ticking, 0);
            }
        }

        // The point of the run at a time, on the Catmull-Rom curve, the ends carried on straight.
        private static int SplineAt(int[] y, int intervalMs, int ms)
        {
            int at = ms / intervalMs;
            int local = ms % intervalMs;
            if (y.Length == 1 || at >= y.Length - 1)
            {
                return y[y.Length - 1];
            }
            double y1 = y[at];
            double y2 = y[at + 1];
            double y0 = at > 0 ? y[at - 1] : y1 - (y2 - y1);
            double y3 = at + 2 < y.Length ? y[at + 2] : y2 + (y2 - y1);
            return (int)Math.Round(CMSpline.PositionAt(y0, y1, y2, y3, local, intervalMs));
        }

        // --- the memory room ---

        private void WriteTick(object state)
        {
            bool changed;
            lock (gate)
            {
                if (!writing || (int)state != writeRound)
                {
                    return;
                }
                writeDone = Math.Min(writeTotal, writeDone + WordsPerTick);
                int percent = (int)Math.Min(99, 100 * writeDone / writeTotal);
                if (writeDone >= writeTotal)
                {
                    shows = writingShows;
                    StopWritingLocked();
                    percent = 100;
                }
                changed = percent != transmitPercent;
                transmitPercent = percent;
            }
            if (changed)
            {
                Changed("TransmitPercent");
            }
        }

        private void StopWritingLocked()
        {
            writing = false;
            writingShows = null;
            if (writeTimer != null)
            {
                writeTimer.Dispose();
                writeTimer = null;
            }
        }

        // --- helpers ---

        // The motors the setting names, serial number and address (null where none is given), first mention kept.
        private static IList<KeyValuePair<string, string>> Named()
        {
            var named = new List<KeyValuePair<string, string>>();
            string setting = Environment.GetEnvironmentVariable(MotorsSetting);
            if (string.IsNullOrWhiteSpace(setting))
            {
                return named;
            }
            foreach (string entry in setting.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = entry.Trim();
                int at = text.IndexOf('@');
                string serial = (at >= 0 ? text.Substring(0, at) : text).Trim();
                string where = at >= 0 ? text.Substring(at + 1).Trim() : null;
                if (serial.Length == 0 || named.Any(n => n.Key == serial))
                {
                    continue;
                }
                named.Add(new KeyValuePair<string, string>(serial, string.IsNullOrEmpty(where) ? null : where));
            }
            return named;
        }

        private static string K27Text(int k27)
        {
            return k27.ToString("0000", CultureInfo.InvariantCulture);
        }

        private static FirmwareLoadResult Ended(FirmwareLoadResult result, FirmwareLoadOutcome outcome, string reason)
        {
            result.Outcome = outcome;
            result.Reason = reason;
            return result;
        }

        private static void Report(IProgress<FirmwareLoadProgress> progress, FirmwareLoadStage stage, int percent, bool canCancel)
        {
            if (progress != null)
            {
                progress.Report(new FirmwareLoadProgress(stage, percent, canCancel));
            }
        }

        private static void Say(Action<string> log, string line)
        {
            if (log != null)
            {
                log(line);
            }
        }

        private void Raise(EventHandler<MotorLineEventArgs> handler, MotorLineEventArgs e)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this, e);
            }
            catch (Exception x)
            {
                Trace.WriteLine("CoolMuscle stand-in: a line handler threw: " + x.Message);
            }
        }

        private void OnFirmwareChanged()
        {
            EventHandler handler = FirmwareChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Changed(params string[] names)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null || names == null)
            {
                return;
            }
            foreach (string name in names.Where(n => n != null).Distinct())
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private sealed class Outgoing
        {
            internal Outgoing(string text, int delayMs)
            {
                Text = text;
                DelayMs = delayMs;
            }

            internal string Text { get; private set; }

            internal int DelayMs { get; private set; }
        }
    }
}
