using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Models.Messages;
using log4net;

namespace CyreNia.Generate
{
    /// <summary>
    /// Watches the model's answer as it comes in, and says so while it is coming.
    /// </summary>
    /// <remarks>
    /// The model spends much of an answer writing code for its tools (<c>server_tool_use</c>,
    /// carrying a <c>command</c>, a <c>path</c> or a <c>code</c>), and getting back what the
    /// run gave (a tool result). Every one of those sections arrives as its own event.
    ///
    /// The sections worth naming are logged as they close: how long the model thought or
    /// wrote, what each code run asked for, how long it was written and how long it ran.
    /// </remarks>
    public sealed class StreamWatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StreamWatcher));

        /// <summary>How long the first line of a run's request may be in its description:
        /// longer ones are cut off.</summary>
        private const int CommandLength = 120;

        private readonly IProgress<GenerateActivity> progress;
        private readonly Action<string> log;
        private readonly Func<TimeSpan> clock;
        private readonly Action<string> fileSaved;

        /// <summary>
        /// Set by CallStarted; the "ended" line measures from it.
        /// </summary>
        private TimeSpan callStarted;
        /// <summary>
        /// Once per watcher: after the first failed event, later ones are not logged.
        /// </summary>
        private bool warned;

        private enum BlockKind { Thinking, Text, Code }

        /// <summary>One section of the answer while it is coming in.</summary>
        private sealed class Block
        {
            public BlockKind Kind;
            public TimeSpan Started;
            public TimeSpan Stopped;

            /// <summary>The tool the code is going to: <c>bash_code_execution</c>, <c>text_editor_code_execution</c>, <c>code_execution</c>.</summary>
            public string Tool;

            /// <summary>The section's id: the result that ends it carries the same one.</summary>
            public string Id;

            /// <summary>Which code run this is, counting from 1 in the order the sections started.</summary>
            public int Run;

            /// <summary>What the log says the run was: <c>editor: create main.py</c>, <c>bash: uv run ...</c>.</summary>
            public string Description;

            /// <summary>The <c>command</c> of the request, the model's own words.</summary>
            public string Command;

            /// <summary>What the model sends: JSON built up from the input_json_delta fragments.</summary>
            public readonly StringBuilder Input = new StringBuilder();

            public bool IsEditor
            {
                get { return Tool == "text_editor_code_execution"; }
            }

            /// <summary>
            /// Names the section by its contents once it has stopped. The request is the
            /// model's own: a text editor run carries a <c>path</c> and the thing it is
            /// doing to it (<c>view</c>, <c>create</c>, <c>str_replace</c>, <c>insert</c>),
            /// and a bash run a <c>command</c>.
            /// </summary>
            public void Describe()
            {
                string path = null;
                string code = null;
                try
                {
                    // With no fragments the input is taken as an empty object, so the run is still
                    // described. Input that doesn't parse leaves every field null.
                    using (JsonDocument json = JsonDocument.Parse(Input.Length > 0 ? Input.ToString() : "{}"))
                    {
                        if (json.RootElement.ValueKind == JsonValueKind.Object) {
                            JsonElement command;
                            if (json.RootElement.TryGetProperty("command", out command) && command.ValueKind == JsonValueKind.String) Command = command.GetString();
                            JsonElement where;
                            if (json.RootElement.TryGetProperty("path", out where) && where.ValueKind == JsonValueKind.String) path = where.GetString();
                            JsonElement source;
                            if (json.RootElement.TryGetProperty("code", out source) && source.ValueKind == JsonValueKind.String) code = source.GetString();
                        }
                    }
                }
                catch (JsonException) { }
                // The trim covers a missing half: Command "create" with no path gives "editor:
                // create".
                if (IsEditor) Description = "editor: " + (Command + " " + path).Trim();
                else if (Tool == "bash_code_execution") Description = "bash: " + FirstLine(Command);
                else Description = (Tool ?? "code") + ": " + FirstLine(Command ?? code);
            }

            /// <summary>The first line of the text that isn't blank, cut off at <see cref="CommandLength"/>.</summary>
            private static string FirstLine(string text)
            {
                // "\n  uv run main.py\n" gives "uv run main.py".
                string line = (text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
                // A longer line keeps its first 120 characters, followed by "...".
                return line.Length <= CommandLength ? line : line.Substring(0, CommandLength) + "...";
            }
        }

        /// <summary>
        /// Sections still being written, keyed by the stream's block index. It is cleared in
        /// CallStarted, so an index only ever refers to a section of the current call.
        /// </summary>
        private readonly Dictionary<long, Block> open = new Dictionary<long, Block>();
        /// <summary>
        /// Code sections that have stopped and wait for their result, oldest first. This list is
        /// not cleared between calls.
        /// </summary>
        private readonly List<Block> running = new List<Block>();

        /// <summary>
        /// <paramref name="progress"/> is where the window learns what is happening. <paramref name="log"/>
        /// gets a line for every call and every finished section as it closes. <paramref name="clock"/>
        /// measures the spans: production reads a <see cref="Stopwatch"/>, a test says
        /// when things are meant to have happened. <paramref name="fileSaved"/> is told the id
        /// of every file a bash run's result brings back.
        /// </summary>
        public StreamWatcher(IProgress<GenerateActivity> progress, Action<string> log, Func<TimeSpan> clock = null, Action<string> fileSaved = null)
        {
            this.progress = progress;
            this.fileSaved = fileSaved;
            this.log = log ?? (_ => { });
            if (clock == null)
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Spans are measured from when this watcher was built.
                clock = () => watch.Elapsed;
            }
            this.clock = clock;
        }

        /// <summary>How many calls to the model have been made so far.</summary>
        public int Calls { get; private set; }

        /// <summary>How many code runs the answer has had so far.</summary>
        public int CodeRuns { get; private set; }

        /// <summary>What the window should be printing now.</summary>
        public GenerateActivityKind Activity { get; private set; }

        /// <summary>
        /// The model is being asked for another turn. The call's duration, logged when it
        /// ends, runs from here.
        /// </summary>
        public void CallStarted()
        {
            ++Calls;
            callStarted = clock();
            // Sections an earlier call left open are dropped; their later events are ignored.
            open.Clear();
            log(string.Format(CultureInfo.InvariantCulture, "Generate: call {0} started", Calls));
            Report(GenerateActivityKind.Waiting);
        }

        /// <summary>
        /// The events passed through, every one of them reaching <see cref="Seen"/> first.
        /// </summary>
        public async IAsyncEnumerable<RawMessageStreamEvent> Watch(
            IAsyncEnumerable<RawMessageStreamEvent> events,
            [EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach (RawMessageStreamEvent e in events.WithCancellation(token).ConfigureAwait(false))
            {
                Seen(e);
                // The state is updated before the caller gets the event.
                yield return e;
            }
        }

        /// <summary>Keeps one event: when a section hangs together with an earlier event, as one section.
        /// A watcher that trips over an event does not let the generation die of it.</summary>
        public void Seen(RawMessageStreamEvent e)
        {
            // Nothing thrown here reaches the stream; the event is still passed on by Watch.
            try
            {
                RawContentBlockStartEvent start;
                if (e.TryPickContentBlockStart(out start)) Started(start);
                else
                {
                    RawContentBlockDeltaEvent delta;
                    if (e.TryPickContentBlockDelta(out delta)) Delta(delta);
                    else
                    {
                        RawContentBlockStopEvent stop;
                        if (e.TryPickContentBlockStop(out stop)) Stopped(stop.Index);
                        else
                        {
                            RawMessageDeltaEvent ended;
                            if (e.TryPickDelta(out ended)) Ended(ended);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Said once: a line per event would flood the log.
                if (warned) return;
                warned = true;
                Log.Warn("Generate: the progress watcher couldn't read a stream event: " + ex.Message);
            }
        }

        private void Started(RawContentBlockStartEvent start)
        {
            TimeSpan now = clock();
            RawContentBlockStartEventContentBlock content = start.ContentBlock;
            ThinkingBlock thinking;
            RedactedThinkingBlock redacted;
            TextBlock text;
            // Redacted thinking is timed and reported as thinking.
            if (content.TryPickThinking(out thinking) || content.TryPickRedactedThinking(out redacted))
            {
                open[start.Index] = new Block { Kind = BlockKind.Thinking, Started = now };
                Report(GenerateActivityKind.Thinking);
            }
            else if (content.TryPickText(out text))
            {
                open[start.Index] = new Block { Kind = BlockKind.Text, Started = now };
                Report(GenerateActivityKind.Replying);
            }
            else
            {
                ServerToolUseBlock tool;
                if (content.TryPickServerToolUse(out tool))
                {
                    ++CodeRuns;
                    // Counted when the section starts, so run numbers follow start order.
                    open[start.Index] = new Block { Kind = BlockKind.Code, Started = now, Tool = tool.Name.Raw(), Id = tool.ID, Run = CodeRuns };
                    Report(GenerateActivityKind.WritingCode);
                }
                else
                {
                    // What a run gave back: it closes the run it answers.
                    BashCodeExecutionToolResultBlock bash;
                    // The file ids are passed on before any run is matched, so they are reported
                    // even when no run is waiting.
                    if (content.TryPickBashCodeExecutionToolResult(out bash)) Result(bash.ToolUseID, now, Saved(bash));
                    else
                    {
                        TextEditorCodeExecutionToolResultBlock editor;
                        if (content.TryPickTextEditorCodeExecutionToolResult(out editor)) Result(editor.ToolUseID, now, 0);
                        else
                        {
                            CodeExecutionToolResultBlock result;
                            if (content.TryPickCodeExecutionToolResult(out result)) Result(result.ToolUseID, now, 0);
                        }
                    }
                }
            }
        }

        /// <summary>Passes on the ids of the files a bash run's result brought back, and says how many there were.</summary>
        private int Saved(BashCodeExecutionToolResultBlock result)
        {
            IList<string> files = ShowModelClient.OutputFileIds(result);
            if (fileSaved != null) foreach (string id in files) fileSaved(id);
            return files.Count;
        }

        private void Delta(RawContentBlockDeltaEvent delta)
        {
            Block block;
            InputJsonDelta json;
            // Only JSON fragments of a code section are kept; all other deltas are ignored.
            if (open.TryGetValue(delta.Index, out block) && block.Kind == BlockKind.Code && delta.Delta.TryPickInputJson(out json))
                block.Input.Append(json.PartialJson);
        }

        private void Stopped(long index)
        {
            Block block;
            // Results are never put in open, so their stop events, and any index unknown to this
            // call, end here.
            if (!open.TryGetValue(index, out block)) return;
            open.Remove(index);
            TimeSpan now = clock();
            switch (block.Kind)
            {
                case BlockKind.Thinking:
                    log(string.Format(CultureInfo.InvariantCulture, "Generate: thinking, {0:0.0} s", (now - block.Started).TotalSeconds));
                    break;
                case BlockKind.Text:
                    log(string.Format(CultureInfo.InvariantCulture, "Generate: text, {0:0.0} s", (now - block.Started).TotalSeconds));
                    break;
                default:
                    // Writing ends and running begins here.
                    block.Stopped = now;
                    // What the run was about, for the log line when its result comes.
                    block.Describe();
                    running.Add(block);
                    // "view" counts as viewing whatever the tool. Other editor commands count as
                    // editing, and everything else as running code.
                    Report(block.Command == "view" ? GenerateActivityKind.Viewing
                        : block.IsEditor ? GenerateActivityKind.EditingFiles
                        : GenerateActivityKind.RunningCode);
                    break;
            }
        }

        /// <summary>A run's result closes it: logged with how long it was written, how long it ran, and the files it saved.</summary>
        private void Result(string toolUseId, TimeSpan now, int saved)
        {
            // If no waiting run has this id, the oldest waiting run is closed instead.
            Block code = running.FirstOrDefault(b => b.Id == toolUseId) ?? running.FirstOrDefault();
            if (code == null) return;
            running.Remove(code);
            // Started 2.0 s, stopped 5.5 s, result at 12.0 s logs "written 3.5 s, ran 6.5 s".
            log(string.Format(CultureInfo.InvariantCulture, "Generate: code run {0} ({1}), written {2:0.0} s, ran {3:0.0} s{4}",
                code.Run, code.Description, (code.Stopped - code.Started).TotalSeconds, (now - code.Stopped).TotalSeconds, saved > 0 ? string.Format(CultureInfo.InvariantCulture, ", saved {0} file(s)", saved) : ""));
            Report(GenerateActivityKind.Thinking);
        }

        private void Ended(RawMessageDeltaEvent ended)
        {
            // A delta with no stop reason is still logged.
            string reason = ended.Delta.StopReason?.Raw() ?? "no stop reason";
            log(string.Format(CultureInfo.InvariantCulture, "Generate: call {0} ended: {1} after {2:0.0} s, {3} code runs so far, {4} output tokens",
                Calls, reason, (clock() - callStarted).TotalSeconds, CodeRuns, ended.Usage.OutputTokens));
        }

        private void Report(GenerateActivityKind kind)
        {
            Activity = kind;
            // Activity always changes; the window is only told when one was given.
            if (progress != null) progress.Report(new GenerateActivity(kind, CodeRuns, false));
        }
    }
}
