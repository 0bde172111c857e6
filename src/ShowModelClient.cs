namespace CyreNia.Generate
{
  using log4net;
  using Anthropic;
  using Anthropic.Core;
  using Anthropic.Exceptions;
  using Anthropic.Models.Files;
  using Anthropic.Models.Messages;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Text.Json;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// The Messages API through Anthropic's official C# client: code execution runs in the
  /// provider's container, and the task's client tools are answered in this process.
  /// </summary>
  public sealed class ShowModelClient : IShowModel
  {
    static readonly ILog Log = LogManager.GetLogger(typeof(ShowModelClient));

    /// <summary>The default model.</summary>
    public const string Model = "claude-haiku-5-5";

    const int MaxContinuations = 4;
    /// <summary>
    /// This is 24 hours.
    /// </summary>
    const long UploadExpirySeconds = 86400;

    /// <summary>At most this many requests in flight at once: deleting a project's files quickly.</summary>
    internal const int DeletesAtOnce = 8;

    /// <summary>At most this many rounds of client tool calls are run in one turn.</summary>
    public const int MaxToolRounds = 6;

    /// <summary>
    /// Raises the process-wide connection limit, shared by every HttpClient in the process,
    /// so that the deletes can run side by side.
    /// </summary>
    static ShowModelClient()
    {
      // The limit is only ever raised, never lowered, because a higher setting elsewhere in the
      // process is left alone.
      if (ServicePointManager.DefaultConnectionLimit < DeletesAtOnce)
      {
        ServicePointManager.DefaultConnectionLimit = DeletesAtOnce;
      }
    }

    readonly AnthropicClient client;
    readonly Func<ModelTask> taskNow;

    public ShowModelClient(string apiKey) : this(apiKey, ModelTask.Show)
    {
    }

    public ShowModelClient(string apiKey, ModelTask task) : this(apiKey, task, new DelegatingHandler[0])
    {
    }

    public ShowModelClient(string apiKey, Func<ModelTask> task) : this(apiKey, task, new DelegatingHandler[0])
    {
    }

    internal ShowModelClient(string apiKey, IEnumerable<DelegatingHandler> handlers)
      : this(apiKey, ModelTask.Show, handlers)
    {
    }

    internal ShowModelClient(string apiKey, ModelTask task, IEnumerable<DelegatingHandler> handlers)
      : this(apiKey, () => task, handlers)
    {
    }

    /// <param name="handlers">Extra handlers, placed after this client's own logging handler.</param>
    internal ShowModelClient(string apiKey, Func<ModelTask> task, IEnumerable<DelegatingHandler> handlers)
    {
      // The task is read per call, so a change of model in Settings applies to the next call.
      taskNow = task ?? (() => ModelTask.Show);

      // Every wire call is logged as a warning, ahead of the handlers passed in.
      DelegatingHandler log = Handler.Create(ApiCallLog.Logging(line => Log.Warn(line)));
      // The logging handler comes first, so it sits ahead of every handler passed in.
      client = new AnthropicClient
      {
        ApiKey = apiKey,
        Handlers = new[] { log }.Concat(handlers).ToArray()
      };
    }

    /// <summary>
    /// A delegate that returns null falls back to Show, the same as a null delegate does.
    /// </summary>
    ModelTask CurrentTask => taskNow() ?? ModelTask.Show;

    /// <summary>The current task's model.</summary>
    public string ModelName => CurrentTask.Model;

    /// <summary>The current task's prices per million tokens.</summary>
    public double InputPerMillion => CurrentTask.InputPerMillion;
    public double OutputPerMillion => CurrentTask.OutputPerMillion;

    #region IShowModel

    /// <summary>
    /// Uploads a file for use as a source of code execution, expiring on its own after a day.
    /// The bytes are sent from memory.
    /// </summary>
    public async Task<string> Upload(string name, byte[] bytes, string mediaType, CancellationToken token)
    {
      // The stream stays open until the upload has completed.
      using (MemoryStream stream = new MemoryStream(bytes))
      {
        FileUploadParams request = new FileUploadParams
        {
          File = new BinaryContent { Stream = stream, FileName = name, ContentType = new MediaTypeHeaderValue(mediaType) },
          ExpiresInSeconds = UploadExpirySeconds
        };
        var metadata = await client.Files.Upload(request, token).ConfigureAwait(false);
        return metadata.ID;
      }
    }

    /// <summary>
    /// One model turn: the request is sent again after each server pause, carrying the
    /// container and the whole message list forward, so the model carries on where it stopped.
    /// </summary>
    /// <remarks>Streaming: the response is read as it arrives and aggregated into one message.</remarks>
    /// <param name="progress">Progress reports for the output pane; null in a test.</param>
    /// <param name="tools">Runs a client tool's call, in this process, whenever the model makes
    /// one; the result goes back in the next request. Null when the task has no client tools.</param>
    /// <param name="fileSaved">Told the name of each file the model saves as it is noticed; null
    /// in a test.</param>
    public Task<ModelTurn> Start(string system, string text, IList<ModelUpload> uploads,
      CancellationToken token, IProgress<GenerateActivity> progress = null, Action<string> fileSaved = null,
      ClientToolHandler tools = null)
    {
      List<MessageParam> messages = new List<MessageParam>
      {
        new UserMessageParam { Content = Content(text, uploads) }
      };
      return Run(system, messages, null, progress, fileSaved, tools, token);
    }

    public Task<ModelTurn> Continue(ModelTurn previous, string text, IList<ModelUpload> uploads,
      CancellationToken token, IProgress<GenerateActivity> progress = null, Action<string> fileSaved = null,
      ClientToolHandler tools = null)
    {
      // A null previous or a turn from another client both land here. A non-null conversation also
      // means previous is non-null on the line below.
      Conversation conversation = previous?.Conversation as Conversation;
      if (conversation == null)
      {
        throw new ArgumentException("The turn wasn't made by this model.", nameof(previous));
      }
      // Without uploads, the text goes as plain string content rather than a one-block list.
      MessageParam extra = uploads != null && uploads.Count > 0
        ? new UserMessageParam { Content = Content(text, uploads) }
        : new UserMessageParam { Content = text };
      // This is a new list, so Run's additions never change the previous turn's Conversation. The
      // previous turn can still be continued again from where it stood.
      List<MessageParam> messages = new List<MessageParam>(conversation.Messages) { extra };
      return Run(conversation.System, messages, previous.ContainerId, progress, fileSaved, tools, token);
    }

    /// <summary>
    /// Deletes the files by id, many at once: at most DeletesAtOnce requests in flight,
    /// and one that can't be deleted is handed back rather than thrown, so the caller
    /// can keep it for another try.
    /// </summary>
    public async Task<IList<string>> Delete(IList<string> ids, CancellationToken token)
    {
      List<string> failed = new List<string>();
      using (SemaphoreSlim turns = new SemaphoreSlim(DeletesAtOnce))
      {
        // Distinct keeps an id from being deleted twice, and a null list deletes nothing. ToList
        // starts every delete before WhenAll. A cancel makes WhenAll throw, so no failed list
        // comes back.
        await Task.WhenAll((ids ?? new List<string>()).Distinct().Select(id => DeleteOne(id, turns, failed, token)).ToList()).ConfigureAwait(false);
      }
      return failed;
    }

    async Task DeleteOne(string id, SemaphoreSlim turns, List<string> failed, CancellationToken token)
    {
      // The wait is outside the try, so Release runs only after a slot was really taken. A wait
      // cancelled here releases nothing.
      await turns.WaitAsync(token).ConfigureAwait(false);
      try
      {
        await client.Files.Delete(new FileDeleteParams { FileID = id }, token).ConfigureAwait(false);
      }
      catch (AnthropicNotFoundException)
      {
        // Already gone, which is what deleting it was for.
      }
      catch (Exception ex) when (!(ex is OperationCanceledException))
      {
        // Handed back rather than dropped, so it can be tried again.
        Log.Warn("Generate: couldn't delete file " + id + ": " + GenerateErrors.Describe(ex));
        // Deletes finish on several threads at once, and List is not safe for concurrent Add.
        lock (failed)
        {
          failed.Add(id);
        }
      }
      finally
      {
        turns.Release();
      }
    }

    /// <summary>
    /// One message's content: the prompt, then for each upload an image block when it is
    /// an image, and a container upload block when it goes into the container.
    /// </summary>
    internal static List<ContentBlockParam> Content(string text, IEnumerable<ModelUpload> uploads)
    {
      List<ContentBlockParam> content = new List<ContentBlockParam>
      {
        new ContentBlockParam(new TextBlockParam { Text = text })
      };
      foreach (ModelUpload upload in uploads ?? Enumerable.Empty<ModelUpload>())
      {
        // These two tests are independent, so one upload can add both an image block and a
        // container upload block, in that order.
        if (upload.IsImage)
        {
          content.Add(new ContentBlockParam(new ImageBlockParam
          {
            Source = new FileImageSource { FileID = upload.FileId }
          }));
        }
        if (upload.InContainer)
        {
          content.Add(new ContentBlockParam(new ContainerUploadBlockParam { FileID = upload.FileId }));
        }
      }
      return content;
    }

    async Task<ModelTurn> Run(string system, List<MessageParam> messages, string containerId,
      IProgress<GenerateActivity> progress, Action<string> fileSaved, ClientToolHandler tools,
      CancellationToken token)
    {
      // The model this turn: read once here, so a call already in flight uses the
      // same model throughout rather than changing under it.
      ModelTask task = CurrentTask;
      ModelTurn turn = new ModelTurn();
      List<ContentBlock> blocks = new List<ContentBlock>();
      Stopwatch watch = Stopwatch.StartNew();
      StreamWatcher watcher = new StreamWatcher(progress, line => Log.Info(line), null, fileSaved);
      // This maps file id to filename for this turn. It is shared by FilesSoFar and the final
      // NamesOf.
      Dictionary<string, string> names = new Dictionary<string, string>();

      Log.Info(string.Format(CultureInfo.InvariantCulture,
        "Generate: {0} at {1} effort, room {2:N0} output tokens a call, no task budget",
        task.Model, AiModels.EffortText(task.Effort), AiModels.MaxTokensFor(task.Effort)));

      // Resumed after each pause until a normal stop. Failures propagate to the caller.
      int pauses = 0;
      int rounds = 0;
      while (true)
      {
        // Each call is timed by the watcher on its own.
        watcher.CallStarted();
        Task<Message> request = Anthropic.SseAggregatorExtensions
          .Aggregate(watcher.Watch(client.Messages.CreateStreaming(Parameters(task, system, messages, containerId), token), token));

        // Gives up as soon as the token is cancelled, rather than waiting for the
        // aggregation to finish.
        Message message = await UntilCancelled(request, token).ConfigureAwait(false);

        // When the reply names no model, usage is charged to the task's model instead.
        turn.Model = (string)message.Model;
        turn.StopReason = StopReasonText(message);
        AddUsage(turn.Usage, message.Usage, string.IsNullOrEmpty(turn.Model) ? task.Model : turn.Model);

        // The container and the blocks carry forward whatever the stop reason is: the
        // next request needs them to know what the model had already said and done.
        if (message.Container != null)
        {
          containerId = message.Container.ID;
          turn.ContainerExpiresAt = message.Container.ExpiresAt;
        }

        // Blocks gather across every call of the turn. ReplyText, CodeRuns and the output files
        // are all worked out from the whole list, not just the last reply.
        blocks.AddRange(message.Content);
        // The reply has to be in the list before any tool_result message, because each result
        // refers to a tool_use id in the assistant message just before it.
        messages.Add(new AssistantMessageParam { Content = ToParams(message.Content) });

        // A client tool's call: its result has to go back in the next request. After
        // MaxToolRounds rounds, calls are answered without being run.
        if (turn.StopReason == "tool_use" && tools != null && rounds <= MaxToolRounds)
        {
          List<ToolUseBlock> calls = message.Content
            .Select(b => { ToolUseBlock use; return b.TryPickToolUse(out use) ? use : null; })
            .Where(u => u != null).ToList();
          // A tool_use stop with no client tool block ends the turn rather than sending a user
          // message with no results in it.
          if (calls.Count == 0)
          {
            break;
          }
          rounds++;
          List<ContentBlockParam> results = new List<ContentBlockParam>();
          foreach (ToolUseBlock call in calls)
          {
            turn.ToolCalls++;
            string input = JsonSerializer.Serialize(call.Input);
            string result;
            // True only on the last admitted round (rounds == MaxToolRounds + 1). Every call in it
            // still gets a tool_result, because each tool_use needs one in the next request.
            if (rounds > MaxToolRounds)
            {
              // Answered rather than run: the model still has to be given a result for the call
              // it made.
              result = "No more checks this turn: reply now with what you have.";
            }
            else
            {
              if (progress != null)
              {
                progress.Report(new GenerateActivity(GenerateActivityKind.Checking, watcher.CodeRuns, false));
              }
              Stopwatch timer = Stopwatch.StartNew();
              try
              {
                // Names are cached in names for the whole turn, so each id's metadata is fetched
                // once. The bytes, though, are downloaded again for every tool call.
                IDictionary<string, byte[]> soFar = await FilesSoFar(task, blocks, names, token).ConfigureAwait(false);
                result = await tools(new ClientToolCall(call.Name, input, soFar), token).ConfigureAwait(false);
              }
              catch (Exception ex) when (!(ex is OperationCanceledException))
              {
                // Reported to the model rather than thrown, with the failure's own text.
                result = "Contours couldn't run the check: " + ex.Message;
                Log.Warn("Generate: the tool " + call.Name + " failed", ex);
              }
              Log.Info(string.Format(CultureInfo.InvariantCulture,
                "Generate: tool call {0} ({1}, input {2}), answered in {3:0.0} s with {4} characters",
                turn.ToolCalls, call.Name, input.Length > 200 ? input.Substring(0, 200) + "..." : input,
                timer.Elapsed.TotalSeconds, (result ?? "").Length));
            }
            results.Add(new ContentBlockParam(new ToolResultBlockParam
            {
              ToolUseID = call.ID,
              Content = result ?? ""
            }));
          }
          messages.Add(new UserMessageParam { Content = results });
          continue;
        }

        // A null stop reason also ends the loop here.
        if (turn.StopReason != "pause_turn")
        {
          break;
        }
        // Pre-increment with MaxContinuations at 4: pauses 1 to 4 are resent and the fifth pause
        // ends the loop. This count is kept apart from the tool rounds, so the two limits don't
        // share a budget.
        if (++pauses > MaxContinuations)
        {
          // The output check handles whatever gets this far.
          break;
        }
      }

      turn.ContainerId = containerId;

      // The reply is only the text written after the last work step.
      turn.ReplyText = ReplyText(blocks);
      // Server tool uses are counted across every call in the turn.
      turn.CodeRuns = blocks.Count(b => { ServerToolUseBlock use; return b.TryPickServerToolUse(out use); });
      turn.Conversation = new Conversation(system, messages);

      // Every file a result referred to, by its id and the name the model gave it.
      IList<string> outputs = OutputFileIds(blocks);
      // Fetching is reported only when there is something to fetch.
      if (outputs.Count > 0)
        progress?.Report(new GenerateActivity(GenerateActivityKind.Fetching, watcher.CodeRuns, false));
      List<KeyValuePair<string, string>> files = await NamesOf(outputs, names, token).ConfigureAwait(false);
      foreach (string id in outputs)
      {
        turn.OutputFileIds.Add(id);
      }

      // The task's own downloads: for each name, the last file saved under it.
      foreach (string wanted in task.Downloads)
      {
        // LastOrDefault on a KeyValuePair gives a pair with a null Key when nothing matches, and
        // the test below relies on that. When a name was saved twice, the later file wins.
        KeyValuePair<string, string> match = files.LastOrDefault(f =>
          string.Equals(f.Value, wanted, StringComparison.OrdinalIgnoreCase));
        if (match.Key != null)
        {
          turn.Files[wanted] = await Download(match.Key, token).ConfigureAwait(false);
        }
      }

      // A task without show files ends here: its reply text is the result.
      if (!task.ShowFiles)
      {
        turn.Elapsed = watch.Elapsed;
        return turn;
      }

      // Among the show files, show.csv comes first. Only without it does another csv stand in.
      KeyValuePair<string, string> csv = files.LastOrDefault(f =>
        string.Equals(f.Value, "show.csv", StringComparison.OrdinalIgnoreCase));

      // Without a show.csv, the last csv saved under any name is taken instead.
      if (csv.Key == null)
      {
        // A file's name may be null, so it is compared as empty text.
        csv = files.LastOrDefault(f => (f.Value ?? "").EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
      }
      if (csv.Key != null)
      {
        turn.CsvBytes = await Download(csv.Key, token).ConfigureAwait(false);
        turn.CsvName = csv.Value;
      }

      KeyValuePair<string, string> traceScript = files.LastOrDefault(f =>
        string.Equals(f.Value, "show.py", StringComparison.OrdinalIgnoreCase));
      if (traceScript.Key != null)
      {
        turn.ScriptBytes = await Download(traceScript.Key, token).ConfigureAwait(false);
      }

      KeyValuePair<string, string> trace = files.LastOrDefault(f =>
        string.Equals(f.Value, "trace.png", StringComparison.OrdinalIgnoreCase));
      if (trace.Key != null)
      {
        turn.TraceBytes = await Download(trace.Key, token).ConfigureAwait(false);
      }

      turn.Elapsed = watch.Elapsed;
      return turn;
    }

    /// <summary>
    /// The task's result, or an OperationCanceledException as soon as the token is
    /// cancelled. A task left behind has its failure observed, so it isn't reported
    /// as unobserved later.
    /// </summary>
    internal static async Task<T> UntilCancelled<T>(Task<T> task, CancellationToken token)
    {
      // With nothing to race, the task is awaited directly, so no registration is made for a token
      // that can never fire.
      if (task.IsCompleted || !token.CanBeCanceled)
      {
        return await task.ConfigureAwait(false);
      }
      TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>();
      // Disposing the registration removes the callback once the race is over, so a later cancel
      // doesn't touch this source.
      using (token.Register(() => cancelled.TrySetResult(true)))
      {
        // WhenAny hands back the task that finished first. Anything but the request means the
        // token fired while the request was still running.
        if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
        {
          // The continuation runs only when the abandoned task faults. Reading t.Exception marks
          // it observed. ExecuteSynchronously avoids a scheduler hop for this one read.
          task.ContinueWith(t => t.Exception,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
          throw new OperationCanceledException(token);
        }
      }
      // Reached only when the request won. Awaiting it again gives its result or rethrows its own
      // exception.
      return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Every file in the list, in order, with the name the model gave it: asked for one
    /// at a time, and an id already in names is not asked for again.
    /// </summary>
    async Task<List<KeyValuePair<string, string>>> NamesOf(IList<string> ids, IDictionary<string, string> names, CancellationToken token)
    {
      List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
      foreach (string id in ids)
      {
        token.ThrowIfCancellationRequested();
        string name;
        if (!names.TryGetValue(id, out name))
        {
          Anthropic.Models.Files.FileMetadata metadata = await client.Files.RetrieveMetadata(
            new FileRetrieveMetadataParams { FileID = id }, token).ConfigureAwait(false);
          names[id] = name = metadata.Filename;
        }
        files.Add(new KeyValuePair<string, string>(id, name));
      }
      return files;
    }

    /// <summary>
    /// The task's downloads saved so far in this turn, by name, with their bytes: the
    /// last file saved under each name.
    /// </summary>
    async Task<IDictionary<string, byte[]>> FilesSoFar(ModelTask task, IList<ContentBlock> blocks, IDictionary<string, string> names, CancellationToken token)
    {
      Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
      List<KeyValuePair<string, string>> files = await NamesOf(OutputFileIds(blocks), names, token).ConfigureAwait(false);
      foreach (string wanted in task.Downloads)
      {
        KeyValuePair<string, string> match = files.LastOrDefault(f =>
          string.Equals(f.Value, wanted, StringComparison.OrdinalIgnoreCase));
        if (match.Key != null)
        {
          saved[wanted] = await Download(match.Key, token).ConfigureAwait(false);
        }
      }
      return saved;
    }

    async Task<byte[]> Download(string id, CancellationToken token)
    {
      using (Anthropic.Core.HttpResponse response = await client.Files.Download(new FileDownloadParams { FileID = id }, token).ConfigureAwait(false))
      using (Stream stream = await response.ReadAsStream(token).ConfigureAwait(false))
      using (MemoryStream copy = new MemoryStream())
      {
        await stream.CopyToAsync(copy, 81920, token).ConfigureAwait(false);
        return copy.ToArray();
      }
    }
    #endregion

    #region Messages-level parameters

    /// <summary>
    /// The request: code execution and the task's client tools, the system prompt, the
    /// reply schema, the task's effort with adaptive thinking, and a cache point; the
    /// container too when there is one. No sampling parameters.
    /// </summary>
    internal static MessageCreateParams Parameters(string system, List<MessageParam> messages, string containerId)
    {
      return Parameters(ModelTask.Show, system, messages, containerId);
    }

    internal static MessageCreateParams Parameters(ModelTask task, string system, List<MessageParam> messages, string containerId)
    {
      MessageCreateParams parameters = new MessageCreateParams
      {
        Model = task.Model,
        MaxTokens = AiModels.MaxTokensFor(task.Effort),
        System = system,
        Messages = messages.ToList(),
        Tools = ToolsOf(task),
        Thinking = new ThinkingConfigAdaptive(),
        OutputConfig = new OutputConfig
        {
          Effort = task.Effort,
          Format = new JsonOutputFormat { Schema = task.ReplySchema }
        },
        CacheControl = new CacheControlEphemeral()
      };
      if (containerId != null)
      {
        // The with-expression gives a copy that has the container set, leaving the original
        // parameters unchanged.
        parameters = parameters with { Container = containerId };
      }
      return parameters;
    }

    /// <summary>
    /// The code execution tool, plus the task's own client tools.
    /// </summary>
    internal static List<ToolUnion> ToolsOf(ModelTask task)
    {
      // The code execution tool always comes first, and the task's client tools follow in their
      // own order.
      List<ToolUnion> tools = new List<ToolUnion> { new ToolUnion(new CodeExecutionTool20260521()) };
      foreach (ClientTool tool in task.ClientTools)
      {
        tools.Add(new ToolUnion(new Tool
        {
          Name = tool.Name,
          Description = tool.Description,
          InputSchema = new InputSchema
          {
            Properties = tool.Properties,
            Required = tool.Required.ToList()
          }
        }));
      }
      return tools;
    }
    #endregion

    #region Reply blocks to requests

    /// <summary>
    /// The reply's shape, for structured output.
    /// </summary>
    internal static Dictionary<string, JsonElement> ReplySchema()
    {
      var text = new { type = "string" };
      var rows = new { type = "array", items = text };
      return new Dictionary<string, JsonElement>
      {
        { "type", JsonSerializer.SerializeToElement("object") },
        {
          "properties", JsonSerializer.SerializeToElement(new
          {
            madeShow = new { type = "boolean" },
            declined = new { type = "boolean" },
            showName = text,
            summary = text,
            durationS = new { type = "number" },
            assumptions = rows,
            warnings = rows
          })
        },
        { "required", JsonSerializer.SerializeToElement(new[]
        {
          "madeShow", "declined", "showName", "summary", "durationS", "assumptions", "warnings"
        }) },
        { "additionalProperties", JsonSerializer.SerializeToElement(false) }
      };
    }

    /// <summary>
    /// Why the reply stopped, as the raw text (end_turn, pause_turn, tool_use, max_tokens
    /// and so on). Unknown values are passed on as they came.
    /// </summary>
    static string StopReasonText(Message message)
    {
      // This is null when the reply gives no stop reason.
      return message.StopReason?.Raw();
    }

    static void AddUsage(ModelUsage total, global::Anthropic.Models.Messages.Usage usage, string model)
    {
      if (usage == null)
      {
        return;
      }
      // Missing cache counts are added as zero.
      total.AddCall(model, usage.InputTokens, usage.OutputTokens, usage.CacheReadInputTokens ?? 0, usage.CacheCreationInputTokens ?? 0);
    }
    #endregion

    #region Reply blocks to sessions

    /// <summary>
    /// The file ids the code execution results hand back, in order. Ids only: whether
    /// a file is well formed is the output check's job.
    /// </summary>
    internal static IList<string> OutputFileIds(IEnumerable<ContentBlock> blocks)
    {
      List<string> ids = new List<string>();
      foreach (ContentBlock block in blocks)
      {
        BashCodeExecutionToolResultBlock result;
        if (block.TryPickBashCodeExecutionToolResult(out result))
        {
          ids.AddRange(OutputFileIds(result));
        }
      }
      return ids;
    }

    internal static IList<string> OutputFileIds(BashCodeExecutionToolResultBlock result)
    {
      BashCodeExecutionResultBlock content;
      // A null result, or one whose content is not a result block, gives no ids rather than
      // throwing.
      if (result == null || !result.Content.TryPickBashCodeExecutionResultBlock(out content))
      {
        return new List<string>();
      }
      return content.Content.Select(output => output.FileID).ToList();
    }

    /// <summary>
    /// The explanation the model wrote at the end: the text blocks after the last work
    /// step, joined in order. Empty when there are none.
    /// </summary>
    internal static string ReplyText(IEnumerable<ContentBlock> blocks)
    {
      List<string> texts = new List<string>();
      foreach (ContentBlock block in blocks)
      {
        TextBlock text;
        ServerToolUseBlock use;
        BashCodeExecutionToolResultBlock bash;
        TextEditorCodeExecutionToolResultBlock editor;
        ToolUseBlock call;
        // Each text block is added here. Any work step after it clears the list, so only the texts
        // after the last step are kept.
        if (block.TryPickText(out text))
        {
          texts.Add(text.Text);
        }
        else if (block.TryPickServerToolUse(out use) || block.TryPickBashCodeExecutionToolResult(out bash)
          || block.TryPickTextEditorCodeExecutionToolResult(out editor) || block.TryPickToolUse(out call))
        {
          // A work step, a server tool's or a client tool's: the text before it was
          // written along the way, not the reply.
          texts.Clear();
        }
      }
      // Example: text "A", a server tool use, its result, text "B ", text "C" gives "B C". The
      // texts are joined with no separator, and only the two ends are trimmed.
      return string.Concat(texts).Trim();
    }

    /// <summary>
    /// The reply blocks as request blocks. A client tool's call is rebuilt from its id,
    /// name and input; every other block round-trips through plain JSON, so it carries
    /// down the message list as the model wrote it.
    /// </summary>
    internal static List<ContentBlockParam> ToParams(IEnumerable<ContentBlock> blocks)
    {
      return blocks.Select(block =>
      {
        ToolUseBlock call;
        if (block.TryPickToolUse(out call))
        {
          return new ContentBlockParam(new ToolUseBlockParam { ID = call.ID, Name = call.Name, Input = call.Input });
        }
        // Every other block relies on the reply JSON and the request JSON having the same shape.
        return JsonSerializer.Deserialize<ContentBlockParam>(JsonSerializer.Serialize(block));
      }).ToList();
    }
    #endregion

    #region Sessions

    /// <summary>The message list as it stands after a turn, with the system prompt it
    /// carries forward.</summary>
    sealed class Conversation
    {
      public Conversation(string system, List<MessageParam> messages) { System = system; Messages = messages; }
      public string System { get; private set; }
      public List<MessageParam> Messages { get; private set; }
    }

    /// <summary>
    /// The turn's message list as JSON. Null for a turn this client didn't make.
    /// </summary>
    internal static string MessagesJson(ModelTurn turn)
    {
      Conversation conversation = turn?.Conversation as Conversation;
      // The JSON is made from the message list as it stands when this is called.
      return conversation != null ? JsonSerializer.Serialize(conversation.Messages) : null;
    }
    #endregion
  }
}
