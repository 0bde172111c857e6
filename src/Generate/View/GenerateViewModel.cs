using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.ViewModel.Generate
{
    /// <summary>
    /// The conversation that writes the curves. You describe the show; the model writes it.
    ///
    /// The conversation opens with the axes being edited, the interval the takes were recorded at and
    /// whatever the show's history carries, and it keeps the whole thing across turns.
    ///
    /// Each version the model writes is offered as an entry, and the chosen one is put in the show
    /// through the version target.
    /// </summary>
    public class GenerateViewModel : ViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GenerateViewModel));

        // What started this conversation: the show being edited, its axes and the interval.
        private readonly EditScope scope;

        // Asks for the model again right now instead of using the one captured when the conversation
        // was set up. The model can change after the conversation starts, so it is worked out again
        // before each request and the conversation is moved on if it changed.
        private readonly Func<Task<ShowModelInfo>> modelNow;
        // The rigged model as it was worked out when the dialog was opened. Null off-rig.
        private readonly System.Threading.Tasks.Task<ShowModelInfo> modelInfo;
        // The key of the model the conversation is working with.
        private string modelKey;
        // True while the model is being worked out before a request, so a request cannot be sent
        // meanwhile.
        private bool preparing;

        public AiModelChooser Chooser { get; private set; }
        private readonly Func<IShowModel> modelFactory;
        private readonly AiHistory history;
        private readonly string costLog;
        private readonly FileJanitor janitor;
        private readonly DispatcherTimer clock;

        private RelayCommand sendCommand;
        private RelayCommand cancelCommand;

        private readonly IVersionTarget target;

        private CancellationTokenSource cancel;
        private bool axesExpanded = true;
        private ShowConversation conversation;
        private ShowVersion inShow;
        private bool paddedSaid;
        private Show historyShow;
        private AiHistory historyBefore;
        private DateTime started;
        private GenerateActivity activity;
        private string draft;
        private bool isBusy;
        private bool stopping;
        private string message;
        private string progressText;
        private string intoText;
        // The show versions are put into. Starts as the show being edited and follows each put.
        private Show targetShow;
        // What has been sent. Each file once, so mentioning a file again does not send it again.
        private readonly List<string> sentNames = new List<string>();
        // Versions the show has already got, from earlier visits, oldest first.
        private readonly IList<ShowVersion> saved;
        // What the show's own history carries from visits before any of these, shown and remembered
        // but not continued, so the model is not told to continue from somewhere that is not one of
        // these.
        private readonly IList<AiHistoryEntry> older;
        // What was on the screen when the dialog opened, kept up front so a request that is thrown
        // away because it was cancelled does not lose it. It becomes a choice when the first request
        // goes, whatever then happens.
        private ShowVersion asItWas;
        // The version the user chose before the first request came back, so connecting from here waits
        // for the conversation instead of losing the choice. Goes once the request does.
        private ShowVersion pending;
        private readonly string startTakes;
        private readonly IList<string> startPadded;

        public GenerateViewModel(EditScope scope, Func<IShowModel> modelFactory, AiHistory history = null,
            string costLog = null, FileJanitor janitor = null, IVersionTarget target = null,
            System.Threading.Tasks.Task<ShowModelInfo> model = null, Func<Task<ShowModelInfo>> modelNow = null,
            AiModelChooser chooser = null)
        {
            if (scope == null)
            {
                throw new ArgumentNullException("scope");
            }

            this.scope = scope;
            // The fallback presents the prompt the way the window did before the model was known to
            // be asked about, so nothing that built this window without a chooser breaks.
            Chooser = chooser ?? new AiModelChooser(AiWindow.Show);
            this.modelInfo = model;
            this.modelNow = modelNow;
            this.target = target;
            this.modelFactory = modelFactory;
            this.history = history;
            this.costLog = costLog;
            this.janitor = janitor;
            targetShow = scope.Show;

            Axes = new ObservableCollection<GenerateAxisRow>(scope.Axes.Select(a => new GenerateAxisRow(a)));

            // The takes the axes already have, written as CSV for the first request. When there is
            // no take at all there is nothing to start from.
            List<EditAxis> taken = scope.Axes.Where(a => a.HasTake).ToList();
            if (taken.Count > 0)
            {
                // The axes that had to be padded to fill their column are kept aside and only made
                // public once the conversation starts.
                startTakes = TakesCsv.Write(taken.Select(a => new KeyValuePair<string, IList<double>>(a.Name, a.TakeAtInterval)).ToList(), scope.IntervalMs, out IList<string> padded);
                startPadded = padded;
            }

            var range = scope.ChartRange;
            // This is the text before the model is known. "0.###" drops trailing zeros and keeps
            // at most three decimals, so 3.0 shows as "3" and 1.23456 as "1.235".
            DefaultSizeText = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateDefaultSize, range.Item1.ToString("0.###", CultureInfo.CurrentCulture), range.Item2.ToString("0.###", CultureInfo.CurrentCulture));

            if (modelInfo != null)
            {
                // This runs without being awaited. Await never throws, so a failing model task
                // does nothing worse than leave the default text.
                FollowModel();
            }

            Preview = new VersionPreview(scope.IntervalMs, scope.Groups);

            Entries = new ObservableCollection<ConversationEntry>();
            PendingFiles = new ObservableCollection<PendingFile>();

            // The versions this show already has and the conversation this dialog continues, so a show
            // that has been worked on already is worked on with that work behind it.
            saved = scope.Show == null ? new List<ShowVersion>() : ShowVersion.Saved(history, scope.Show.Name);
            // A show's own history carries the conversation its file ends with, and that is absorbed below,
            // so its own entries are shown only when there is no saved version of it here for them to be
            // part of.
            older = history != null ? (saved.Count > 0 ? history.Older() : history.Entries) : new List<AiHistoryEntry>();
            if (saved.Count > 0)
            {
                var worth = new ModelUsage();
                // With no takes at all the show as it was is written as empty CSV text.
                var showNow = new GeneratedShow(startTakes ?? "", scope.Show.Name, null, new List<string>(), worth, 0, TimeSpan.Zero, 0, null, null);
                // Version zero stands for what was on screen and is built on the newest saved
                // version. Its interval is the one being edited at.
                asItWas = new ShowVersion(0, null, showNow, saved[saved.Count - 1], scope.IntervalMs);
                // The oldest saved version is given version zero as its base.
                saved[0].Base = asItWas;
            }
            foreach (AiHistoryEntry entry in older)
            {
                Entries.Add(new ConversationEntry(entry.Request, true) { Reply = entry.Summary, MadeShow = true });
            }
            for (int i = 0; i < saved.Count; i++)
            {
                var entry = new ConversationEntry(saved[i].Request, true) { Reply = saved[i].Summary, MadeShow = true };
                // Each saved version is compared with the one saved before it. The oldest has
                // nothing to compare with.
                entry.Attach(saved[i], i > 0 ? saved[i - 1] : null, Choose, saved[i].ChangedAxes(scope.IntervalMs));
                Entries.Add(entry);
            }
            if (asItWas != null)
            {
                Entries.Add(ConversationEntry.AsItWas(asItWas, Choose));
            }

            Title = scope.Show == null ? UIStrings.GenerateTitle : UIStrings.GenerateEditTitle + " - " + scope.Show.Name + (scope.OnlyProfile != null ? ": " + scope.OnlyProfile.Name : "");
            intoText = IntoTextFor(targetShow);
            IntervalText = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateInterval, scope.IntervalMs);
            Message = scope.Refusal;

            // The timer only redraws the elapsed time. It runs only between the start and the end
            // of a request.
            clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += Clock_Tick;

            RefreshChoosable();
            ShowCurrent();
        }

        public ObservableCollection<GenerateAxisRow> Axes { get; private set; }

        private string defaultSizeText;
        public string DefaultSizeText
        {
            get { return defaultSizeText; }
            private set { Set("DefaultSizeText", ref defaultSizeText, value); }
        }

        /// <summary>The rigged model as worked out when the dialog was opened. Null off-rig.</summary>
        private Task<ShowModelInfo> ModelInfo()
        {
            return Await(modelInfo);
        }

        /// <summary>
        /// Any failure while working out the model, and no model at all, both come back as null and
        /// are then treated as off-rig.
        /// </summary>
        private static async Task<ShowModelInfo> Await(Task<ShowModelInfo> task)
        {
            if (task == null)
            {
                return null;
            }
            try
            {
                return await task;
            }
            catch (Exception e)
            {
                Log.Warn("Generate: the model couldn't be summed up: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The model settles after the window has been shown, so the default size is worked out again
        /// once it has, rather than being left at what was there when the window opened.
        /// </summary>
        private async void FollowModel()
        {
            var info = await ModelInfo();
            ShowDefaultSize(info);
        }

        /// <summary>
        /// The default size at the foot of the axes depends on whether the model has a range, so it
        /// is put up again once the model has been worked out.
        /// </summary>
        private void ShowDefaultSize(ShowModelInfo info)
        {
            var range = scope.ChartRange;
            // The model's wording is used only when the model reports at least one travel entry.
            DefaultSizeText = string.Format(CultureInfo.CurrentCulture,
                info != null && info.Travel.Count > 0 ? UIStrings.GenerateDefaultSizeModel : UIStrings.GenerateDefaultSize,
                range.Item1.ToString("0.###", CultureInfo.CurrentCulture), range.Item2.ToString("0.###", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Asks again about the rigged model before a request in a conversation that has already
        /// begun, and moves the conversation on to it when its key has changed.
        /// </summary>
        private async Task FollowRig()
        {
            if (modelNow == null || conversation == null)
            {
                return;
            }
            // Send stays disabled while the model is awaited, and finally turns it back on even if
            // the wait throws.
            preparing = true;
            SendCommand.RaiseCanExecuteChanged();
            ShowModelInfo info;
            try
            {
                info = await Await(modelNow.Invoke());
            }
            finally
            {
                preparing = false;
                SendCommand.RaiseCanExecuteChanged();
            }
            string key = info != null ? info.Key : null;
            // Keys are compared as strings. Two nulls are equal, so staying off-rig is not counted
            // as a change.
            if (key == modelKey || conversation == null)
            {
                return;
            }
            Log.Info("Generate: the rigged model has changed since the conversation's axes were worked out");
            // The axes are rebuilt from the rows against the new model and handed to the running
            // conversation.
            conversation.UseModel(Axes.Select(r => r.ToGenerateAxis(info)).ToList(), info != null ? info.Section : null);
            modelKey = key;
            ShowDefaultSize(info);
        }

        public ObservableCollection<ConversationEntry> Entries { get; private set; }

        public bool HasEntries
        {
            get { return Entries.Count > 0; }
        }

        public ObservableCollection<PendingFile> PendingFiles { get; private set; }

        public bool HasPendingFiles
        {
            get { return PendingFiles.Count > 0; }
        }

        public string Draft
        {
            get { return draft; }
            set
            {
                if (Set("Draft", ref draft, value))
                {
                    SendCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool AxesLocked
        {
            // The axes are fixed once the conversation exists, because its setup was built from
            // them.
            get { return conversation != null; }
        }

        public bool AxesExpanded
        {
            get { return axesExpanded; }
            set { Set("AxesExpanded", ref axesExpanded, value); }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            private set
            {
                if (!Set("IsBusy", ref isBusy, value))
                {
                    return;
                }
                RaisePropertyChanged("IsIdle");
                RefreshChoosable();
                foreach (PendingFile file in PendingFiles)
                {
                    file.CanRemove = !value;
                }
                SendCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsIdle
        {
            get { return !isBusy; }
        }

        public bool IsStopping
        {
            get { return stopping; }
            private set
            {
                if (!Set("IsStopping", ref stopping, value))
                {
                    return;
                }
                CancelCommand.RaiseCanExecuteChanged();
                UpdateProgressText();
            }
        }

        public string Message
        {
            get { return message; }
            private set
            {
                if (Set("Message", ref message, value))
                {
                    RaisePropertyChanged("HasMessage");
                }
            }
        }

        public bool HasMessage
        {
            get { return !string.IsNullOrEmpty(message); }
        }

        public string ProgressText
        {
            get { return progressText; }
            private set { Set("ProgressText", ref progressText, value); }
        }

        public ShowVersion InShow
        {
            get { return inShow; }
        }

        public VersionPreview Preview { get; private set; }

        public ShowVersion CurrentVersion
        {
            get
            {
                if (conversation != null)
                {
                    return conversation.Current;
                }
                // Before the conversation starts, a version chosen then takes precedence over the
                // show as it was.
                return pending ?? asItWas;
            }
        }

        public string Title { get; private set; }

        public string IntoText
        {
            get { return intoText; }
            private set
            {
                if (Set("IntoText", ref intoText, value))
                {
                    RaisePropertyChanged("HasInto");
                }
            }
        }

        public bool HasInto
        {
            get { return IntoText != null; }
        }

        public string IntervalText { get; private set; }

        public Show TargetShow { get { return targetShow; } }
        public Profile OnlyProfile { get { return scope.OnlyProfile; } }

        /// <summary>The ids of the axes the conversation was started with, empty before it starts.</summary>
        public IList<Guid> SentAxisIds
        {
            get
            {
                if (conversation != null)
                {
                    return Axes.Select(r => r.Id).ToList();
                }
                return new List<Guid>();
            }
        }

        /// <summary>The names of the axes the conversation was started with, empty before it starts.</summary>
        public IList<string> SentAxisNames
        {
            get
            {
                if (conversation != null)
                {
                    return Axes.Select(r => r.Name).ToList();
                }
                return new List<string>();
            }
        }

        public IList<string> Padded { get; private set; }

        public RelayCommand SendCommand
        {
            // The commands are created on first use. Setters such as IsBusy and Draft reach them
            // through these getters, so they are always there.
            get { return sendCommand ?? (sendCommand = new RelayCommand(Send, CanSend)); }
        }

        public RelayCommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new RelayCommand(Cancel, CanCancel)); }
        }

        /// <summary>
        /// The AI history to keep with a show: what it had before, followed by the chain of versions
        /// that led to the one now in it.
        /// </summary>
        public AiHistory HistoryFor(Show show)
        {
            if (show != historyShow)
            {
                historyShow = show;
                historyBefore = ReferenceEquals(show, scope.Show) ? history : show.AiHistory;
            }
            AiHistory before = historyBefore ?? new AiHistory(null, null, null);
            ShowVersion now = inShow;
            // A show with nothing put in it, or with only version zero (the show as it was), keeps
            // the history it had, unchanged.
            if (now == null || now.Number == 0)
            {
                return before;
            }
            // A version written without a script keeps the script from before, together with that
            // script's axes, so the two always come from the same place.
            string script = string.IsNullOrEmpty(now.Show.Script) ? before.Script : now.Show.Script;
            IList<string> scriptAxes = string.IsNullOrEmpty(now.Show.Script) ? before.ScriptAxes : now.Columns;
            IEnumerable<AiHistoryEntry> kept = now.Chain().Select(v =>
            {
                // An interval of zero or less is treated as not recorded, and the interval being
                // edited at is used instead.
                int iv = v.IntervalMs > 0 ? v.IntervalMs : scope.IntervalMs;
                return new AiHistoryEntry(v.Request, v.Summary, v.FullCsv(iv), v.Show.Script, iv);
            });
            // The entries from before the continued conversation come first, then the chain oldest
            // first, and the whole is trimmed.
            var remembered = new AiHistory(before.Older().Concat(kept), script, scriptAxes);
            return remembered.Trimmed();
        }

        /// <summary>
        /// Put a version into the show through the version target.
        /// </summary>
        /// <returns>False when the version could not be put in.</returns>
        private bool PutInShow(ShowVersion version)
        {
            if (version == null)
            {
                return false;
            }
            // With no target there is nowhere to write, and that counts as success. The version
            // already in the show is not written again.
            if (target == null || ReferenceEquals(version, inShow))
            {
                return true;
            }
            // What the target has to say about the put, and the axes it wrote.
            var names = new List<string>();
            var written = new List<Guid>();
            Show done;
            try
            {
                done = target.Put(version, targetShow, Axes.Select(r => new KeyValuePair<Guid, string>(r.Id, r.Name)).ToList(), scope.IntervalMs, names, written);
            }
            catch (Exception e)
            {
                Log.Error("AI: putting version " + version.Number + " in the show failed", e);
                Message = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateWriteFailed, e.Message);
                return false;
            }
            var entry = EntryOf(version);
            // A null show means the target changed nothing. The names it filled in say why, and
            // targetShow and inShow stay as they were.
            if (done == null)
            {
                // It did not change the show this time, which leaves the one it went into untouched.
                Message = names.Count > 0 ? string.Join(" ", names) : UIStrings.GenerateNothingWritten;
                return false;
            }
            targetShow = done;
            // This has to be set before HistoryFor is called on the next line, because HistoryFor
            // builds the chain from inShow. In the other order the show would be given the chain
            // of the previous version.
            inShow = version;
            done.AiHistory = HistoryFor(done);
            IntoText = IntoTextFor(done);
            Message = null;
            string outcome = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateInShow, done.Name);
            // Only the entry whose version went in carries the outcome. Every other entry has its
            // outcome cleared.
            foreach (ConversationEntry e in Entries.Where(e => e.HasVersion))
            {
                e.Outcome = ReferenceEquals(e.Version, version) ? outcome : null;
            }

            // Work out which axes had to be padded with zeroes to make their column, so that goes on
            // the entry that offered this version and not on every other one.
            List<string> padded = (Padded ?? new List<string>()).Where(p => Axes.Any(r => written.Contains(r.Id) && ColumnMatch.SameName(r.Name, p))).ToList();
            // This is said once per dialog, and never for version zero, which is the show's own
            // takes rather than something the model wrote.
            if (!paddedSaid && version.Number > 0 && padded.Count > 0)
            {
                paddedSaid = true;
                names.Add(string.Format(CultureInfo.CurrentCulture, UIStrings.GeneratePadded, string.Join(", ", padded)));
            }
            // Warnings are appended to those the entry already has, not put in their place.
            if (entry != null && names.Count > 0)
            {
                entry.Warnings = (entry.Warnings ?? new List<string>()).Concat(names).ToList();
            }
            FollowShow(done);
            RaisePropertyChanged("InShow");
            RaisePropertyChanged("TargetShow");
            return true;
        }

        /// <summary>
        /// The rows show the take each axis has in the show now, so they are refreshed from the show
        /// after a version has been put in it.
        /// </summary>
        private void FollowShow(Show show)
        {
            foreach (GenerateAxisRow row in Axes)
            {
                // The take is found through the profile tied to the row's axis. A missing or empty
                // take clears the row.
                Profile profile = show.Profiles.FirstOrDefault(p => p.AxisId == row.Id);
                RecordedSample take = profile == null ? null : profile.RecordedSample;
                if (take == null || take.Count == 0)
                {
                    row.Refresh(null, 0);
                    continue;
                }
                row.Refresh(
                    take.YValues.ToList(),
                    PointTiming.IntervalMs(take.Interval));
            }
        }

        /// <summary>
        /// The axes in the order the rows show them, which is what a version is previewed against.
        /// </summary>
        private IList<Axis> AllAxes()
        {
            return Axes.Select(r => r.Axis).ToList();
        }

        /// <summary>
        /// Why a saved version cannot be put in the show now, or null if it can. One written for a different
        /// interval cannot, because the show is being edited at this one. One with no columns, or with columns
        /// that none of the axes now offered are called, cannot either. One with the same axes in a different
        /// order is not a difference and is offered.
        /// </summary>
        private string WhyNotChoosable(ShowVersion version)
        {
            // A version that is not saved, or no version at all, is never refused here.
            if (version == null || !version.IsSaved)
            {
                return null;
            }
            // The message gives the saved interval first and the interval being edited second.
            if (version.IntervalMs != scope.IntervalMs)
            {
                return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateSavedOtherInterval,
                    version.IntervalMs, scope.IntervalMs);
            }
            IList<string> header = version.Columns;
            // A version with no columns is refused with the same text as a put that wrote nothing.
            if (header.Count == 0)
            {
                return UIStrings.GenerateNothingWritten;
            }
            // Column names are matched by ColumnMatch.SameName and order is not compared, so the
            // same axes in another order pass.
            List<string> unknown = header.Where(c => !Axes.Any(r => ColumnMatch.SameName(r.Name, c))).ToList();
            return unknown.Count > 0 ? string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateSavedOtherAxes, ShowPrompt.Names(unknown)) : null;
        }

        private void RefreshChoosable()
        {
            foreach (ConversationEntry entry in Entries)
            {
                string why = WhyNotChoosable(entry.Version);
                entry.WhyNot = why;
                // Nothing can be chosen while a request is in flight.
                entry.CanChoose = !isBusy && why == null;
            }
        }

        /// <summary>
        /// Reads the chosen files and holds them for the next request. A file that cannot be read, or
        /// is refused, is said so in the message.
        /// </summary>
        public void AddFiles(IEnumerable<string> paths)
        {
            // Files are not taken while a request is running, because the pending list is what
            // that request is sending.
            if (isBusy || paths == null)
            {
                return;
            }
            var notes = new List<string>();
            foreach (string path in paths)
            {
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
                {
                    notes.Add(string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateFileUnreadable, Path.GetFileName(path), e.Message));
                    continue;
                }
                AddFile(Path.GetFileName(path), bytes, notes);
            }
            if (notes.Count > 0)
            {
                // Notes from every file are joined into one message. When there are none, the
                // message already up stays as it is.
                Message = string.Join(" ", notes);
            }
        }

        /// <summary>
        /// Adds one file, sent with the next request. The names already pending or already sent are
        /// passed along so a file is not sent twice under the same name.
        /// </summary>
        internal void AddFile(string name, byte[] bytes, IList<string> notes)
        {
            // The names already sent and the names still pending are both passed on, so the same
            // name is not sent twice.
            IEnumerable<string> held = sentNames.Concat(PendingFiles.SelectMany(p => p.Attachment.Files).Select(f => f.Name));
            Attachment attachment = Attachments.From(name, bytes, held.ToList());
            if (attachment.IsRefused)
            {
                notes.Add(attachment.Refusal);
                return;
            }
            if (attachment.Note != null)
            {
                notes.Add(attachment.Note);
            }
            Log.Info("Generate: added " + name + " as " + string.Join(", ", attachment.Files.Select(f => f.Name + " (" + f.Kind + ", " + f.Bytes.Length + " bytes)")));
            PendingFiles.Add(new PendingFile(attachment, RemoveFile));
            RaisePropertyChanged("HasPendingFiles");
        }

        private void RemoveFile(PendingFile file)
        {
            // Files cannot be removed while a request is sending them.
            if (isBusy)
            {
                return;
            }
            PendingFiles.Remove(file);
            RaisePropertyChanged("HasPendingFiles");
        }

        /// <summary>
        /// Ends the conversation, if one was started.
        /// </summary>
        public Task EndAsync()
        {
            // With no conversation this returns an already completed task.
            return conversation == null ? Task.FromResult(0) : conversation.End();
        }

        /// <summary>
        /// Cancels the request in flight. A no-op when nothing is in flight or it is already stopping.
        /// </summary>
        public void Cancel()
        {
            if (cancel == null || stopping)
            {
                return;
            }
            IsStopping = true;
            Log.Info("Generate: stopping");
            // Only the request is asked to stop. SendAsync's finally puts the flags back.
            cancel.Cancel();
        }

        /// <summary>
        /// False while a request is in flight, so a request cannot be sent twice, and while the dialog is
        /// still working out the model, since a request cannot be made without it.
        /// </summary>
        private bool CanSend()
        {
            // A refusal carried by the scope, or having no axes at all, blocks every request.
            return !isBusy && !preparing && !string.IsNullOrWhiteSpace(draft) && scope.Refusal == null && Axes.Count > 0;
        }

        // False while idle and once the request in flight has been asked to stop.
        private bool CanCancel()
        {
            return isBusy && !stopping;
        }

        /// <summary>
        /// Makes a version the current one and puts it in the show, for keeping as it is or being worked
        /// on further. One that cannot be carried at the interval the show is edited at is not a choice.
        /// </summary>
        private void Choose(ConversationEntry entry)
        {
            ShowVersion version = entry.Version;
            // The marks are shown again even when the choice is refused, so the list goes back to
            // showing the version that is current.
            if (isBusy || version == null || WhyNotChoosable(version) != null)
            {
                ShowCurrent();
                return;
            }
            if (conversation != null)
            {
                conversation.Current = version;
                PutInShow(version);
            }
            else
            {
                ChooseBeforeStart(version);
            }
            ShowCurrent();
        }

        /// <summary>
        /// Puts a version in the show before the conversation has begun, and keeps it as the one the
        /// conversation will start on unless it is the show as it was.
        /// </summary>
        private void ChooseBeforeStart(ShowVersion version)
        {
            if (!PutInShow(version))
            {
                return;
            }
            // Version zero is not held back, because the conversation starts from it anyway.
            pending = version.Number == 0 ? null : version;
            if (pending != null)
            {
                Log.Info("AI: saved version " + version.Number + " chosen before the first request");
            }
        }

        private void ShowCurrent()
        {
            ShowVersion now = CurrentVersion;
            foreach (ConversationEntry entry in Entries)
            {
                entry.MarkCurrent(entry.Version != null && ReferenceEquals(entry.Version, now));
            }
            if (conversation != null)
            {
                Preview.Show(now, AllAxes());
            }
            else
            {
                ShowStartPreview();
            }
            RaisePropertyChanged("CurrentVersion");
        }

        /// <summary>
        /// What the preview shows before the conversation begins: the version chosen, or else the takes
        /// the axes already have, so the page is not left blank.
        /// </summary>
        private void ShowStartPreview()
        {
            if (conversation != null)
            {
                return;
            }
            if (pending != null)
            {
                Preview.Show(pending, AllAxes());
                return;
            }
            if (startTakes == null)
            {
                Preview.Show(null, new List<Axis>());
                return;
            }

            var worth = new ModelUsage();
            var showNow = new GeneratedShow(startTakes, scope.Show != null ? scope.Show.Name : "Generated show", null, new List<string>(), worth, 0, TimeSpan.Zero, 0, null, null);
            // Interval zero is passed for this preview-only version.
            Preview.Show(new ShowVersion(0, null, showNow, null, 0), AllAxes());
        }

        private ConversationEntry EntryOf(ShowVersion version)
        {
            return version == null ? null : Entries.FirstOrDefault(e => ReferenceEquals(e.Version, version));
        }

        private async void Send()
        {
            await SendAsync();
        }

        /// <summary>
        /// Sends what is in the box, unless a request is in flight or nothing can be sent.
        /// </summary>
        internal async Task SendAsync()
        {
            if (!CanSend())
            {
                return;
            }

            // Surrounding whitespace is dropped. CanSend has already refused a draft that is
            // blank.
            string request = draft.Trim();
            if (conversation == null)
            {
                // The model is asked about before the conversation starts rather than when the dialog
                // opens, and the first request is the one that waits for it.
                preparing = true;
                SendCommand.RaiseCanExecuteChanged();
                ShowModelInfo model;
                try
                {
                    model = await ModelInfo();
                }
                finally
                {
                    preparing = false;
                    SendCommand.RaiseCanExecuteChanged();
                }
                // A second request still waiting on the model does not start it over the first.
                if (conversation == null)
                {
                    StartConversation(model);
                }
            }
            else
            {
                // A model that changed after the conversation was opened is followed before the request
                // is made. A request the model cannot be worked out for still goes ahead, against the one
                // the conversation already has.
                await FollowRig();
            }

            // The files are read off the pending list only after any model wait. The list itself
            // is cleared only when a result comes back.
            List<AttachedFile> files = PendingFiles.SelectMany(p => p.Attachment.Files).ToList();
            var entry = new ConversationEntry(request, false) { Files = PendingFiles.Select(p => p.Name).ToList() };
            Entries.Add(entry);
            RaisePropertyChanged("HasEntries");
            // The draft is cleared here and put back if the request is cancelled or fails, so the
            // words are not lost.
            Draft = "";
            Message = null;

            // Cancel() checks this token source, so it can only act while a request is in flight.
            cancel = new CancellationTokenSource();
            started = DateTime.UtcNow;
            // The first line says a file is being read when one is attached, before the
            // conversation reports anything.
            activity = new GenerateActivity(files.Count > 0 ? GenerateActivityKind.ReadingFile : GenerateActivityKind.Sending, 0, false);
            UpdateProgressText();
            IsBusy = true;
            clock.Start();

            TurnResult result = null;
            try
            {
                result = await conversation.Send(request, files, cancel.Token, new CallerProgress<GenerateActivity>(ShowActivity));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                Log.Info("Generate: cancelled");
                entry.Reply = UIStrings.GenerateCancelled;
                entry.IsError = true;
                Draft = request;
            }
            catch (Exception e)
            {
                Log.Warn("Generate: failed: " + e.GetType().Name + ": " + e.Message);
                entry.Reply = GenerateErrors.Describe(e, Chooser.Choice.ModelId);
                entry.IsError = true;
                Draft = request;
            }
            finally
            {
                // The token source is disposed and set to null so a late Cancel finds nothing.
                // Stopping is cleared before busy, so the buttons are refreshed with both flags
                // right.
                clock.Stop();
                cancel.Dispose();
                cancel = null;
                IsStopping = false;
                IsBusy = false;
            }

            // A failed or cancelled request keeps its pending files and adds nothing to the names
            // already sent, so a retry sends them again.
            if (result == null)
            {
                return;
            }

            entry.CostLine = result.CostLine;
            // A declined request still counts as having sent its files.
            sentNames.AddRange(files.Select(f => f.Name));
            PendingFiles.Clear();
            RaisePropertyChanged("HasPendingFiles");
            if (result.Declined)
            {
                entry.Reply = UIStrings.GenerateDeclined;
                return;
            }

            entry.MadeShow = result.MadeShow;
            entry.Reply = result.Summary;
            if (result.Reply != null)
            {
                entry.Assumptions = result.Reply.Assumptions;
            }
            if (!result.MadeShow)
            {
                // A reply with nothing to write is shown with its warnings. A version that is the same
                // again is said so, rather than put up as if another had been made.
                entry.Warnings = result.Reply == null ? new List<string>() : result.Reply.Warnings;
                // Version zero means the reply came out the same as the show as it was.
                if (result.SameAs != null)
                {
                    entry.Outcome = result.SameAs.Number == 0 ? UIStrings.GenerateSameAsItWas : string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateSameVersion, result.SameAs.Number);
                }
                return;
            }

            // The show's own warnings come first, then what the check finds.
            entry.Warnings = result.Show.Note().Warnings.Concat(NotesFor(result.Version)).ToList();
            var versions = conversation.Versions;
            // The version before the new one is what it is compared with. When it is the first in
            // the list, or is not found, there is nothing to compare with.
            int at = versions.IndexOf(result.Version);
            entry.Attach(result.Version, at > 0 ? versions[at - 1] : null, Choose, result.Version.ChangedAxes(scope.IntervalMs));
            // The new version goes into the show straight away, and the marks and preview follow
            // it.
            PutInShow(result.Version);
            ShowCurrent();
        }

        /// <summary>
        /// What the show check has to say about a version, judged against the conversation's axes and
        /// the room each axis's motor has.
        /// </summary>
        private IList<string> NotesFor(ShowVersion version)
        {
            return GeneratedShowCheck.Notes(version.Show.CsvText, conversation.Setup.Axes, scope.IntervalMs, RoomOf);
        }

        private int RoomOf(Guid axisId)
        {
            GenerateAxisRow row = Axes.FirstOrDefault(r => r.Id == axisId);
            // An axis id with no row is passed on as a null axis.
            return MotorMemory.RoomOf(row == null ? null : row.Axis);
        }

        private void StartConversation(ShowModelInfo model)
        {
            var setup = new ConversationSetup(Axes.Select(r => r.ToGenerateAxis(model)).ToList(), scope.IntervalMs)
            {
                ShowName = scope.Show != null ? scope.Show.Name : null,
                Model = model == null ? (string)null : model.Section
            };
            // This is the key FollowRig compares against before each later request.
            modelKey = model == null ? null : model.Key;
            if (startTakes != null)
            {
                // The takes were already written as CSV, so that text is carried across as is.
                setup.TakesCsv = startTakes;
                Padded = startPadded;
                setup.AxesWithoutTake = scope.Axes.Where(a => !a.HasTake).Select(a => a.Name).ToList();
            }
            if (history != null)
            {
                // The latest of the earlier entries, at most ten.
                setup.Earlier = older.Skip(Math.Max(0, older.Count - 10)).ToList();
                if (history.ScriptFits(Axes.Select(r => r.Name)))
                {
                    // The script from last time, when it still fits these axes.
                    setup.Script = history.Script;
                }
            }
            setup.Saved = saved;

            conversation = new ShowConversation(modelFactory.Invoke(), setup, costLog, janitor);

            RaisePropertyChanged("AxesLocked");
            AxesExpanded = false;
            // The version the conversation opens on is the one it would have started from, so it is no
            // longer a choice of its own. It is absorbed into the conversation's version zero, so there
            // is not a second row saying the same thing.
            ShowVersion zero = conversation.Versions.FirstOrDefault(v => v.Number == 0);
            ConversationEntry asEntry = EntryOf(asItWas);
            if (zero != null && asEntry != null)
            {
                asEntry.Attach(zero, null, Choose, null);
                // PutInShow skips a put when the version is the one already in the show. If inShow
                // were left on asItWas, which is about to be dropped, choosing version zero again
                // would write the show a second time.
                if (ReferenceEquals(inShow, asItWas))
                {
                    inShow = zero;
                }
            }
            else if (zero != null)
            {
                Entries.Add(ConversationEntry.AsItWas(zero, Choose));
                RaisePropertyChanged("HasEntries");
            }
            else if (asEntry != null)
            {
                Entries.Remove(asEntry);
            }
            // A saved version chosen before the first request becomes the conversation's current
            // one.
            if (pending != null)
            {
                conversation.Current = pending;
            }
            // From here on CurrentVersion reads the conversation. Both fields are cleared so
            // nothing before-start is consulted again.
            asItWas = null;
            pending = null;
            RefreshChoosable();
            ShowCurrent();
        }

        /// <summary>
        /// What the foot of the dialog says a version goes into. Null when there is no show.
        /// </summary>
        private string IntoTextFor(Show show)
        {
            if (show == null)
            {
                return null;
            }
            return scope.OnlyProfile != null
                ? string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateIntoProfile, scope.OnlyProfile.Name, show.Name)
                : string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateIntoShow, show.Name);
        }

        /// <summary>
        /// Redraws the time each second while a request is in flight.
        /// </summary>
        private void Clock_Tick(object sender, EventArgs e)
        {
            UpdateProgressText();
        }

        /// <summary>
        /// What the conversation is doing now. Ignored once the request has ended, since a line still
        /// queued from then would put a line back up that nothing removes.
        /// </summary>
        private void ShowActivity(GenerateActivity now)
        {
            // A null activity is ignored as well, so the last line stays up.
            if (!isBusy || now == null)
            {
                return;
            }
            activity = now;
            UpdateProgressText();
        }

        private void UpdateProgressText()
        {
            ProgressText = stopping ? UIStrings.GenerateStopping : ProgressLine(activity, DateTime.UtcNow - started);
        }

        /// <summary>
        /// What the window shows while a request is in flight: what is being done, how many steps when
        /// there are any, and the elapsed time, since a request can run for several minutes. The
        /// activity is given rather than read off the object, so the wording can be tested without
        /// starting a request.
        /// </summary>
        internal static string ProgressLine(GenerateActivity now, TimeSpan elapsed)
        {
            // With no activity at all, the line says it is waiting.
            now = now ?? new GenerateActivity(GenerateActivityKind.Waiting, 0, false);
            string what = ActivityText(now.Kind);
            if (now.FixingUp)
            {
                // The activity's own wording is put inside the fixing-up wording, with its first
                // letter made lower case.
                what = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateFixingUp, char.ToLower(what[0], CultureInfo.CurrentCulture) + what.Substring(1));
            }
            if (elapsed < TimeSpan.Zero)
            {
                // A time read just before the request's start can come out below zero.
                elapsed = TimeSpan.Zero;
            }
            // Minutes are not folded into hours. For example, 125 s gives "2:05" and 3725 s gives
            // "62:05".
            string time = string.Format(CultureInfo.CurrentCulture, "{0}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            // A count of zero or less means there is no count to show.
            if (now.Steps <= 0)
            {
                return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateProgressTime, what, time);
            }
            // For these two kinds the number is a total, with its own wording for one. For every
            // other kind it is the step reached.
            if (now.Kind == GenerateActivityKind.Fetching || now.Kind == GenerateActivityKind.Checking)
            {
                return now.Steps == 1
                    ? string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateProgressOneStep, what, time)
                    : string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateProgressSteps, what, now.Steps, time);
            }
            return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateProgressStep, what, now.Steps, time);
        }

        private static string ActivityText(GenerateActivityKind kind)
        {
            switch (kind)
            {
                case GenerateActivityKind.Sending: return UIStrings.GenerateActivitySending;
                case GenerateActivityKind.Thinking: return UIStrings.GenerateActivityThinking;
                case GenerateActivityKind.WritingCode: return UIStrings.GenerateActivityWritingCode;
                case GenerateActivityKind.RunningCode: return UIStrings.GenerateActivityRunningCode;
                case GenerateActivityKind.ReadingFile: return UIStrings.GenerateActivityReadingFile;
                case GenerateActivityKind.Replying: return UIStrings.GenerateActivityReplying;
                case GenerateActivityKind.Fetching: return UIStrings.GenerateActivityFetching;
                case GenerateActivityKind.Checking: return UIStrings.GenerateActivityChecking;
                // Any kind not listed, Waiting included, reads as waiting.
                default: return UIStrings.GenerateActivityWaiting;
            }
        }
    }
}
