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
using CyreNia.Generate;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The AI's window on the Model screen: a request box and a conversation.
    /// The window keeps a conversation for each model, so switching models
    /// keeps the AI's view of each. The window's progress panel says what
    /// it's doing now from the client's progress hooks.
    /// </summary>
    public class ModelAiViewModel : ObservableObject
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ModelAiViewModel));

        /// <summary>
        /// One conversation. Conversation is null when the view has to be
        /// made again before the next request.
        /// AsItWas is the model and rig as they were before the first request.
        /// Scene is the parts the view was made from.
        /// KnownModels is the added models' numbers the view has seen.
        /// </summary>
        private sealed class Talk
        {
            public readonly ObservableCollection<ModelAiEntry> Entries = new ObservableCollection<ModelAiEntry>();
            public ModelBuilderConversation Conversation;
            public string BaseFile = "";
            public ModelScene Scene;
            public readonly HashSet<int> KnownModels = new HashSet<int>();
            public ModelAiEntry AsItWas;

            /// <summary>
            /// Whether the file is the base model or one an AI version made.
            /// </summary>
            public bool Owns(string file)
            {
                file = file ?? "";
                return string.Equals(file, BaseFile, StringComparison.OrdinalIgnoreCase) ||
                    Entries.Any(e => e.Made != null && e.Model != null &&
                        string.Equals(e.Model.File, file, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// A model file Attach picked but the next request hasn't added yet.
        /// </summary>
        public sealed class PendingModelFile
        {
            private readonly ModelAiViewModel owner;

            internal PendingModelFile(string path, ModelAiViewModel owner)
            {
                Path = path;
                Name = System.IO.Path.GetFileName(path);
                this.owner = owner;
                RemoveCommand = new RelayCommand(Remove);
            }

            public string Path { get; private set; }
            /// <summary>The chip's label: the file's name.</summary>
            public string Name { get; private set; }
            public RelayCommand RemoveCommand { get; private set; }

            private void Remove()
            {
                owner.RemoveFile(this);
            }
        }

        /// <summary>The privacy note's wording when model files aren't sent.</summary>
        public const string PrivacyText =
            "Your request, a list of the model's parts (names, sizes and places), " +
            "pictures of it and its rig are sent to Anthropic. " +
            "The model file is sent only when a request changes the model.";
        /// <summary>The privacy note's wording when ModelAiSendFiles is on.</summary>
        public const string PrivacyWithFilesText =
            "Your request, a list of the model's parts (names, sizes and places), " +
            "pictures of it, its rig and its model files are sent to " +
            "Anthropic.";
        public const string DeclinedText =
            "The AI only rigs, changes and makes models here, and answers questions about them. " +
            "For help with Contours itself, see the User Guide.";

        private readonly IModelAiHost host;
        private readonly Func<IShowModel> modelFor;
        private readonly Func<bool> hasKey;
        private readonly string costLog;
        private readonly FileJanitor janitor;
        private readonly Func<ModelScene, double, ModelUp, IDictionary<string, int>, CancellationToken, Task<IList<byte[]>>> picturesFor;
        private readonly DispatcherTimer clock;

        private readonly Dictionary<string, Talk> talks = new Dictionary<string, Talk>();
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>();
        private Talk shown;

        private string requestText = "";
        private bool isOpen;
        private bool isAsking;
        private bool stopping;
        private string message;

        // What the window's progress panel says: the activity the request
        // last reported, and when the request started. swept makes the
        // janitor's sweep run once; keptShown makes the versions kept with
        // the project load at most once for each key.
        private string progressText;
        private GenerateActivity activity;
        private DateTime started;
        private CancellationTokenSource cancel;
        private bool swept;
        private bool addedOnCard;
        private readonly HashSet<string> keptShown = new HashSet<string>();

        public ModelAiViewModel(IModelAiHost host, Func<IShowModel> modelFor = null, Func<bool> hasKey = null, string costLog = null, FileJanitor janitor = null, Func<ModelScene, double, ModelUp, IDictionary<string, int>, CancellationToken, Task<IList<byte[]>>> picturesFor = null)
        {
            if (host == null) throw new ArgumentNullException("host");
            this.host = host;
            Chooser = new CyreNia.ViewModel.Generate.AiModelChooser(AiWindow.Model);
            this.modelFor = modelFor ?? ClaudeModel;
            this.hasKey = hasKey ?? (() => ApiKeyStore.HasKey);
            this.costLog = costLog;
            this.janitor = janitor;
            // The default pictures read the rig's cables when they're made, not when the window is
            // built.
            this.picturesFor = picturesFor ?? ((scene, mm, up, ids, t) =>
                ModelPictures.MakeAsync(scene, mm, up, ids, t, CablesNow()));
            AskCommand = new RelayCommand(Ask, CanAsk);
            StopCommand = new RelayCommand(Stop, CanStop);
            NewConversationCommand = new RelayCommand(NewConversation, CanStartAgain);
            AttachCommand = new RelayCommand(Attach, CanAttach);
            PendingFiles = new ObservableCollection<PendingModelFile>();
            PendingFiles.CollectionChanged += PendingFiles_CollectionChanged;
            // Each tick only redraws the progress line, so the elapsed time moves on each second.
            clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += Clock_Tick;
        }

        /// <summary>
        /// The rig's cables as the pictures show them. Null with no rig.
        /// </summary>
        private IList<ModelSceneChart.CableShape> CablesNow()
        {
            ModelRig rig = host.CopyRig();
            if (rig == null) return null;
            return rig.Cables
                      .Select(c => new ModelSceneChart.CableShape(
                          ModelViewModel.CablePoints(c, _ => System.Windows.Media.Media3D.Matrix3D.Identity),
                          c.Radius, c.Colour))
                      .ToList();
        }

        /// <summary>
        /// The window's own Claude client, with the stored API key and the
        /// chosen model and request size.
        /// </summary>
        private IShowModel ClaudeModel()
        {
            return new ShowModelClient(ApiKeyStore.Load(), () => ChosenTask());
        }

        /// <summary>The model and request size chosen in the header's combo.</summary>
        private ModelTask ChosenTask()
        {
            return ModelBuilderTask.For(Chooser.Choice);
        }

        public CyreNia.ViewModel.Generate.AiModelChooser Chooser { get; private set; }

        /// <summary>The window opens to the default model and request size.</summary>
        public void WindowOpened()
        {
            Chooser.Reset();
        }

        public RelayCommand AskCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }
        public RelayCommand NewConversationCommand { get; private set; }

        /// <summary>
        /// The model files Attach has picked but the next request hasn't
        /// added yet; each chip has a small cross to take it out again.
        /// </summary>
        public ObservableCollection<PendingModelFile> PendingFiles { get; private set; }
        public bool HasPendingFiles { get { return PendingFiles.Count > 0; } }
        public RelayCommand AttachCommand { get; private set; }

        /// <summary>STEP or GLB, by extension.</summary>
        public static bool IsModelFile(string path)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".step" || ext == ".stp" || ext == ".glb";
        }

        private bool CanAttach()
        {
            return !isAsking;
        }

        /// <summary>
        /// Lets the host pick a model file and queues it for the next request.
        /// </summary>
        private void Attach()
        {
            string file = host.PickModelFile();
            if (file != null) AddFiles(new[] { file });
        }

        /// <summary>
        /// The files the picker (or a drag onto the window) gave: the STEP and
        /// GLB files are queued to be added with the next request; the rest
        /// are named as left out.
        /// </summary>
        internal void AddFiles(IEnumerable<string> paths)
        {
            List<string> wrong = new List<string>();
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                if (!IsModelFile(path))
                {
                    wrong.Add(System.IO.Path.GetFileName(path));
                    continue;
                }
                // A path already queued is skipped, whatever its letter case.
                if (!PendingFiles.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                    PendingFiles.Add(new PendingModelFile(path, this));
            }
            // A batch with nothing left out clears an earlier left-out message.
            Message = wrong.Count == 0 ? null :
                "Only a STEP or GLB file can be added: " + string.Join(", ", wrong) + " left out.";
        }

        /// <summary>A file's cross: it takes the file out of the ones the next
        /// request adds.</summary>
        internal void RemoveFile(PendingModelFile file)
        {
            PendingFiles.Remove(file);
        }

        private void PendingFiles_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("HasPendingFiles");
            AskCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Adds the queued files through the host, one at a time. Stops at a
        /// file that won't be added, which stays queued, and returns false.
        /// </summary>
        private async Task<bool> AddPendingFiles(CancellationToken token)
        {
            // A copy is walked because files are taken out of PendingFiles as they're added.
            foreach (PendingModelFile file in PendingFiles.ToList())
            {
                ProgressText = "Opening " + file.Name + "...";
                string problem = await host.AddModelAsync(file.Path, token);
                // The file that failed stays queued, and so do the ones after it; files already
                // added stay added.
                if (problem != null)
                {
                    Message = file.Name + ": " + problem;
                    return false;
                }
                PendingFiles.Remove(file);
                // Read by TalkFor: the added model carries the conversation on instead of starting
                // it again.
                addedOnCard = true;
                Log.Info("Model AI: " + file.Path + " added to the rig from the card");
            }
            return true;
        }

        /// <summary>The window is visible: look at the host again.</summary>
        public bool IsOpen
        {
            get { return isOpen; }
            // Setting the same value does nothing; only opening the window refreshes.
            set { if (!Set(ref isOpen, value)) return; if (value) Refresh(); }
        }

        /// <summary>The conversation shown, empty when there is none.</summary>
        public ObservableCollection<ModelAiEntry> Entries
        {
            get
            {
                return shown == null ? Empty : shown.Entries;
            }
        }
        private static readonly ObservableCollection<ModelAiEntry> Empty = new ObservableCollection<ModelAiEntry>();

        public bool HasEntries { get { return Entries.Count > 0; } }

        /// <summary>The request to send.</summary>
        public string RequestText
        {
            get { return requestText; }
            set { if (!Set(ref requestText, value ?? "")) return; AskCommand.RaiseCanExecuteChanged(); RaiseUnsavedNote(); }
        }

        /// <summary>
        /// Puts a part name, quoted, at the end of the request.
        /// </summary>
        internal void AddToRequest(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            string text = RequestText ?? string.Empty;
            string quoted = "\"" + name.Trim() + "\"";
            // A space goes between the text and the name unless the text is empty or already ends
            // in white space: "move" and Arm gives "move \"Arm\"".
            RequestText = text.Length == 0 || char.IsWhiteSpace(text[text.Length - 1])
                ? text + quoted
                : text + " " + quoted;
        }

        /// <summary>One request at a time.</summary>
        public bool IsAsking
        {
            get { return isAsking; }
            private set { if (!Set(ref isAsking, value)) return; RaisePropertyChanged("IsIdle"); RaiseCommands(); }
        }

        public bool IsIdle { get { return !isAsking; } }

        /// <summary>What the window says when nothing can be asked: setting a key, saving the project.</summary>
        public string Message
        {
            get { return message; }
            private set { if (!Set(ref message, value)) return; RaisePropertyChanged("HasMessage"); }
        }

        public bool HasMessage { get { return !string.IsNullOrEmpty(message); } }

        /// <summary>What the window is doing now, shown under the conversation.</summary>
        public string ProgressText
        {
            get { return progressText; }
            private set { Set(ref progressText, value); }
        }

        /// <summary>Where the request goes, whether a model file goes with it.</summary>
        public string Privacy
        {
            get { return SendModelFiles ? PrivacyWithFilesText : PrivacyText; }
        }

        /// <summary>The window's checkbox; the Options page's, through its
        /// settings entry, lands in the same place.</summary>
        public bool SendModelFiles
        {
            get { return Properties.Settings.Default.ModelAiSendFiles; }
            set
            {
                // An unchanged value neither saves the settings nor raises changes.
                if (Properties.Settings.Default.ModelAiSendFiles == value) return;
                Properties.Settings.Default.ModelAiSendFiles = value;
                Properties.Settings.Default.Save();
                RaisePropertyChanged("SendModelFiles");
                RaisePropertyChanged("Privacy");
            }
        }

        /// <summary>The open project has a model to look at.</summary>
        public bool HasModel { get { return host.Scene != null && host.Scene.Parts.Count > 0; } }

        /// <summary>An unsaved project's model can be rigged but not changed:
        /// the window says so.</summary>
        public string UnsavedNote
        {
            get
            {
                // Only an open model in a project that has no file yet gets the note.
                if (!HasModel || host.ProjectFile.Length != 0) return null;
                return "The project isn't saved: the AI can rig the model, but " +
                    "can't change it or make one until you save.";
            }
        }

        public bool HasUnsavedNote { get { return UnsavedNote != null; } }

        private void RaiseUnsavedNote()
        {
            RaisePropertyChanged("UnsavedNote");
            RaisePropertyChanged("HasUnsavedNote");
        }

        /// <summary>
        /// Shows the conversation for the host's current model, or the
        /// versions kept with the project when there is none yet.
        /// </summary>
        public void Refresh()
        {
            string key = KeyFor(host.ConversationKey);
            Talk talk;
            // With neither a talk nor kept versions for the key, nothing is shown.
            if (!talks.TryGetValue(key, out talk)) talk = KeptTalk(key);
            RaisePropertyChanged("HasModel");
            RaiseUnsavedNote();
            if (talk != shown)
            {
                shown = talk;
                RaisePropertyChanged("Entries");
                RaisePropertyChanged("HasEntries");
            }
            RefreshChips();
            RaiseCommands();
        }

        private bool CanAsk()
        {
            // A request of only white space can't be asked.
            return !isAsking && requestText.Trim().Length > 0;
        }
        private bool CanStop()
        {
            return isAsking && !stopping;
        }
        private bool CanStartAgain()
        {
            return !isAsking && shown != null;
        }
        private void RaiseCommands()
        {
            AskCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            NewConversationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Ends the shown conversation, so the next request starts the AI's
        /// view of the model and rig again.
        /// </summary>
        private void NewConversation()
        {
            if (!CanStartAgain()) return;
            string key = talks.FirstOrDefault(kv => kv.Value == shown).Key;
            if (key != null) End(key);
            // The window shows nothing until the next request, even when the shown talk had no
            // key.
            shown = null;
            RaisePropertyChanged("Entries");
            RaisePropertyChanged("HasEntries");
            RaiseCommands();
        }

        private void End(string key)
        {
            Talk ended;
            if (!talks.TryGetValue(key, out ended)) return;
            talks.Remove(key);
            // Aliases that led to the ended talk go with it, so a version's file no longer finds
            // it.
            foreach (string alias in aliases.Where(kv => kv.Value == key).Select(kv => kv.Key).ToList())
                aliases.Remove(alias);
            // Talks made from the kept versions have no conversation to end.
            if (ended.Conversation != null) ended.Conversation.End();
        }

        /// <summary>
        /// Stops the request under way: asking entries show as stopping and
        /// the request's token is cancelled.
        /// </summary>
        private void Stop()
        {
            if (!CanStop()) return;
            // Set before the token is cancelled, so the progress line shows stopping and Stop is
            // disabled at once.
            stopping = true;
            foreach (ModelAiEntry entry in Entries.Where(e => e.State == ModelAiState.Asking))
                entry.State = ModelAiState.Stopping;
            UpdateProgressText();
            StopCommand.RaiseCanExecuteChanged();
            if (cancel != null) cancel.Cancel();
        }

        private async void Ask()
        {
            await AskAsync();
        }

        /// <summary>
        /// The command, and a test's: returns after the reply has been shown.
        /// </summary>
        internal async Task AskAsync()
        {
            if (!CanAsk()) return;
            Message = null;
            if (!hasKey())
            {
                Message = "Set an Anthropic API key in Options, under AI, to use the AI.";
                return;
            }
            // Queued files go in first, before the rig and the scene are read,
            // so the AI gets the rig with them in it.
            if (PendingFiles.Count > 0)
            {
                // IsAsking disables Ask and Attach while the files go in, and lets Stop cancel
                // them.
                IsAsking = true;
                cancel = new CancellationTokenSource();
                bool added;
                try
                {
                    added = await AddPendingFiles(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    added = false;
                }
                finally
                {
                    ProgressText = "";
                    IsAsking = false;
                }
                // When the files weren't all added, the request isn't sent and its text stays in
                // the box.
                if (!added) return;
            }
            ModelScene scene = host.Scene;
            // A scene with no parts counts as no model at all.
            if (scene != null && scene.Parts.Count == 0) scene = null;
            if (scene == null && host.ModelFile.Length > 0)
            {
                // A model named in the project but not loaded yet.
                Message = "The model isn't open yet. Wait for it to load, or open it again.";
                return;
            }
            if (scene == null && host.ProjectFile.Length == 0)
            {
                Message = "Save the project first: the AI's models are saved beside it.";
                return;
            }
            string request = requestText.Trim();
            string key = KeyFor(host.ConversationKey);
            ModelAiEntry entry = null;
            IsAsking = true;
            // The box is emptied while the request runs; a stop or a failure puts the request
            // back.
            RequestText = "";
            stopping = false;
            host.SetBusy(true);
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            // The timer runs with the request, from the start to the reply or the stop.
            activity = new GenerateActivity(GenerateActivityKind.Preparing, 0, false);
            started = DateTime.UtcNow;
            UpdateProgressText();
            clock.Start();
            try
            {
                Talk talk = await TalkFor(key, scene, token);
                ModelRig rig = host.CopyRig();
                IList<AxisInfo> axes = host.Axes();
                ModelState now = ModelState.Of(rig);
                // AsItWas is set once for each talk, at its first request, and stays through later
                // requests.
                if (talk.AsItWas == null)
                {
                    // The conversation's first request: keep a way back to
                    // the model and rig as they were.
                    talk.AsItWas = ModelAiEntry.AsItWas(RigSpec.Copy(rig), now, ChooseVersion);
                    talk.Entries.Add(talk.AsItWas);
                }
                entry = new ModelAiEntry(request, !talk.Conversation.HasStarted);
                talk.Entries.Add(entry);
                RaisePropertyChanged("HasEntries");

                ModelBuilderResult result = await talk.Conversation.Send(
                    request, rig, axes, token, new CallerProgress<GenerateActivity>(Report), host.Mates(),
                    ContextFor(talk, scene, now));
                ModelReply reply = result.Reply;
                entry.CostLine = result.CostLine;
                // Details are shown only when the reply made assumptions.
                entry.Details = reply != null && reply.Assumptions.Count > 0
                    ? "Assumed:\n- " + string.Join("\n- ", reply.Assumptions)
                    : null;

                // The early returns still run the finally block below, which stops the clock and
                // ends the busy state.
                if (result.Declined)
                {
                    entry.Reply = DeclinedText;
                    entry.State = ModelAiState.Declined;
                    return;
                }
                if (result.Version == null)
                {
                    // Asked something, with nothing made.
                    entry.Reply = reply != null ? reply.Summary : "";
                    entry.Warnings = (reply == null ? new List<string>() : reply.Warnings).Concat(result.Notes).ToList();
                    entry.State = ModelAiState.Answered;
                    return;
                }

                ModelVersion version = result.Version;
                // The version's number: one more than the versions already
                // made from requests.
                int number = talk.Entries.Count(e => e.HasVersion && e.HasRequest) + 1;
                // Models the version added are known from now on, so the next request doesn't take
                // them for outside additions and start again.
                talk.KnownModels.UnionWith(version.Applied.Rig.Models.Select(m => m.Number));
                List<string> warnings;
                if (version.HasModel)
                {
                    // A new file: saved beside the project and put in the rig.
                    string saved = host.SaveModel(version.ModelBytes, version.ScriptBytes,
                        StemFor(talk, version));
                    if (saved == null)
                        throw new GenerateException("Save the project first: the AI's models are saved beside it.");
                    // A new model takes its unit from MmPerUnit and its own up; a changed model
                    // keeps the open model's unit and up, and its mates come from where they came
                    // before, else from the open file when the host has a mates file, else from
                    // nowhere.
                    ModelState model = version.IsNewModel
                        ? new ModelState(saved, MillimetresOr(version.MmPerUnit), version.Up, "")
                        : new ModelState(saved, now.Unit, now.Up,
                            now.MatesFrom.Length > 0 ? now.MatesFrom
                            : host.HasMatesFile ? now.File : "");
                    // The file's own key leads back to this conversation.
                    aliases[KeyOf(key, saved)] = key;
                    // The version's rig is copied, so the axis ids PutIn maps are changed in the
                    // copy only.
                    ModelRig applied = PutIn(RigSpec.Copy(version.Applied.Rig), version.Applied.NewAxes, model);
                    entry.SetVersion(applied, model, number, ChooseVersion);
                    Keep(number, request, reply, applied, model);
                    entry.Made = version;
                    entry.SavedPath = saved;
                    entry.SavedText = "Saved as " + Path.GetFileName(saved);
                    Log.Info("Model AI: version " + number + "'s model saved as " + saved);
                }
                else
                {
                    ModelRig applied = PutIn(RigSpec.Copy(version.Applied.Rig), version.Applied.NewAxes, null);
                    entry.SetVersion(applied, now, number, ChooseVersion);
                    Keep(number, request, reply, applied, now);
                }
                entry.Reply = reply != null ? reply.Summary : "";
                warnings = (reply == null ? new List<string>() : reply.Warnings).ToList();
                warnings.AddRange(result.Notes);
                // Contours' own check problems are marked so they read apart from the AI's
                // warnings.
                warnings.AddRange(version.Problems.Select(p => "Contours' check: " + p));
                entry.Warnings = warnings;
                entry.State = ModelAiState.Changed;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (entry != null) entry.State = ModelAiState.Stopped;
                RequestText = request;
            }
            catch (Exception ex)
            {
                Log.Warn("Model AI: the request failed: " + ex);
                string description = GenerateErrors.Describe(ex, Chooser.Choice.ModelId);
                if (entry != null)
                {
                    entry.Reply = description;
                    entry.State = ModelAiState.Failed;
                }
                else
                {
                    Message = description;
                }
                RequestText = request;
            }
            finally
            {
                clock.Stop();
                // Disposed and cleared, so a late Stop finds no token to cancel.
                cancel.Dispose();
                cancel = null;
                host.SetBusy(false);
                IsAsking = false;
                stopping = false;
                ProgressText = null;
                // Refresh shows the talk for the host's model as it is now and marks which entry
                // matches it.
                Refresh();
            }
        }

        /// <summary>
        /// The conversation to carry on with for a model: the one under way
        /// if its model still matches, else a kept one for it, else a new one.
        /// </summary>
        private async Task<Talk> TalkFor(string key, ModelScene scene, CancellationToken token)
        {
            Talk talk;
            if (!talks.TryGetValue(key, out talk)) talk = KeptTalk(key);
            // The conversation under way is reused straight away only when the host still holds
            // the very scene object it was made from; an equal but different scene goes through
            // the checks below.
            if (talk != null && talk.Conversation != null
                && ReferenceEquals(talk.Scene, scene)) return talk;

            // A talk without a conversation gets a new one and keeps its entries.
            ModelAiViewModel.Talk kept = talk != null && talk.Conversation == null ? talk : null;
            // Every added part's key carries a model number; a number missing from KnownModels
            // means a model came into the scene from outside this conversation.
            if (kept == null && talk != null && scene != null &&
                scene.Parts.Any(p => RigModel.IsAddedKey(p.Key) && !talk.KnownModels.Contains(RigModel.NumberOf(p.Key))))
            {
                // The scene gained an added model the conversation doesn't know.
                // One added on the card carries the conversation on; any other
                // starts it again.
                if (!addedOnCard)
                {
                    Log.Info("Model AI: a model was added that the conversation doesn't know; starting it again");
                }
                else
                {
                    Log.Info("Model AI: a model was added on the card; the conversation carries on with its parts");
                    // The old conversation is ended without waiting, and the talk is kept with its
                    // entries so the new conversation can be told the earlier requests.
                    talk.Conversation.End();
                    talk.Conversation = null;
                    kept = talk;
                }
            }
            else if (kept == null && talk != null)
            {
                // Conversation is never null here: a talk without one was taken as kept above. The
                // talk owns the open file, or the parts are the same keys in the same order.
                bool owns = talk.Owns(host.ModelFile) || (scene != null && SameParts(talk.Conversation.Scene, scene));
                if (owns)
                {
                    // Same model: the conversation carries on.
                    talk.Scene = scene;
                    return talk;
                }
            }
            // A talk that can't carry on is dropped with its aliases, so its entries don't come
            // back under this key.
            if (talk != null && kept == null) End(key);
            // Cleared for every new conversation, so one file added on the card carries on only
            // the conversation made right after it.
            addedOnCard = false;

            // The sweep runs once for the window's life, on a pool thread, and nothing waits for
            // it.
            if (!swept && janitor != null)
            {
                swept = true;
                IShowModel model = modelFor();
                Task.Run(() => janitor.Sweep(model, CancellationToken.None));
            }

            // The summary is heavy enough to stall the window when made on
            // the window's thread.
            double mm = host.Mm;
            ModelUp up = host.Up;
            string name = host.ModelName;
            SceneSummary summary = scene == null
                ? SceneSummary.Empty()
                : await Task.Run(() => SceneSummary.Of(scene, mm, up, name, token), token);
            ModelBuilderConversation conversation = new ModelBuilderConversation(
                modelFor(),
                summary,
                scene,
                host.Prepare,
                (c, ids, t) => picturesFor(c.Scene, c.MmPerUnit, c.Up, ids, t),
                ModelBuilderTask.Task.CacheReadFactor,
                costLog,
                janitor);
            if (kept != null)
            {
                // The kept talk carries on, its earlier requests remembered.
                talk = kept;
                talk.Conversation = conversation;
                talk.Scene = scene;
                // Only entries with a request are remembered; AsItWas has none.
                conversation.Remember(talk.Entries.Where(e => e.HasRequest).Select(e => e.Request));
            }
            else
            {
                talk = new Talk { Conversation = conversation, Scene = scene, BaseFile = host.ModelFile };
            }
            // The scene's added models are known from the start, so they don't count as added
            // later.
            if (scene != null)
                talk.KnownModels.UnionWith(scene.Parts.Where(p => RigModel.IsAddedKey(p.Key)).Select(p => RigModel.NumberOf(p.Key)));
            talks[key] = talk;
            // The user may have switched models while the summary was made; the talk is shown only
            // if its key is still the host's current one.
            if (key == KeyFor(host.ConversationKey))
            {
                shown = talk;
                RaisePropertyChanged("Entries");
                RaisePropertyChanged("HasEntries");
            }
            return talk;
        }

        /// <summary>
        /// A talk made from the versions kept with the project, once for each
        /// key; null when it was made already or nothing is kept.
        /// </summary>
        private Talk KeptTalk(string key)
        {
            // A key's kept versions load at most once, so after a new conversation has been
            // started they don't come back on the next Refresh.
            if (keptShown.Contains(key)) return null;
            RigAiHistory history = host.KeptVersions();
            if (history == null || history.Versions.Count == 0) return null;
            keptShown.Add(key);
            Talk talk = new Talk { BaseFile = host.ModelFile };
            foreach (RigAiVersion v in history.Versions)
            {
                ModelAiEntry e = ModelAiEntry.Kept(v.Request, v.Summary);
                ModelState m = new ModelState(v.File, v.Unit, v.Up, v.MatesFrom);
                ModelRig r = v.Rig;
                e.SetVersion(r, m, v.Number, ChooseVersion);
                // The file is named only when the kept version's file differs from the base model.
                e.SavedText = "Kept from an earlier session" +
                    (v.File.Length > 0 && !string.Equals(v.File, host.ModelFile, StringComparison.OrdinalIgnoreCase)
                        ? " · " + Path.GetFileName(v.File) : "");
                talk.Entries.Add(e);
                talk.KnownModels.UnionWith(r.Models.Select(x => x.Number));
                // Each kept version's own file leads back to this key, as a newly saved one does.
                if (v.File.Length > 0) aliases[KeyOf(key, v.File)] = key;
            }
            talks[key] = talk;
            Log.Info("Model AI: " + history.Versions.Count + " version(s) kept in the project shown");
            return talk;
        }

        /// <summary>
        /// Keeps a made version with the project; a failure is only logged.
        /// </summary>
        private void Keep(int number, string request, ModelReply reply, ModelRig rig, ModelState model)
        {
            try
            {
                host.KeepVersion(new RigAiVersion(number, request, reply != null ? reply.Summary : "",
                    rig, model.File, model.Unit, model.Up, model.MatesFrom));
            }
            catch (Exception ex)
            {
                // A version that couldn't be kept still stays in the conversation.
                Log.Warn("Model AI: version " + number + " couldn't be kept in the project: " + ex.Message);
            }
        }

        /// <summary>Same parts, in order: the view the summary shows stands for this scene.</summary>
        private static bool SameParts(SceneSummary summary, ModelScene scene)
        {
            // The count is checked first so different sizes don't walk the keys.
            return summary.Parts.Count == scene.Parts.Count &&
                scene.Parts.Select(p => p.Key).SequenceEqual(summary.Parts.Select(p => p.Key));
        }

        /// <summary>The talk's key, through any alias a version gave it.</summary>
        private string KeyFor(string key)
        {
            key = key ?? "";
            string alias;
            // Aliases are stored lower case, so the lookup is too; a key with no alias comes back
            // as it was given, not lowered.
            return aliases.TryGetValue(key.ToLowerInvariant(), out alias) ? alias : key;
        }

        /// <summary>The alias for a version's own model file, keeping the key's part before the '|'.</summary>
        private static string KeyOf(string key, string file)
        {
            int cut = key.IndexOf('|');
            // The alias keeps the key's part before the first '|' and swaps the rest for the file,
            // all lower case: "proj|a.step" with "C:\M\b.glb" gives "proj|c:\m\b.glb". A key
            // without '|' gives "|" and the file.
            return ((cut >= 0 ? key.Substring(0, cut) : "") + "|" + file).ToLowerInvariant();
        }

        /// <summary>
        /// What a request goes with: the scene, the open file and the version
        /// that made it, its script, the added models' files and the rig's
        /// part names.
        /// </summary>
        private ModelContext ContextFor(Talk talk, ModelScene scene, ModelState now)
        {
            // The version whose model the open file is, if any.
            ModelVersion version = talk.Entries.Where(e => e.Made != null && e.Model != null &&
                string.Equals(e.Model.File, now.File, StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Made).LastOrDefault();

            // A version's script is preferred; otherwise a .py of the same name beside the open
            // file is looked for.
            byte[] script = version != null ? version.ScriptBytes : ScriptBeside(now.File);
            ModelContext context = new ModelContext(scene, now.File, host.ModelGlb, host.Mm, host.Up, version, script, host.ProjectFile.Length > 0, null, host.Models());
            // Parts on screen but no open file means there is no first model to send.
            context.NoFirstModel = string.IsNullOrEmpty(now.File) && scene != null && scene.Parts.Count > 0;
            ModelRig rig = host.CopyRig();
            context.SendFiles = SendModelFiles;
            // The added models' .glb files, with each model's unit.
            if (rig != null)
                foreach (RigModel m in rig.Models.Where(m => !string.IsNullOrEmpty(m.File)))
                {
                    // A file without .glb gets it appended: "arm.step" becomes "arm.step.glb".
                    string file = m.File.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) ? m.File : m.File + ".glb";
                    context.AddedFiles.Add(new Tuple<int, string, double>(m.Number, file, m.LengthUnit.ToMillimetres()));
                }
            if (rig != null && rig.PartNames.Count > 0)
            {
                Dictionary<string, string> names = new Dictionary<string, string>();
                foreach (RigPartName name in rig.PartNames) names[name.Key] = name.Name;
                context.PartNames = names;
            }
            return context;
        }

        /// <summary>The model file's script beside it in the project's models
        /// folder; null when there is none.</summary>
        private byte[] ScriptBeside(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || host.ProjectFile.Length == 0) return null;
                // A script is only read from the project's models folder; a file opened from
                // anywhere else gets none.
                if (!string.Equals(Path.GetDirectoryName(file), ModelFiles.FolderFor(host.ProjectFile),
                    StringComparison.OrdinalIgnoreCase)) return null;
                string script = Path.ChangeExtension(file, ".py");
                return File.Exists(script) ? File.ReadAllBytes(script) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// A new model's file stem: the conversation's base file's stem, or
        /// the first part's name for a new model; "Model" when neither gives one.
        /// </summary>
        private static string StemFor(Talk talk, ModelVersion version)
        {
            string stem = ModelFiles.StemOf(talk.BaseFile);
            // A new model never takes the base file's stem; the first part's name wins when there
            // is one.
            if (stem.Length == 0 || version.IsNewModel)
            {
                if (version.Scene != null && version.Scene.Parts.Count > 0)
                {
                    string key = version.Scene.Parts[0].Key;
                    // The stem is the first part's key up to its first '/': "Base/Bolt" gives
                    // "Base".
                    stem = key.Contains("/") ? key.Substring(0, key.IndexOf('/')) : key;
                }
            }
            stem = ModelFiles.Clean(stem);
            return stem.Length > 0 ? stem : "Model";
        }

        private static ModelLengthUnit MillimetresOr(double mmPerUnit)
        {
            // Exactly 1000 mm per unit, within 1e-9, is Metres; any other value, 25.4 included, is
            // Millimetres.
            return Math.Abs(mmPerUnit - 1000) < 1e-9 ? ModelLengthUnit.Metres : ModelLengthUnit.Millimetres;
        }

        /// <summary>
        /// Puts the rig in through the host, with the model file when there is
        /// one, and maps the rig's axis ids through the ids the host gave back.
        /// </summary>
        private ModelRig PutIn(ModelRig rig, IList<AxisInfo> newAxes, ModelState model)
        {
            // The host is given copies; the map it returns goes from the rig's axis ids to the ids
            // the host gave them.
            var translations = model != null
                ? host.PutModel(model, RigSpec.Copy(rig), newAxes ?? new List<AxisInfo>())
                : host.PutRig(RigSpec.Copy(rig), newAxes ?? new List<AxisInfo>());
            if (translations != null && translations.Count > 0)
            {
                foreach (RigJoint joint in rig.Joints)
                {
                    Guid mapped;
                    // An id the map doesn't hold is left as it was.
                    if (translations.TryGetValue(joint.AxisId, out mapped)) joint.AxisId = mapped;
                    foreach (RigDrive drive in joint.Drives)
                        if (translations.TryGetValue(drive.AxisId, out mapped)) drive.AxisId = mapped;
                }
                foreach (MateDrive drive in rig.MateDrives)
                {
                    Guid mapped;
                    if (translations.TryGetValue(drive.AxisId, out mapped)) drive.AxisId = mapped;
                    foreach (RigDrive target in drive.Drives)
                        if (translations.TryGetValue(target.AxisId, out mapped)) target.AxisId = mapped;
                }
            }
            return rig;
        }

        /// <summary>
        /// Choosing a version in a conversation: the model and rig the entry
        /// shows go in, unless a request is asking or the entry has no rig.
        /// </summary>
        private void ChooseVersion(ModelAiEntry entry)
        {
            if (!isAsking && entry.Rig != null)
            {
                string version = entry.HasRequest ? entry.VersionText + " (\"" + entry.Request + "\")" : "the model and rig as they were";
                Log.Info("Model AI: going back to " + version);
                ModelState current = ModelState.Of(host.CopyRig());
                // The model is put in again only when it differs from the open one; otherwise only
                // the rig changes.
                if (entry.Model != null && !entry.Model.Equals(current))
                    host.PutModel(entry.Model, RigSpec.Copy(entry.Rig), new List<AxisInfo>());
                else
                    host.PutRig(RigSpec.Copy(entry.Rig), new List<AxisInfo>());
            }
            // Chips are refreshed even when nothing was put in, since CanChoose follows isAsking.
            RefreshChips();
        }

        private void RefreshChips()
        {
            if (shown == null) return;
            // Marks the entry whose model and rig match what the host shows.
            IDictionary<string, int> ids = shown.Conversation != null ? shown.Conversation.Scene.IdOf : new Dictionary<string, int>();
            IList<AxisInfo> axes = host.Axes();
            ModelRig rig = host.CopyRig();
            ModelState current = ModelState.Of(rig);
            // Entries are matched to what the host shows by comparing their specs' JSON text, made
            // with the same ids and axes.
            string shownText = RigSpec.ToSpec(rig, ids, axes).ToJsonString();
            foreach (ModelAiEntry entry in shown.Entries.Where(x => x.HasVersion))
            {
                // No version can be chosen while a request is asking.
                entry.CanChoose = !isAsking;
                entry.MarkCurrent((entry.Model == null || entry.Model.Equals(current)) &&
                    RigSpec.ToSpec(entry.Rig, ids, axes).ToJsonString() == shownText);
            }
        }

        public void Cleanup()
        {
            if (cancel != null) cancel.Cancel();
            clock.Stop();
            // Each conversation's End task is gathered before the talks are cleared.
            Task[] wasWorking = talks.Values.Where(t => t.Conversation != null)
                .Select(t => t.Conversation.End()).ToArray();
            talks.Clear();
            // The conversations' ends are left to finish before the program exits.
            if (wasWorking.Length > 0) ExitWork.Add("the Model window's AI files", Task.WhenAll(wasWorking));
        }

        /// <summary>
        /// Only the asking window's progress is shown, not a late callback.
        /// </summary>
        private void Report(GenerateActivity now)
        {
            // A callback arriving after the request has finished would otherwise overwrite the
            // cleared progress line.
            if (!isAsking) return;
            activity = now;
            UpdateProgressText();
        }

        private void Clock_Tick(object sender, EventArgs e)
        {
            UpdateProgressText();
        }

        private void UpdateProgressText()
        {
            ProgressText = stopping ? UIStrings.GenerateStopping : ProgressLine(activity, DateTime.UtcNow - started);
        }

        /// <summary>
        /// The progress panel's words: what's going on and the elapsed time
        /// (never negative); no activity reported means Waiting. This window's
        /// own activities first, the Generate screen's wordings for the rest.
        /// </summary>
        internal static string ProgressLine(GenerateActivity now, TimeSpan elapsed)
        {
            // No activity reported reads as Waiting.
            now = now ?? new GenerateActivity(GenerateActivityKind.Waiting, 0, false);
            string action;
            switch (now.Kind)
            {
                case GenerateActivityKind.Preparing: action = "Preparing the parts list and pictures"; break;
                case GenerateActivityKind.SendingModel: action = "Sending the model file"; break;
                case GenerateActivityKind.Fetching: action = "Fetching the rig"; break;
                case GenerateActivityKind.Checking: action = "Checking the rig"; break;
                default: return ViewModel.Generate.GenerateViewModel.ProgressLine(now, elapsed);
            }
            if (now.FixingUp)
            {
                action = string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateFixingUp,
                    action.Substring(0, 1).ToLower(CultureInfo.CurrentCulture) + action.Substring(1));
            }
            // A negative span, from a clock moved back, shows as 0:00.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            // Whole minutes and two-digit seconds: 125 seconds reads "2:05", 61 minutes reads
            // "61:00".
            string time = string.Format(CultureInfo.CurrentCulture, "{0}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateProgressTime, action, time);
        }
    }
}
