using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CyreNia.ViewModel;

namespace CyreNia.Push {
    /// <summary>Contours' Model window, as Claude's model tools use it; every member on Contours' window.</summary>
    public interface IPushModelHost {
        /// <summary>The project has a model to open.</summary>
        bool HasModel { get; }

        /// <summary>The model is loaded in the Model window.</summary>
        bool ModelLoaded { get; }

        /// <summary>Why the model couldn't be opened; null while it opens, or when it is there.</summary>
        string ModelProblem { get; }

        void OpenModelWindow();

        /// <summary>The Model window's AI is working on the rig.</summary>
        bool AiBusy { get; }

        /// <summary>Records the rig as it is now as an undo step in the Model window.</summary>
        void NoteUndoStep();

        /// <summary>The model drawn as PNGs, in the order model, ids, front, top; parts labelled by idOf.</summary>
        Task<IList<byte[]>> Pictures(IDictionary<string, int> idOf, CancellationToken token);

        /// <summary>The model and its rig.</summary>
        IModelAiHost Model { get; }
    }
}
