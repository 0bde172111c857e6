/*
 * Declares the contracts for generating shows with a model: enums for windows, ask outcomes,
 * attachment kinds and activity stages, a delegate that answers tool calls, and two interfaces.
 * IShowModel uploads files, starts a conversation turn and continues from an earlier one,
 * reporting activity and saved files along the way, and deletes uploads by id. IVersionTarget
 * writes a ShowVersion into a show for the given axes and interval, collecting problems.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyreNia.Generate
{
    public enum AiWindow
    {
        Show,
        Ask,
        Model
    }

    public enum AskOutcome
    {
        Changed,
        Answered,
        NoChange,
        Declined
    }

    public enum AttachedKind
    {
        Picture,
        DrawingPoints,
        DrawingPicture,
        Animation,
        MotionCapture,
        Path
    }

    /// <summary>
    /// Returns the tool's result text asynchronously for one call and can be cancelled through the
    /// token.
    /// </summary>
    public delegate Task<string> ClientToolHandler(ClientToolCall call, CancellationToken token);

    public enum GenerateActivityKind
    {
        Sending,
        Waiting,
        Thinking,
        WritingCode,
        RunningCode,
        Viewing,
        EditingFiles,
        ReadingFile,
        Replying,
        Fetching,
        Checking,
        Preparing,
        SendingModel
    }

    public interface IShowModel
    {
        string ModelName { get; }
        double InputPerMillion { get; }
        double OutputPerMillion { get; }

        Task<string> Upload(string name, byte[] bytes, string mediaType, CancellationToken token);

        Task<ModelTurn> Start(string system, string text, IList<ModelUpload> uploads, CancellationToken token,
                              IProgress<GenerateActivity> progress = null, Action<string> fileSaved = null,
                              ClientToolHandler tools = null);

        /// <summary>
        /// Continues from the previous turn; the progress, file-saved and tool callbacks are
        /// optional and default to null.
        /// </summary>
        Task<ModelTurn> Continue(ModelTurn previous, string text, IList<ModelUpload> uploads, CancellationToken token,
                                 IProgress<GenerateActivity> progress = null, Action<string> fileSaved = null,
                                 ClientToolHandler tools = null);

        Task<IList<string>> Delete(IList<string> ids, CancellationToken token);
    }

    public interface IVersionTarget
    {
        /// <summary>
        /// Problems are added to the list passed in; written is optional and defaults to null.
        /// </summary>
        Model.Show Put(ShowVersion version, Model.Show show, IList<KeyValuePair<Guid, string>> axes, int intervalMs,
                       IList<string> problems, ICollection<Guid> written = null);
    }
}
