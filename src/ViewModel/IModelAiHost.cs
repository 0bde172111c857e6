using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// What the AI's window on the Model screen asks of the screen that holds it: the model and
    /// rig shown, the project's axes, and the ways to put a new rig or model in.
    /// </summary>
    public interface IModelAiHost
    {
        ModelScene Scene { get; }
        double Mm { get; }
        ModelUp Up { get; }
        string ModelName { get; }
        string ConversationKey { get; }
        string ModelFile { get; }
        string ModelGlb { get; }
        string ProjectFile { get; }
        bool HasMatesFile { get; }

        ModelRig CopyRig();
        IList<AxisInfo> Axes();
        IDictionary<Guid, Guid> PutRig(ModelRig proposed, IList<AxisInfo> newAxes);
        IDictionary<Guid, Guid> PutModel(ModelState model, ModelRig proposed, IList<AxisInfo> newAxes);
        string SaveModel(byte[] glb, byte[] script, string stem);
        RigAiHistory KeptVersions();
        void KeepVersion(RigAiVersion version);
        string PickModelFile();
        Task<string> AddModelAsync(string file, CancellationToken token);
        void SetBusy(bool busy);
        PreparedRig Prepare(ModelRig proposed, ModelScene surface, double mmOn);
        IList<RigModelSummary> Models();
        ModelMates Mates();
    }
}
