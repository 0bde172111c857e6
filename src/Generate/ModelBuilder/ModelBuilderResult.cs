using System;
using System.Collections.Generic;
using System.IO;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>
    /// The current model in Contours: its .glb, and the mm_per_unit and up-axis it was read with.
    /// </summary>
    public sealed class ModelContext
    {
        private readonly Func<byte[]> readGlb;

        public IList<Tuple<int, string, double>> AddedFiles { get; } = new List<Tuple<int, string, double>>();

        /// <summary>
        /// Input is normalized here: a null file becomes "", an empty glb falls back to File, and
        /// an mm-per-unit that is zero, negative or NaN becomes 1.
        /// </summary>
        public ModelContext(ModelScene scene, string file, string glb, double mmPerUnit, ModelUp up, ModelVersion madeBy = null,
            byte[] script = null, bool canSaveModels = true, Func<byte[]> readGlb = null, IList<RigModelSummary> models = null)
        {
            Models = models ?? new List<RigModelSummary>();
            Scene = scene;
            File = file ?? "";
            Glb = string.IsNullOrEmpty(glb) ? File : glb;
            MmPerUnit = mmPerUnit > 0 ? mmPerUnit : 1;
            Up = up;
            MadeBy = madeBy;
            // The script that made the model. Null where none is.
            Script = script;
            // False until the project is saved: Contours keeps a model you change beside the project.
            CanSaveModels = canSaveModels;
            // The default reader reads Glb from disk on each ReadGlb call, not here, so a missing
            // file only fails then. The full name is needed because the File property hides the
            // File type.
            this.readGlb = readGlb ?? (() => System.IO.File.ReadAllBytes(Glb));
        }

        public ModelScene Scene { get; private set; }
        public string File { get; private set; }
        /// <summary>The .glb file the model is read from: File where no other is given.</summary>
        public string Glb { get; private set; }
        public double MmPerUnit { get; private set; }
        public ModelUp Up { get; private set; }
        /// <summary>The version that made this model, if any.</summary>
        public ModelVersion MadeBy { get; private set; }
        /// <summary>The script that made the model. Null where none is.</summary>
        public byte[] Script { get; private set; }
        /// <summary>False until the project is saved: a model you change or make then returns as it was. On a rig with no first model it can't be changed either way.</summary>
        public bool CanSaveModels { get; private set; }
        /// <summary>The rig's models, in rig.json order, one's tag (#1...) matching its part ids.</summary>
        public IList<RigModelSummary> Models { get; private set; }
        /// <summary>Named parts and joints, by their .glb ids.</summary>
        public IDictionary<string, string> PartNames { get; set; }
        public bool SendFiles { get; set; }
        /// <summary>True when the scene has parts; else the AI works on its rig.json alone.</summary>
        public bool HasModel
        {
            // A null scene counts as no model.
            get { return Scene != null && Scene.Parts.Count > 0; }
        }
        /// <summary>True when the rig has no first model, so one the AI changes or makes there can't be kept.</summary>
        public bool NoFirstModel { get; set; }
        public string FileName
        {
            // Glb equals File when no other was given. Both can be empty only together, which
            // gives an empty name.
            get { return Path.GetFileName(Glb.Length > 0 ? Glb : File); }
        }

        /// <summary>The model file's bytes.</summary>
        public byte[] ReadGlb()
        {
            return readGlb();
        }
    }

    /// <summary>One result of the model builder, applied to the project and saved in it until the next request.</summary>
    public sealed class ModelVersion
    {
        /// <summary>
        /// The model fields are left unset here and filled in afterwards, only where the AI saved a
        /// model.
        /// </summary>
        internal ModelVersion(int number, string request, string rigJson,
            RigSpecResult applied, IList<string> problems, ModelReply reply)
        {
            Number = number;
            Request = request;
            RigJson = rigJson;
            Applied = applied;
            Problems = problems;
            Reply = reply;
        }

        /// <summary>1, 2, ...</summary>
        public int Number { get; private set; }
        /// <summary>The request the result was made for.</summary>
        public string Request { get; private set; }
        /// <summary>The rig the AI gave back.</summary>
        public string RigJson { get; private set; }
        public RigSpecResult Applied { get; private set; }
        public IList<string> Problems { get; private set; }
        public ModelReply Reply { get; private set; }
        /// <summary>The model the AI saved, if it changed it: else this version keeps the one it was made on.</summary>
        public byte[] ModelBytes { get; internal set; }
        public byte[] ScriptBytes { get; internal set; }
        /// <summary>The scene of the model the AI saved.</summary>
        public ModelScene Scene { get; internal set; }
        public bool IsNewModel { get; internal set; }
        /// <summary>The mm-per-unit the version's model was saved at.</summary>
        public double MmPerUnit { get; internal set; }
        public ModelUp Up { get; internal set; }
        /// <summary>True when the request gave back a model, else Contours keeps the one it was made on (or makes none).</summary>
        public bool HasModel
        {
            // This depends on ModelBytes alone: a Scene without bytes still counts as no model.
            get { return ModelBytes != null; }
        }
    }

    /// <summary>The result of the model builder: what to apply to the project, and the reply the AI gave.</summary>
    public sealed class ModelBuilderResult
    {
        internal ModelBuilderResult(int number, string request, ModelVersion version, ModelReply reply, IList<string> notes = null)
        {
            Number = number;
            Request = request;
            Version = version;
            Reply = reply;
            // Notes is never null, so callers can add to it or list it without checking.
            Notes = notes ?? new List<string>();
        }

        /// <summary>What Contours did on its own to serve the request.</summary>
        public IList<string> Notes { get; private set; }

        public int Number { get; private set; }
        public string Request { get; private set; }
        public ModelVersion Version { get; private set; }
        public ModelReply Reply { get; private set; }
        public bool Declined { get; internal set; }
        /// <summary>The AI models that handled the request, in order: what the cost line shows.</summary>
        public IList<string> Models { get; internal set; }
        /// <summary>The dollars the request cost.</summary>
        public double CostUsd { get; internal set; }
        /// <summary>The cost line: the models and what they cost.</summary>
        public string CostLine
        {
            // The line is built on every read from Models and CostUsd as they are at that moment.
            get { return AiModels.CostLine(Models, CostUsd); }
        }
    }
}
