using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Programming;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
   // The view model of the motor terminal: what is typed to the selected axis' motor and what
   // comes back, the program that is loaded into it, and the firmware it runs.
   //
   // What is typed and what comes back is kept here, one transcript per axis, rather than in the
   // link, which only passes on what it sends and receives.
   //
   // The link reports back on the driver's own thread, so the lines are queued as they arrive and
   // taken back on the UI thread.
   public class AxisMotorViewModel : ViewModelBase
   {
      // This file reads from the motor, so it gets to log what it sends and what comes back.
      private static readonly ILog Log = LogManager.GetLogger(typeof(AxisMotorViewModel));

      // How many typed commands are remembered for the arrow keys, and how many lines each
      // terminal keeps.
      public const int HistoryKept = 25;
      public const int LinesKept = 5000;

      /// <summary>
      /// One axis' transcript and link. The owner keeps one per axis id, and its own properties
      /// read this state only while this is the selected terminal.
      /// </summary>
      private sealed class AxisTerminal
      {
         private readonly AxisMotorViewModel owner;
         private Axis axis;

         // The motor's driver raises LineReceived on its own timer, so the lines are parked here
         // and the UI thread is told that there are some.
         private readonly ConcurrentQueue<Incoming> incoming = new ConcurrentQueue<Incoming>();
         /// <summary>
         /// 1 from the moment a drain is posted until it begins, 0 otherwise.
         /// </summary>
         private int drainQueued;

         // What was typed and is still to come back, and how many loads are filling Lines, since
         // the motor echoes what it is sent.
         private readonly List<string> typedWaiting = new List<string>();
         private int loads;

         internal AxisTerminal(AxisMotorViewModel owner, Axis axis)
         {
            this.owner = owner;
            this.axis = axis;
            Lines = new ObservableCollection<TerminalLine>();
            FirmwareResult = string.Empty;
            LoadResult = string.Empty;
         }

         // The terminal's own scroll-back, kept per axis.
         internal ObservableCollection<TerminalLine> Lines { get; private set; }

         // The link being listened to, and whether this axis is the one shown.
         internal IMotorLink Link { get; private set; }
         internal bool Selected { get; set; }

         // Whether a program is being loaded into this axis.
         internal bool Loading
         {
            get { return loads > 0; }
         }

         // Whether a firmware file is being written into this axis' motor.
         internal bool UpdatingFirmware { get; private set; }

         // What had come of the last firmware update of this axis, and whether that counts as
         // going wrong.
         internal string FirmwareResult { get; private set; }
         internal bool FirmwareFailed { get; private set; }

         internal void BeginFirmware()
         {
            UpdatingFirmware = true;
            FirmwareResult = string.Empty;
            FirmwareFailed = false;
            UpdateLink();
         }

         internal void EndFirmwareResult(string result, bool failed)
         {
            FirmwareResult = result;
            FirmwareFailed = failed;
         }

         internal void EndFirmware()
         {
            UpdatingFirmware = false;
            UpdateLink();
         }

         internal int LoadPercent { get; private set; }
         internal string LoadResult { get; private set; }
         internal bool LoadFailed { get; private set; }

         // The axis this is now for, when the same id comes back as another object.
         internal void MoveTo(Axis now)
         {
            // The same object is no change, and the link is left as it is.
            if (Object.ReferenceEquals(axis, now))
               return;

            // Detached while the old axis is still held, then linked again through the new
            // object's motor.
            Detach();
            axis = now;
            UpdateLink();
         }

         // Whether there is a terminal over this motor at all, which there is only while it is
         // selected and the terminal is shown.
         internal bool Open
         {
            get { return Selected && owner.terminalOpen; }
         }

         // Connects to the axis' motor if the terminal is open and there is one, and otherwise lets
         // go of it. Called as the terminal is shown and hidden and as the axes change.
         internal void UpdateLink()
         {
            IMotorLink link = Open ? owner.linkFor(axis) : null;
            // Compared with Equals rather than by reference. The default linkFor makes a new
            // MotorLink on every call, and a link equal to the one already listened to keeps its
            // handlers instead of being swapped.
            if (Object.Equals(link, Link))
               return;

            // The old handlers come off before the new ones go on, so only one link at a time
            // feeds this terminal.
            Detach();
            if (link == null)
               return;

            Link = link;
            Link.LineReceived += Link_LineReceived;
            Link.LineSent += Link_LineSent;
         }

         internal void Detach()
         {
            if (Link == null)
               return;

            Link.LineReceived -= Link_LineReceived;
            Link.LineSent -= Link_LineSent;
            Link = null;
         }

         // What the person typed, shown and sent. The motor answers with prompts etc the
         // same as it does to anyone, and those go through too.
         internal void Typed(string text)
         {
            // Lines queued before this one are drained first, so the transcript keeps the order in
            // which things happened.
            Drain();
            // An empty command is still sent as a bare return, but nothing waits for its echo.
            if (text.Length > 0)
               typedWaiting.Add(text);

            Add(new TerminalLine("> " + text, TerminalLineKind.Typed));
            // Link has to be set here, which Send ensures through CanType and IsConnected. Each
            // command goes out ended by a carriage return.
            Link.Write(text + "\r");
         }

         // Something the terminal is telling the person, not the motor: a finished load or a wrong
         // answer. Nothing is sent for it.
         internal void Note(string text, bool error)
         {
            Drain();
            Add(new TerminalLine(text, error ? TerminalLineKind.Error : TerminalLineKind.Status));
         }

         // A program is being sent to this motor, and the progress of it is reported as it goes.
         internal void BeginLoad()
         {
            // A counter, not a flag, so overlapping loads into one axis keep Loading true until
            // the last one ends.
            loads++;
            LoadPercent = 0;
            LoadResult = string.Empty;
            LoadFailed = false;
            UpdateLink();
         }

         internal void EndLoad(string result, bool failed)
         {
            // Said in the transcript whichever way it went.
            Note(result, failed);

            // Note runs while loads is still above zero. Its drain therefore still shows the last
            // program lines that came back as Program lines, before Loading turns false.
            loads--;
            // A failed load keeps the percentage it reached, and one that went through shows 100.
            LoadPercent = failed ? LoadPercent : 100;
            LoadFailed = failed;
            LoadResult = result;
            UpdateLink();
         }

         // How far along the program being loaded now is.
         internal void SetPercent(int percent)
         {
            LoadPercent = percent;
            // The owner's LoadPercent reads the selected terminal, so only that terminal's change
            // is raised.
            if (Selected)
               owner.RaisePropertyChanged("LoadPercent");
         }

         private void Link_LineReceived(object sender, MotorLineEventArgs e)
         {
            Queue(new Incoming(e, false));
         }

         private void Link_LineSent(object sender, MotorLineEventArgs e)
         {
            Queue(new Incoming(e, true));
         }

         private void Queue(Incoming line)
         {
            incoming.Enqueue(line);
            // Only the first line since the last drain posts one, and the rest are handled by that
            // drain. Exchange keeps this true when both events fire at the same moment on the
            // driver's thread.
            if (Interlocked.Exchange(ref drainQueued, 1) == 0)
               owner.post(Drain);
         }

         private void Drain()
         {
            // The flag is cleared before the queue is emptied, not after. A line queued while this
            // loop runs then posts another drain instead of waiting unseen. At worst that posted
            // drain finds the queue already empty.
            Interlocked.Exchange(ref drainQueued, 0);

            Incoming line;
            while (incoming.TryDequeue(out line))
            {
               string text = line.Args.Line;

               // Both branches take only lines of kind Received. A sent line either answers the
               // oldest typed command still waiting, which must match it exactly and in order, or
               // is shown as program text while a load runs. Any other sent line is dropped, since
               // Typed has already shown what was typed.
               if (line.Sent)
               {
                  // What the view typed came back - the view has shown it already.
                  if (line.Args.Kind == MotorLineKind.Received && typedWaiting.Count > 0 && typedWaiting[0] == text)
                     typedWaiting.RemoveAt(0);

                  // A load is filling this transcript with the program, which is shown marked as
                  // such - only while one is running.
                  else if (line.Args.Kind == MotorLineKind.Received && Loading)
                     Add(new TerminalLine("> " + text, TerminalLineKind.Program));
               }
               else if (line.Args.Kind == MotorLineKind.Received)
                  Add(new TerminalLine(text, TerminalLineKind.Received));
            }

            if (Selected)
               owner.SaveCommand.RaiseCanExecuteChanged();
         }

         private void Add(TerminalLine line)
         {
            // Nothing is kept while the terminal is closed or another axis is shown. A load into
            // an axis that isn't shown leaves nothing in its transcript.
            if (!Open)
               return;

            // At most LinesKept (5000) lines are kept, and the 5001st pushes out the oldest.
            if (Lines.Count >= LinesKept)
               Lines.RemoveAt(0);

            Lines.Add(line);
         }

         /// <summary>
         /// Sent marks a line raised by LineSent rather than LineReceived.
         /// </summary>
         private struct Incoming
         {
            internal readonly MotorLineEventArgs Args;
            internal readonly bool Sent;

            internal Incoming(MotorLineEventArgs args, bool sent)
            {
               Args = args;
               Sent = sent;
            }
         }
      }

      private readonly IDataService dataService;
      private readonly IDialogService dialogService;
      private readonly Func<Axis, IMotorLink> linkFor;
      private readonly Action<Action> post;
      private readonly Func<string> defaultProgramPath;

      // The firmware file the program carries, and its version.
      private readonly Func<FirmwareFile> firmwareFile;
      private readonly Func<string> firmwareVersion;

      // Every axis that has been shown, by id, with its transcript.
      private readonly Dictionary<Guid, AxisTerminal> terminals = new Dictionary<Guid, AxisTerminal>();
      private readonly ObservableCollection<TerminalLine> noLines = new ObservableCollection<TerminalLine>();
      private readonly List<string> history = new List<string>();

      // The links of the project's axes, watched for whether they are streaming.
      private readonly List<IMotorLink> streamLinks = new List<IMotorLink>();

      // The program text each axis had when it was last compiled.
      private readonly Dictionary<Guid, string> compiledPrograms = new Dictionary<Guid, string>();

      private Axis axis;
      private AxisTerminal current;
      private string command = string.Empty;
      private int historyIndex;
      private bool terminalOpen;

      // How many program loads and firmware updates are running.
      private int loadsRunning;
      private int firmwareRunning;

      // The link of the shown axis whose firmware changes are being watched.
      private IMotorLink firmwareWatched;

      private bool cleanedUp;

      // How many firmware updates are writing a motor's flash now, across every view model.
      private static int writingFlash;

      private static string SafeFileName(string name)
      {
         char[] invalid = Path.GetInvalidFileNameChars();
         // Each character not allowed in a file name becomes an underscore, so "A/B" gives "A_B".
         // A null name, or one that trims to nothing, becomes "Axis".
         var safe = new string((name ?? "Axis").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();

         return safe.Length == 0 ? "Axis" : safe;
      }

      public AxisMotorViewModel(IDataService dataService, IDialogService dialogService)
         : this(dataService, dialogService,
                a => a != null && a.Motor != null ? new MotorLink(a.Motor) : null,
                DispatcherPost(),
                () => MotorProgram.DefaultPath,
                () => EmbeddedFirmware.File,
                () => EmbeddedFirmware.Version)
      {
      }

      internal AxisMotorViewModel(IDataService dataService, IDialogService dialogService,
                                  Func<Axis, IMotorLink> linkFor, Action<Action> post,
                                  Func<string> defaultProgramPath)
         : this(dataService, dialogService, linkFor, post, defaultProgramPath,
                () => EmbeddedFirmware.File, () => EmbeddedFirmware.Version)
      {
      }

      internal AxisMotorViewModel(IDataService dataService, IDialogService dialogService,
                                  Func<Axis, IMotorLink> linkFor, Action<Action> post,
                                  Func<string> defaultProgramPath, Func<FirmwareFile> firmwareFile,
                                  Func<string> firmwareVersion)
      {
         this.dataService = dataService;
         this.dialogService = dialogService;
         this.linkFor = linkFor;
         this.post = post;
         this.defaultProgramPath = defaultProgramPath;
         this.firmwareFile = firmwareFile;
         this.firmwareVersion = firmwareVersion;

         SendCommand = new RelayCommand(Send, CanSend);
         ClearCommand = new RelayCommand(Clear, HasAxis);
         SaveCommand = new RelayCommand(SaveToFile, HasLines);
         UpdateFirmwareCommand = new RelayCommand(UpdateFirmware, CanUpdateFirmware);
         // The program commands are made before Follow runs, because Follow raises their
         // CanExecuteChanged through RaiseState.
         InitializeProgram();

         dataService.PropertyChanged += DataService_PropertyChanged;
         WatchStreams();
         Follow(dataService.SelectedAxis);
      }

      // The links raise their events on their own timers, so what they say is posted back to the
      // UI thread.
      private static Action<Action> DispatcherPost()
      {
         // This captures the dispatcher of the constructing thread, so the public constructor has
         // to run on the UI thread. Background priority puts the posted work behind input and
         // rendering.
         Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
         return a => dispatcher.BeginInvoke(DispatcherPriority.Background, a);
      }

      public RelayCommand SendCommand { get; private set; }
      public RelayCommand ClearCommand { get; private set; }

      // Writes what the terminal has shown of this motor to a file.
      public RelayCommand SaveCommand { get; private set; }

      public RelayCommand UpdateFirmwareCommand { get; private set; }

      // The transcript of the axis shown.
      public ObservableCollection<TerminalLine> Lines
      {
         get { return current != null ? current.Lines : noLines; }
      }

      // What is being typed into the command box.
      public string Command
      {
         get { return command; }
         set
         {
            if (Set(ref command, value ?? string.Empty, false, "Command"))
               SendCommand.RaiseCanExecuteChanged();
         }
      }

      // The program text of the current axis.
      public string ProgramText
      {
         get { return axis != null ? axis.Program : string.Empty; }
         set
         {
            if (axis == null)
               return;
            string text = value ?? string.Empty;
            if (text == axis.Program)
               return;
            // The text before the first change counts as compiled.
            if (!compiledPrograms.ContainsKey(axis.Id))
               compiledPrograms[axis.Id] = axis.Program;

            // Set around the write so that a Program change the axis raises during it is not
            // raised back to the text box as ProgramText. The finally clears it even if the setter
            // throws.
            writingProgram = true;
            try { axis.Program = text; }
            finally { writingProgram = false; }

            ShowProgramMessage(NeedsCompile(axis) ? UIStrings.ProgramNotCompiled : string.Empty, false);
            RaisePropertyChanged("HasOwnProgram");
         }
      }

      // Whether this axis' program has been typed into since it last compiled.
      internal bool NeedsCompile(Axis a)
      {
         string compiled;
         // An axis with no recorded text has not been edited here and needs no compile. The
         // records are forgotten when the project changes.
         return a != null && compiledPrograms.TryGetValue(a.Id, out compiled) && a.Program != compiled;
      }

      private void MarkCompiled(Axis a)
      {
         compiledPrograms[a.Id] = a.Program;
         RaiseLoadState();
      }

      // The defaults section sent ahead of the program for the axis shown.
      private string programHeader = string.Empty;

      private string DefaultTextOrEmpty()
      {
         return ReadDefaultText(defaultProgramPath(), false) ?? string.Empty;
      }

      internal string AxisDefaultText(Axis a, string defaultText)
      {
         if (a == null || string.IsNullOrEmpty(defaultText))
            return defaultText;
         return AxisProgram.DefaultFor(defaultText, MotorDefaults.For(a, linkFor(a)));
      }

      // The axis' settings changed what is sent ahead of the program, so the header and the
      // compiled text are worked out again.
      private void AxisDefaultsChanged()
      {
         if (axis == null)
            return;

         string headed = AxisDefaultText(axis, DefaultTextOrEmpty());
         string header = AxisProgram.Header(headed);
         // An unchanged header leaves both the header and the text to be sent as they are.
         if (header == programHeader)
            return;

         programHeader = header;
         RaisePropertyChanged("ProgramHeader");
         RaisePropertyChanged("ProgramHeaderLines");

         // With nothing compiled yet there is no text to be sent to rebuild, and the next compile
         // uses the new header.
         if (lastCompiled == null)
            return;

         cmlText = string.Join("\r\n", AxisProgram.LinesToLoad(headed, lastCompiled));
         cmlHeaderLines = AxisProgram.DefaultLines(headed).Count;
         RaisePropertyChanged("CmlText");
         RaisePropertyChanged("CmlHeaderLines");
      }

      // The defaults section every program starts with, as it is sent ahead of it.
      public string ProgramHeader
      {
         get { return programHeader; }
      }

      // How many lines ProgramHeader takes, so that a line of the program can be numbered as it
      // is sent.
      public int ProgramHeaderLines
      {
         get { return LineBreaks(programHeader); }
      }

      // Whether the axis has a program of its own, rather than the default one.
      public bool HasOwnProgram
      {
         get { return axis != null && axis.Program.Length > 0; }
      }

      // What the axis' program was last compiled to, and that as it would be sent.
      private IList<string> lastCompiled;
      private string cmlText = string.Empty;
      private int cmlHeaderLines;

      // The message under the program, and whether it is a problem rather than the result of one.
      private string programMessage = string.Empty;
      private bool programMessageIsError;

      // Whether the program is shown as what the motor will be sent.
      private bool showCml;
      private static readonly Regex LineBreak = new Regex(@"\r\n|\r|\n", RegexOptions.CultureInvariant);

      // Whether the program is being written into the axis now, so the text box writing it is not
      // handed it back again through ProgramText.
      private bool writingProgram;

      public RelayCommand CompileCommand { get; private set; }
      public RelayCommand LoadProgramCommand { get; private set; }
      public RelayCommand ShowCodeCommand { get; private set; }

      public event EventHandler<int> ProgramLineChosen;

      private void InitializeProgram()
      {
         CompileCommand = new RelayCommand(CompileProgram, HasAxis);
         LoadProgramCommand = new RelayCommand(LoadProgram, CanLoadProgram);
         ShowCodeCommand = new RelayCommand(ShowCode);
      }

      private void ShowCode()
      {
         SetCml(false);
      }

      // Which of the two the program is shown as - the source, or what will be sent.
      public bool ShowCmp
      {
         get { return !showCml; }
         set { if (value) SetCml(false); }
      }

      public bool ShowCml
      {
         get { return showCml; }
         set
         {
            // Only switching this on does anything. Switching back to the source is done through
            // ShowCmp.
            if (!value || showCml)
            {
               return;
            }

            if (Compile())
            {
               // The compiled text is already there.
               SetCml(true);
            }
            else
            {
               // The failed compile left showCml false, but the view has already ticked the
               // choice, so both are raised to put it back.
               RaiseCmlChoice();
            }
         }
      }

      public string CmlText
      {
         get
         {
            return cmlText;
         }
      }

      public int CmlHeaderLines
      {
         get
         {
            return cmlHeaderLines;
         }
      }

      public string ProgramMessage
      {
         get
         {
            return programMessage;
         }
      }

      public bool ProgramMessageIsError
      {
         get
         {
            return programMessageIsError;
         }
      }

      // The program of the axis now being shown, with nothing compiled or said about it yet.
      private void FollowProgram()
      {
         programHeader = AxisProgram.Header(AxisDefaultText(axis, DefaultTextOrEmpty()));
         lastCompiled = null;
         programMessage = string.Empty;
         programMessageIsError = false;
         showCml = false;

         RaisePropertyChanged("ProgramHeader");
         RaisePropertyChanged("ProgramHeaderLines");
         RaisePropertyChanged("ProgramText");
         RaisePropertyChanged("ProgramMessage");
         RaisePropertyChanged("ProgramMessageIsError");
         RaiseCmlChoice();
      }

      // The axis' own program changed, from the text box or from somewhere else.
      private void AxisProgramChanged()
      {
         if (!writingProgram)
            RaisePropertyChanged("ProgramText");

         RaisePropertyChanged("HasOwnProgram");
         RaiseLoadState();
      }

      private void RaiseProgramState()
      {
         RaisePropertyChanged("HasOwnProgram");
         // CompileCommand is null until InitializeProgram has run, and until then only the
         // property change is raised.
         if (CompileCommand == null)
            return;

         CompileCommand.RaiseCanExecuteChanged();
         RaiseLoadState();
      }

      private void RaiseLoadState()
      {
         if (LoadProgramCommand == null)
            return;

         LoadProgramCommand.RaiseCanExecuteChanged();
      }

      private void RaiseCmlChoice()
      {
         RaisePropertyChanged("ShowCml");
         RaisePropertyChanged("ShowCmp");
         RaisePropertyChanged("CmlText");
         RaisePropertyChanged("CmlHeaderLines");
      }

      private void SetCml(bool cml)
      {
         if (showCml == cml)
         {
            return;
         }

         showCml = cml;
         RaiseCmlChoice();
      }

      private void ShowProgramMessage(string message, bool error)
      {
         if (programMessage == message && programMessageIsError == error)
         {
            return;
         }

         programMessage = message ?? string.Empty;
         programMessageIsError = error;
         RaisePropertyChanged("ProgramMessage");
         RaisePropertyChanged("ProgramMessageIsError");
      }

      // Compiles the program shown, or says where it went wrong and returns null.
      private IList<string> CompileOrSay()
      {
         string source = ProgramText;
         try
         {
            return AxisProgram.CompiledLines(CmpCompiler.Compile(source));
         }
         catch (CompileException ex)
         {
            int at = ex.Index < 0 ? 0 : ProgramHeaderLines + LineOf(source, ex.Index);
            Log.InfoFormat("Program: {0}'s program doesn't compile: {1}{2}", axis.Name, ex.Message,
                           at > 0 ? " (line " + at.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty);
            ShowProgramMessage(at > 0 ? string.Format(CultureInfo.CurrentCulture, UIStrings.ProgramErrorLine, at, ex.Message) : ex.Message, true);
            SetCml(false);

            // The view is sent to a line only when there is one.
            if (at > 0)
            {
               EventHandler<int> handler = ProgramLineChosen;
               if (handler != null)
                  handler(this, at);
            }

            return null;
         }
      }

      private void CompileProgram()
      {
         Compile();
      }

      private bool Compile()
      {
         if (axis == null)
         {
            return false;
         }

         IList<string> lines = CompileOrSay();
         if (lines == null)
         {
            return false;
         }

         string headed = AxisDefaultText(axis, DefaultTextOrEmpty());
         lastCompiled = lines;
         cmlText = string.Join("\r\n", AxisProgram.LinesToLoad(headed, lines));
         cmlHeaderLines = AxisProgram.DefaultLines(headed).Count;
         RaisePropertyChanged("CmlText");
         RaisePropertyChanged("CmlHeaderLines");

         // Whether the program stays within what it may ask of the motor.
         ProgramRefusal refusal = AxisProgram.Check(headed, lines, ProgramText);
         if (refusal == null)
         {
            MarkCompiled(axis);
            ShowProgramMessage(CompiledText(lines.Count), false);
         }
         else
         {
            SayRefusal(refusal);
         }

         // Returns true whenever the program compiled, refused or not, since the text to be sent
         // is there to show. Only a program that passes the check is recorded as compiled.
         return true;
      }

      // A refusal the source is to blame for: say so, and point at the line when there is one.
      private void SayRefusal(ProgramRefusal refusal)
      {
         // Numbered across the header as CompileOrSay does. A CodeLine of 0 or less points
         // nowhere.
         int at = refusal.CodeLine > 0 ? ProgramHeaderLines + refusal.CodeLine : 0;

         ShowProgramMessage(RefusalText(refusal, ProgramHeaderLines), true);

         if (at <= 0)
            return;

         // The source is brought up only when there is a line in it to show.
         SetCml(false);

         EventHandler<int> handler = ProgramLineChosen;
         if (handler != null)
            handler(this, at);
      }
        
      internal static string RefusalText(ProgramRefusal refusal, int headerLines)
      {
         if (refusal.CodeLine <= 0)
            return refusal.Message;

         return string.Format(CultureInfo.CurrentCulture, UIStrings.ProgramErrorLine, headerLines + refusal.CodeLine, refusal.Message);
      }

      // What a compile that went through says, by how many lines it came to.
      private static string CompiledText(int lines)
      {
         // None, one and more each have their own string.
         if (lines == 0)
            return UIStrings.ProgramCompiledNone;

         if (lines == 1)
            return UIStrings.ProgramCompiledOne;

         return string.Format(CultureInfo.CurrentCulture, UIStrings.ProgramCompiledMany, lines);
      }

      // Only when the program on display is the one that was compiled.
      private bool CanLoadProgram()
      {
         return CanLoad() && !NeedsCompile(axis);
      }

      // Compiles the program, checks it, asks, and loads it into the selected axis' motor.
      private async void LoadProgram()
      {
         if (!CanLoadProgram())
         {
            return;
         }

         Axis target = axis;
         string defaultPath = defaultProgramPath();
         // The default file is read with a dialog on failure. A missing, unreadable or empty file
         // stops the load here.
         string text = ReadDefaultText(defaultPath, true);
         if (text == null)
         {
            return;
         }

         string headed = AxisDefaultText(target, text);

         // Compiled again from the text shown, which is the target's program while the selection
         // has not moved.
         IList<string> lines = CompileOrSay();
         if (lines == null)
         {
            return;
         }

         string held = ProgramHoldReason(target);
         if (held != null)
         {
            Log.InfoFormat("Program: {0}'s program not loaded: {1}", target.Name, held);
            ShowProgramMessage(held, true);
            return;
         }

         // Within the accelerations and speeds allowed - asked for here as well as when the
         // program is compiled.
         ProgramRefusal refusal = AxisProgram.Check(headed, lines, target.Program);
         if (refusal != null)
         {
            Log.InfoFormat("Program: {0}'s program not loaded: {1}", target.Name, refusal.Message);
            SayRefusal(refusal);
            return;
         }

         IList<string> toLoad = AxisProgram.LinesToLoad(headed, lines);
         string name = LoadName(target, defaultPath);
         string question = string.Format(CultureInfo.CurrentCulture,
            target.Program.Length > 0 ? UIStrings.ProgramConfirmLoad : UIStrings.MotorProgramConfirmDefault, target.Name);
         if (!dialogService.ConfirmDialog(question, UIStrings.MotorProgramConfirmButton, UIStrings.OptionsCancel, MessageKind.Warning))
         {
            return;
         }

         // The selection can change while the question waits for an answer, and so can other loads
         // and streams. Both are checked again against the axis captured before asking.
         if (!Object.ReferenceEquals(target, axis) || !CanLoadProgram())
         {
            return;
         }

         ShowProgramMessage(string.Empty, false);
         await LoadInto(target, name, toLoad);
      }

      private static string LoadName(Axis a, string defaultPath)
      {
         return a.Program.Length > 0 ? string.Format(CultureInfo.CurrentCulture, UIStrings.ProgramLoadName, a.Name)
                                     : UIStrings.MotorLoadDefaultProgram;
      }

      // What loading the axis' program would send, or why it would not be sent.
      internal MotorProgramPlan PlanProgram(Axis a)
      {
         string defaultPath = defaultProgramPath();
         // The same checks as LoadProgram, without dialogs and on a.Program rather than the text
         // box, so any axis can be planned. The header's line breaks are counted from a's own
         // header, because ProgramHeaderLines belongs to the axis shown.
         var plan = new MotorProgramPlan(LoadName(a, defaultPath), a.Program.Length > 0);

         string why;
         string text = ReadDefaultText(defaultPath, out why);
         if (text == null)
            return plan.Refused(why);

         // A program edited since its last compile is refused before it is compiled again.
         if (NeedsCompile(a))
            return plan.Refused(UIStrings.MotorLoadNotCompiled);

         string held = ProgramHoldReason(a);
         if (held != null)
            return plan.Refused(held);

         string headed = AxisDefaultText(a, text);
         IList<string> lines;
         try
         {
            lines = AxisProgram.CompiledLines(CmpCompiler.Compile(a.Program));
         }
         catch (CompileException ex)
         {
            string header = AxisProgram.Header(headed);
            int at = ex.Index < 0 ? 0 : LineBreaks(header) + LineOf(a.Program, ex.Index);
            string message = at > 0 ? string.Format(CultureInfo.CurrentCulture, UIStrings.ProgramErrorLine, at, ex.Message) : ex.Message;
            return plan.Refused(string.Format(CultureInfo.CurrentCulture, UIStrings.MotorLoadDoesNotCompile, message));
         }

         ProgramRefusal refusal = AxisProgram.Check(headed, lines, a.Program);
         if (refusal != null)
            return plan.Refused(RefusalText(refusal, LineBreaks(AxisProgram.Header(headed))));

         return plan.Loads(AxisProgram.LinesToLoad(headed, lines), lines.Count, a.AxisProperties.ResolutionK37);
      }

      // Why the axis' program cannot be loaded as things stand, or null.
      internal string ProgramHoldReason(Axis a)
      {
         // Homing parameters that don't fit the motor hold any load. An axis without homing
         // parameters passes this rule.
         if (a.AxisHomingParameters != null && !a.AxisHomingParameters.FitsMotor)
            return string.Format(CultureInfo.CurrentCulture, UIStrings.MotorLoadWhyHoming, a.Name);

         IMotorLink link = linkFor(a);
         // Without a connected link the spline version is taken as 0, which the resolution rule
         // below lets through.
         int splineVersion = link != null && link.IsConnected ? link.SplineVersion : 0;
         if (splineVersion > 0 && splineVersion < 3 && !a.AxisProperties.ResolutionToWrite.FullResolution)
            return string.Format(CultureInfo.CurrentCulture, UIStrings.MotorLoadWhyResolutionFirmware, a.Name, splineVersion);

         return null;
      }

      private static int LineBreaks(string text)
      {
         // Counts line breaks, not lines. "a\nb" gives 1, and a text ending in a break counts that
         // break too.
         return string.IsNullOrEmpty(text) ? 0 : LineBreak.Matches(text).Count;
      }

      // The line, counted from 1, that a position in the text is on.
      internal static int LineOf(string text, int index)
      {
         if (string.IsNullOrEmpty(text) || index <= 0)
            return 1;

         return LineBreaks(text.Substring(0, Math.Min(index, text.Length))) + 1;
      }

      // The link of an axis, for the others that load into it.
      internal IMotorLink LinkFor(Axis a)
      {
         return a != null ? linkFor(a) : null;
      }

      // The default program as text, or null with the reason why not - said in a dialog when
      // asked to.
      private string ReadDefaultText(string path, bool tell)
      {
         string why;
         string text = ReadDefaultText(path, out why);
         if (text == null && tell)
            dialogService.MessageDialog(why, MessageKind.Error);

         return text;
      }

      private static string ReadDefaultText(string path, out string why)
      {
         why = null;
         if (!File.Exists(path))
         {
            Log.Warn("Motor program: " + path + " isn't there");
            why = string.Format(CultureInfo.CurrentCulture, UIStrings.MotorProgramMissing, Path.GetFileName(path), Path.GetDirectoryName(path));
            return null;
         }

         string text;
         try
         {
            text = File.ReadAllText(path);
         }
         catch (Exception ex)
         {
            Log.Warn("Motor program: couldn't read " + path, ex);
            why = string.Format(CultureInfo.CurrentCulture, UIStrings.MotorProgramUnreadable, Path.GetFileName(path), ex.Message);
            return null;
         }

         // A file with nothing to send is said to be empty.
         if (MotorProgram.Prepare(text).Count == 0)
         {
            why = string.Format(CultureInfo.CurrentCulture, UIStrings.MotorProgramEmpty, Path.GetFileName(path));
            return null;
         }

         return text;
      }

      internal async Task<MotorProgramOutcome> LoadInto(Axis target, string file, IList<string> lines, Action<int> percent = null)
      {
         AxisTerminal terminal = TerminalOf(target);

         // loadsRunning goes up before anything is shown, so CanLoad refuses a second load as soon
         // as RaiseState runs. TerminalOf gives the target its own terminal even when it isn't the
         // axis shown.
         Interlocked.Increment(ref loadsRunning);
         terminal.BeginLoad();
         RaiseState();

         // The transcript says what is being loaded.
         terminal.Note(string.Format(CultureInfo.CurrentCulture, UIStrings.TerminalLoading, file), false);

         IMotorLink link = linkFor(target);
         string serial = target.SerialNo ?? "?";
         var watch = Stopwatch.StartNew();
         MotorProgramOutcome outcome;
         try
         {
            // Progress goes to the target's terminal and, when given, to the caller's own
            // callback.
            var progress = new CallerProgress<int>(p =>
            {
               terminal.SetPercent(p);
               if (percent != null)
                  percent(p);
            });
            // Any exception from the load is logged and counted as NotSent, so the load still ends
            // below.
            outcome = await MotorProgram.LoadAsync(link, lines, progress, 50, 15000);
         }
         catch (Exception ex)
         {
            Log.Error("Motor program: loading " + file + " into " + target.Name + " failed", ex);
            outcome = MotorProgramOutcome.NotSent;
         }
         Log.InfoFormat("Motor program: {0} into {1} ({2}), {3} lines: {4} after {5:0.0} s",
                        file, target.Name, serial, lines.Count, outcome, watch.Elapsed.TotalSeconds);

         // What it came to, for the terminal to say.
         string result = OutcomeText(outcome);
         // Only Saved and Sent count as having gone in.
         bool failed = outcome != MotorProgramOutcome.Saved && outcome != MotorProgramOutcome.Sent;

         // A program that went in is read back: the repeats and the resolution the motor now has.
         if (!failed && link != null)
            link.AskProgram();

         if (!failed && link != null)
            link.AskResolution();

         // EndLoad comes before the count drops, so the terminal's state is final by the time
         // RaiseState reports the load as over.
         terminal.EndLoad(result, failed);
         Interlocked.Decrement(ref loadsRunning);
         RaiseState();

         return outcome;
      }

      internal static string OutcomeText(MotorProgramOutcome outcome)
      {
         // Only the two outcomes that went in carry the time. Any outcome not listed reads as not
         // connected.
         string at = DateTime.Now.ToString("t", CultureInfo.CurrentCulture);

         switch (outcome)
         {
            case MotorProgramOutcome.Saved:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.MotorProgramSaved, at);
            case MotorProgramOutcome.Sent:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.MotorProgramSent, at);
            case MotorProgramOutcome.NoAnswer:
               return UIStrings.MotorProgramNoAnswer;
            case MotorProgramOutcome.NotSent:
               return UIStrings.MotorProgramNotSent;
            case MotorProgramOutcome.Lost:
               return UIStrings.MotorProgramLost;
            default:
               return UIStrings.MotorProgramNotConnected;
         }
      }

      // The firmware the Contours software is carrying, as text, and what the motor is running now.
      public string ContoursFirmware
      {
         get { return firmwareVersion() ?? UIStrings.FirmwareNone; }
      }

      public string MotorFirmware
      {
         get
         {
            IMotorLink link = current == null ? null : current.Link;
            if (link == null || !link.IsConnected)
               return UIStrings.FirmwareNotConnected;

            // A motor left in its flash module is waiting to be put back, which is what the
            // button is for.
            if (link.InFlashModule)
               return UIStrings.FirmwareWaitingValue;

            return link.FirmwareVersion ?? UIStrings.FirmwareNotKnownValue;
         }
      }

      // What there is to say about the firmware of the motor on this axis.
      public string FirmwareState
      {
         get
         {
            switch (Firmware)
            {
               case FirmwareStatus.NoFile:
                  return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareStateNoFile, EmbeddedFirmware.Error);
               case FirmwareStatus.NotConnected:
                  return UIStrings.FirmwareStateNotConnected;
               case FirmwareStatus.Udp:
                  return UIStrings.FirmwareStateUdp;
               case FirmwareStatus.Waiting:
                  return UIStrings.FirmwareStateWaiting;
               case FirmwareStatus.NotKnown:
                  return UIStrings.FirmwareStateNotKnown;
               case FirmwareStatus.BoardNotKnown:
                  return UIStrings.FirmwareStateBoardNotKnown;
               case FirmwareStatus.OtherBoard:
                  // OtherBoard comes only from a connected link, so current.Link is set here.
                  return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareStateOtherBoard, current.Link.HardwareVersion);
               case FirmwareStatus.Older:
                  return UIStrings.FirmwareStateOlder;
               default:
                  return UIStrings.FirmwareStateUpToDate;
            }
         }
      }

      // Whether an update button means something to press - the motor's firmware is older than
      // the software's, or the motor is waiting to be resumed.
      public bool FirmwareWanted
      {
         get { return Firmware == FirmwareStatus.Older || Firmware == FirmwareStatus.Waiting; }
      }

      public string UpdateFirmwareText
      {
         get { return Firmware == FirmwareStatus.Waiting ? UIStrings.FirmwareResume : UIStrings.FirmwareUpdate; }
      }

      // The firmware state of the axis' motor, as the rule below decides it.
      internal FirmwareStatus Firmware
      {
         get { return StatusOf(current == null ? null : current.Link, firmwareVersion(), firmwareFile() != null); }
      }

      internal static FirmwareStatus StatusOf(IMotorLink link, string ours, bool haveFile)
      {
         // The checks run in this order, and each one assumes those before it passed. A missing
         // file or version outranks everything. A motor in its flash module is Waiting whatever
         // version it reports. Versions are compared only for a known, matching board.
         if (ours == null || !haveFile)
            return FirmwareStatus.NoFile;

         if (link == null || !link.IsConnected)
            return FirmwareStatus.NotConnected;

         // A link that cannot take a firmware file.
         if (!link.CanTakeFirmware)
            return FirmwareStatus.Udp;

         // The flash module's own version is not what the motor is running.
         if (link.InFlashModule)
            return FirmwareStatus.Waiting;

         if (link.FirmwareVersion == null)
            return FirmwareStatus.NotKnown;

         // A drive whose hardware version is not known yet.
         if (link.HardwareVersion == 0)
            return FirmwareStatus.BoardNotKnown;

         // The file is only for the board it was built for.
         if (link.HardwareVersion != 9)
            return FirmwareStatus.OtherBoard;

         // Null means the two versions could not be compared, which counts as not known.
         bool? older = FirmwareVersions.IsOlder(link.FirmwareVersion, ours);
         if (!older.HasValue)
            return FirmwareStatus.NotKnown;

         return older.Value ? FirmwareStatus.Older : FirmwareStatus.UpToDate;
      }

      // Whether a firmware update is being done to this drive, and what came of the last one.
      public bool IsUpdatingFirmware
      {
         get { return current != null && current.UpdatingFirmware; }
      }

      public string FirmwareResult
      {
         get { return current != null ? current.FirmwareResult : string.Empty; }
      }

      public bool FirmwareFailed
      {
         get { return current != null && current.FirmwareFailed; }
      }

      public bool IsConnected
      {
         get { return current != null && current.Link != null && current.Link.IsConnected; }
      }

      // Whether the terminal is shown - only then is the selected axis' link listened to.
      public bool TerminalOpen
      {
         get { return terminalOpen; }
         set
         {
            if (terminalOpen == value)
               return;

            terminalOpen = value;
            if (current != null)
               current.UpdateLink();

            RaisePropertyChanged("TerminalOpen");
            RaiseState();
         }
      }

      // Whether a command line can be typed - a drive that is there, not being loaded with a
      // program and not taking a firmware file either.
      public bool CanType
      {
         get { return IsConnected && !IsLoading && !IsUpdatingFirmware; }
      }

      // Whether a program is being loaded into the drive.
      public bool IsLoading
      {
         get { return current != null && current.Loading; }
      }

      // How far along the program that is being loaded now is.
      public int LoadPercent
      {
         get { return current != null ? current.LoadPercent : 0; }
      }

      // What came of the last load into this axis' motor, and whether that counts as going wrong.
      public string LoadResult
      {
         get { return current != null ? current.LoadResult : string.Empty; }
      }

      public bool LoadFailed
      {
         get { return current != null && current.LoadFailed; }
      }

      // What the empty terminal says.
      public string EmptyText
      {
         get { return IsConnected ? UIStrings.TerminalEmpty : UIStrings.TerminalNotConnected; }
      }

      // Whether any firmware update is writing a motor's flash now.
      public static bool FlashBeingWritten
      {
         // Shared by every view model, so any of them can tell whether a flash write is going on
         // anywhere.
         get { return Volatile.Read(ref writingFlash) > 0; }
      }

      private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // A new project has its own axes. The compiled texts are forgotten and the streamed links
         // watched again before the selection is followed.
         if (e.PropertyName == "SelectedProject")
         {
            compiledPrograms.Clear();
            WatchStreams();
         }

         if (e.PropertyName == "SelectedAxis" || e.PropertyName == "SelectedProject")
            Follow(dataService.SelectedAxis);
      }

      // The axis about to be shown - everything that depends on which one is follows it.
      private void Follow(Axis next)
      {
         if (cleanedUp)
            return;

         // The same axis object only refreshes the state. An axis with the same id but a new
         // object goes on below.
         if (Object.ReferenceEquals(axis, next))
         {
            RaiseState();
            return;
         }

         if (axis != null)
            axis.PropertyChanged -= Axis_PropertyChanged;
         // WatchDefaults takes a null axis, so this runs whether or not there was one.
         WatchDefaults(axis, false);

         AxisTerminal lost = current;

         axis = next;
         current = next != null ? TerminalOf(next) : null;

         if (axis != null)
            axis.PropertyChanged += Axis_PropertyChanged;
         WatchDefaults(axis, true);

         // When next shares an id with the old axis, lost and current are the same terminal. It is
         // deselected and lets go first, then is selected and linked again, so it ends up
         // listening.
         if (lost != null)
         {
            lost.Selected = false;
            lost.UpdateLink();
         }

         if (current != null)
         {
            current.Selected = true;
            current.UpdateLink();
         }

         // The command history is shared, but its position starts again for each axis.
         historyIndex = 0;
         WatchFirmware();
         FollowProgram();

         RaisePropertyChanged("Lines");
         RaiseState();
      }

      // This axis' terminal, made the first time it is asked for.
      private AxisTerminal TerminalOf(Axis a)
      {
         AxisTerminal terminal;
         // Terminals are kept by id. A transcript survives leaving an axis and coming back, and an
         // axis reloaded as a new object keeps its transcript through MoveTo.
         if (!terminals.TryGetValue(a.Id, out terminal))
         {
            terminal = new AxisTerminal(this, a);
            terminals.Add(a.Id, terminal);
         }
         else
            terminal.MoveTo(a);

         return terminal;
      }

      // The axis' properties and homing parameters change what is sent ahead of the program.
      private void WatchDefaults(Axis a, bool on)
      {
         if (a == null)
         {
            return;
         }

         if (a.AxisProperties != null)
         {
            // Taken off before being put on, so watching the same axis again does not double the
            // handler.
            a.AxisProperties.PropertyChanged -= Defaults_PropertyChanged;
            if (on)
               a.AxisProperties.PropertyChanged += Defaults_PropertyChanged;
         }

         if (a.AxisHomingParameters != null)
         {
            a.AxisHomingParameters.PropertyChanged -= Defaults_PropertyChanged;
            if (on)
               a.AxisHomingParameters.PropertyChanged += Defaults_PropertyChanged;
         }
      }

      private void Defaults_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // Of the axis properties, only Resolution and PositionMultiple change the header. Any
         // change to the homing parameters does.
         if (sender is AxisProperties && e.PropertyName != "Resolution" && e.PropertyName != "PositionMultiple")
            return;

         post(AxisDefaultsChanged);
      }

      private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // Handled at once, not posted, so writingProgram is still set if the change comes during
         // a write made through ProgramText.
         if (e.PropertyName == "Program")
         {
            AxisProgramChanged();
            return;
         }

         // Speed, acceleration and MotorK37 change only the header, and MotorK37 goes no further.
         if (e.PropertyName == "TargetSpeed" || e.PropertyName == "TargetAcceleration" || e.PropertyName == "MotorK37")
         {
            post(AxisDefaultsChanged);

            if (e.PropertyName != "MotorK37")
               return;
         }

         if (e.PropertyName == "MotorK37")
            return;

         // Only a new motor or a change of connection goes on to relink.
         if (e.PropertyName != "Motor" && e.PropertyName != "IsConnected")
            return;

         post(AxisDefaultsChanged);

         // The motor says it on its own thread: the commands are the UI thread's.
         post(() =>
         {
            // Checked when the posted work runs, since Cleanup can come between posting and
            // running.
            if (!cleanedUp)
               ConnectionsChanged();
         });
      }

      private void RaiseState()
      {
         RaisePropertyChanged("IsConnected");
         RaisePropertyChanged("CanType");
         RaisePropertyChanged("IsLoading");
         RaisePropertyChanged("LoadPercent");
         RaisePropertyChanged("LoadResult");
         RaisePropertyChanged("LoadFailed");
         RaisePropertyChanged("EmptyText");
         RaisePropertyChanged("ContoursFirmware");
         RaisePropertyChanged("MotorFirmware");
         RaisePropertyChanged("FirmwareState");
         RaisePropertyChanged("FirmwareWanted");
         RaisePropertyChanged("UpdateFirmwareText");
         RaisePropertyChanged("IsUpdatingFirmware");
         RaisePropertyChanged("FirmwareResult");
         RaisePropertyChanged("FirmwareFailed");
         SendCommand.RaiseCanExecuteChanged();
         ClearCommand.RaiseCanExecuteChanged();
         SaveCommand.RaiseCanExecuteChanged();
         UpdateFirmwareCommand.RaiseCanExecuteChanged();
         RaiseProgramState();
      }

      // The firmware row follows the link of the axis now being shown.
      private void WatchFirmware()
      {
         // After Cleanup, or with no axis, the link is null and the handler on the watched link
         // comes off.
         IMotorLink link = cleanedUp || axis == null ? null : linkFor(axis);
         // The same link keeps its handler.
         if (link != null && link.Equals(firmwareWatched))
            return;

         if (firmwareWatched != null)
            firmwareWatched.FirmwareChanged -= Link_FirmwareChanged;

         firmwareWatched = link;

         if (link != null)
            link.FirmwareChanged += Link_FirmwareChanged;
      }

      private void Link_FirmwareChanged(object sender, EventArgs e)
      {
         // A firmware change refreshes the whole state, as a streaming change does.
         post(StreamingChanged);
      }

      // Posted back from the links' own threads.
      private void StreamingChanged()
      {
         if (cleanedUp)
            return;

         RaiseState();
      }

      // Watches every link of the project's axes for streaming.
      private void WatchStreams()
      {
         Project p = dataService.SelectedProject;

         var wanted = new List<IMotorLink>();
         if (!cleanedUp && p != null)
         {
            foreach (Axis a in p.Axes)
            {
               IMotorLink link = linkFor(a);
               // Axes that share a link have it watched once.
               if (link != null && !wanted.Contains(link))
                  wanted.Add(link);
            }
         }

         // ToList, because links are removed from streamLinks while it is being walked. After
         // Cleanup wanted is empty, so every handler comes off.
         foreach (IMotorLink link in streamLinks.Where(l => !wanted.Contains(l)).ToList())
         {
            link.StreamingChanged -= Link_StreamingChanged;
            streamLinks.Remove(link);
         }

         foreach (IMotorLink link in wanted.Where(l => !streamLinks.Contains(l)))
         {
            link.StreamingChanged += Link_StreamingChanged;
            streamLinks.Add(link);
         }
      }

      private void Link_StreamingChanged(object sender, EventArgs e)
      {
         post(StreamingChanged);
      }

      private bool AnyStreaming()
      {
         // A link counts only while it is connected.
         return streamLinks.Any(l => l.IsConnected && l.IsStreaming);
      }

      public void ConnectionsChanged()
      {
         if (current != null)
            current.UpdateLink();

         WatchStreams();
         WatchFirmware();
         RaiseState();
      }

      private bool HasAxis()
      {
         return current != null;
      }

      private bool HasLines()
      {
         return current != null && current.Lines.Count > 0;
      }

      private bool CanSend()
      {
         return CanType;
      }

      public void Send()
      {
         if (!CanType)
            return;

         string text = Command ?? string.Empty;

         // Sent and logged whether or not it is remembered.
         current.Typed(text);
         Log.InfoFormat("Terminal: {0} > {1}", axis.Name, text);

         // A blank command is sent but not remembered. Past HistoryKept (25) the oldest command
         // falls off.
         if (text.Trim().Length > 0)
         {
            history.Add(text);
            if (history.Count > HistoryKept)
               history.RemoveAt(0);
         }

         // A send starts the walk back from the newest again.
         historyIndex = 0;
         Command = string.Empty;
      }

      // Walks back through what has been sent - Up gives the most recent first.
      public void HistoryUp()
      {
         // historyIndex counts back from the end, with 1 the newest. With a, b and c remembered,
         // Up gives c, b, a, then stays on a.
         if (history.Count == 0 || historyIndex >= history.Count)
            return;

         historyIndex++;
         Command = history[history.Count - historyIndex];
      }

      // And the other way - the later one's text back again, and an empty line past the last.
      public void HistoryDown()
      {
         // From a, Down gives b, then c, then an empty line.
         if (historyIndex > 1)
         {
            historyIndex--;
            Command = history[history.Count - historyIndex];
            return;
         }

         historyIndex = 0;
         Command = string.Empty;
      }

      private void Clear()
      {
         if (current == null)
            return;

         // Only the shown axis' transcript is cleared. Save is refreshed because it needs lines.
         current.Lines.Clear();
         SaveCommand.RaiseCanExecuteChanged();
      }

      private void SaveToFile()
      {
         if (current == null || axis == null)
            return;

         // The axis name with disallowed characters replaced, then a time stamp to the second. The
         // invariant culture keeps the digits the same whatever the locale.
         string name = string.Format(CultureInfo.InvariantCulture, "{0} terminal {1:yyyyMMdd-HHmmss}.txt", SafeFileName(axis.Name), DateTime.Now);
         string path = dialogService.ShowSaveFileDialog(string.Empty, UIStrings.TerminalSaveFilter, name);
         if (string.IsNullOrEmpty(path))
            return;

         try
         {
            // Only the text of each line is written, not its kind.
            File.WriteAllLines(path, current.Lines.Select(l => l.Text));
            dialogService.Notify(string.Format(CultureInfo.CurrentCulture, UIStrings.TerminalSaved, Path.GetFileName(path)));
         }
         catch (Exception ex)
         {
            Log.Warn("Terminal: couldn't save " + path, ex);
            dialogService.MessageDialog(string.Format(CultureInfo.CurrentCulture, UIStrings.TerminalSaveFailed, ex.Message), MessageKind.Error);
         }
      }

      /// <summary>
      /// IsConnected comes first, so current and its link are known to be set before they are read.
      /// </summary>
      private bool CanLoad()
      {
         // Not while any drive's stream is running, while another load or a firmware update is
         // being done, or while the motor is in its flash module.
         return IsConnected && loadsRunning == 0 && firmwareRunning == 0 && !current.Link.IsStreaming
            && !AnyStreaming() && !current.Link.InFlashModule;
      }

      // Why a load cannot be started now, or null.
      internal string LoadBlocked
      {
         get
         {
            // Firmware, streaming and a running load are checked in that order, and the first that
            // applies is the one given. A missing connection is not a reason here.
            if (firmwareRunning != 0)
               return UIStrings.MotorLoadWhyFirmware;

            if (AnyStreaming())
               return UIStrings.MotorLoadWhyStreaming;

            if (loadsRunning != 0)
               return UIStrings.MotorLoadWhyLoading;

            return null;
         }
      }

      private bool CanUpdateFirmware()
      {
         FirmwareStatus status = Firmware;
         // Older and Waiting come only from a connected link, so current.Link is set before it is
         // read.
         return (status == FirmwareStatus.Older || status == FirmwareStatus.Waiting)
            && loadsRunning == 0 && firmwareRunning == 0 && !current.Link.IsStreaming
            && !current.Link.UpdatingFirmware && !AnyStreaming();
      }

      // Loads the software's firmware file into the drive in the selected axis - confirmed first,
      // since there is no going back from it.
      private async void UpdateFirmware()
      {
         if (!CanUpdateFirmware())
            return;

         // Taken before anything is asked of the person, since the selection can change while the
         // question is waiting to be answered.
         Axis target = axis;
         AxisTerminal terminal = current;
         IMotorLink link = terminal.Link;
         FirmwareFile file = firmwareFile();
         string version = firmwareVersion();

         // A motor already in its flash module is resumed rather than updated, which changes the
         // question, the button and the log.
         bool revival = link.InFlashModule;
         string was = link.FirmwareVersion;
         string question = revival
            ? string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareConfirmResume, target.Name, version)
            : string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareConfirmUpdate, target.Name, was, version);
         string button = revival ? UIStrings.FirmwareResume : UIStrings.FirmwareUpdate;

         if (!dialogService.ConfirmDialog(question, button, UIStrings.OptionsCancel, MessageKind.Warning))
            return;

         // Checked again after the answer, against the axis captured before asking.
         if (!Object.ReferenceEquals(target, axis) || !CanUpdateFirmware())
            return;

         string serial = target.SerialNo ?? "?";
         Log.InfoFormat("Firmware: {0} ({1}), {2} to {3}", target.Name, serial,
                        revival ? "a Flash Module" : was, version);
         // firmwareRunning goes up before anything is shown, so from here on neither a load nor a
         // second update can start.
         Interlocked.Increment(ref firmwareRunning);
         terminal.BeginFirmware();
         RaiseState();
         terminal.Note(string.Format(CultureInfo.CurrentCulture, UIStrings.TerminalFirmwareStarted, version), false);

         FirmwareLoadResult result = null;
         Exception failure = null;

         // Counted in writingFlash from the moment the flash is being written until the update
         // has ended, however it ends.
         int flashCounted = 0;
         try
         {
            await dialogService.RunWithProgress(string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareProgressAsking, target.Name), async (progress, cancel) =>
            {
               var reporting = new CallerProgress<FirmwareLoadProgress>(p =>
               {
                  // The first Flashing report counts this update once, and later reports find the
                  // flag already set.
                  if (p.Stage == FirmwareLoadStage.Flashing && Interlocked.Exchange(ref flashCounted, 1) == 0)
                     Interlocked.Increment(ref writingFlash);

                  progress.Report(new ProgressReport(FirmwareProgressText(target.Name, p), p.CanCancel));
               });
               // result is set inside the progress run. If that run throws, result stays null and
               // Report says the update stopped.
               result = await link.UpdateFirmwareAsync(file, reporting, cancel, line => FirmwareLog(target, terminal, line));
            });
         }
         catch (Exception ex)
         {
            failure = ex;
            Log.Error("Firmware: the update into " + target.Name + " failed", ex);
         }
         finally
         {
            // The count comes off only if it went on, whether the update ended, threw or was
            // cancelled.
            if (Interlocked.Exchange(ref flashCounted, 0) == 1)
               Interlocked.Decrement(ref writingFlash);
         }

         // Report runs before EndFirmware, so the result is in place when RaiseState shows the
         // update as over.
         Report(target, terminal, result, failure, version);

         terminal.EndFirmware();
         Interlocked.Decrement(ref firmwareRunning);
         RaiseState();
      }

      private void FirmwareLog(Axis target, AxisTerminal terminal, string line)
      {
         Log.InfoFormat("Firmware: {0}: {1}", target.Name, line);
         // Logged where it arrives, but the note is posted, since the transcript belongs to the UI
         // thread.
         post(() => terminal.Note(line, false));
      }

      private static string FirmwareProgressText(string axisName, FirmwareLoadProgress p)
      {
         switch (p.Stage)
         {
            case FirmwareLoadStage.Flasher:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareProgressFlasher, axisName, p.Percent);
            case FirmwareLoadStage.Flashing:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareProgressWriting, axisName, p.Percent);
            case FirmwareLoadStage.Restarting:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareProgressRestarting, axisName);
            default:
               return string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareProgressAsking, axisName);
         }
      }

      private void Report(Axis target, AxisTerminal terminal, FirmwareLoadResult result, Exception failure, string version)
      {
         string at = DateTime.Now.ToString("t", CultureInfo.CurrentCulture);

         string message;
         bool cancelled;
         // A null result means the update threw, and it counts as stopped and failed.
         if (result == null)
         {
            // The update threw before it had a result.
            string text = string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareError,
                                        target.Name, failure == null ? "?" : failure.Message);
            terminal.EndFirmwareResult(string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareCardStopped, at), true);
            terminal.Note(text, true);
            dialogService.MessageDialog(text, MessageKind.Error);
            return;
         }

         Log.InfoFormat("Firmware: {0}: {1} after {2:0.0} s, {3} of {4} lines{5}{6}",
                        target.Name, result.Outcome, result.Took.TotalSeconds, result.LinesSent, result.LinesTotal,
                        result.Reason == null ? string.Empty : ", " + result.Reason,
                        result.Checksum == null ? string.Empty : ", checksum " + result.Checksum);

         // A finished update is notified but not added to the transcript.
         if (result.Outcome == FirmwareLoadOutcome.Updated)
         {
            terminal.EndFirmwareResult(string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareCardLoaded, version, at), false);
            dialogService.Notify(string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareLoaded,
                                               target.Name, version, Math.Round(result.Took.TotalSeconds).ToString(CultureInfo.CurrentCulture)));
            return;
         }

         switch (result.Outcome)
         {
            case FirmwareLoadOutcome.NoAnswer:
               message = string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareNoAnswer, target.Name);
               break;
            case FirmwareLoadOutcome.Cancelled:
               message = string.Format(CultureInfo.CurrentCulture,
                  result.Resumed ? UIStrings.FirmwareCancelledResumed : UIStrings.FirmwareCancelled, target.Name);
               break;
            case FirmwareLoadOutcome.FailedBeforeWriting:
               message = string.Format(CultureInfo.CurrentCulture,
                  result.Resumed ? UIStrings.FirmwareFailedBeforeResumed : UIStrings.FirmwareFailedBefore, target.Name, result.Reason);
               break;
            case FirmwareLoadOutcome.FailedAfterWriting:
               message = string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareFailedAfter, target.Name, result.Reason, version);
               break;
            case FirmwareLoadOutcome.Lost:
               // Lost tells apart whether the flash had been touched.
               message = result.FlashTouched
                  ? string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareLostAfter, target.Name, version)
                  : string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareLostBefore, target.Name);
               break;
            // Any outcome not listed reads as the motor not connected.
            default:
               message = string.Format(CultureInfo.CurrentCulture, UIStrings.FirmwareNotConnectedResult, target.Name);
               break;
         }

         // A cancel does not count as failing: it is noted and notified. Anything else is an error
         // in the transcript and in a dialog.
         cancelled = result.Outcome == FirmwareLoadOutcome.Cancelled;
         terminal.EndFirmwareResult(
            string.Format(CultureInfo.CurrentCulture, cancelled ? UIStrings.FirmwareCardCancelled : UIStrings.FirmwareCardStopped, at),
            !cancelled);
         terminal.Note(message, !cancelled);

         if (cancelled)
            dialogService.Notify(message);
         else
            dialogService.MessageDialog(message, MessageKind.Error);
      }

      public override void Cleanup()
      {
         // Set first, so WatchStreams and WatchFirmware below find nothing to watch and take their
         // handlers off, and posted work that runs later does nothing.
         cleanedUp = true;
         WatchStreams();
         WatchFirmware();
         dataService.PropertyChanged -= DataService_PropertyChanged;

         if (axis != null)
            axis.PropertyChanged -= Axis_PropertyChanged;
         WatchDefaults(axis, false);

         // Every terminal lets go of its link, not just the one shown.
         foreach (AxisTerminal terminal in terminals.Values)
            terminal.Detach();

         base.Cleanup();
      }
   }
}
