using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using GalaSoft.MvvmLight;
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace CyreNia.ViewModel
{
    /// <summary>One row of the model list: the rig's first model, or one added to it loaded from a file.</summary>
    public sealed class ModelCard : ObservableObject
    {
        private readonly ModelViewModel owner;

        /// <summary>
        /// A null model marks the rig's first model, whose name, file, units and up are read from
        /// the owner and rig.
        /// </summary>
        public ModelCard(ModelViewModel owner, int number, RigModel model)
        {
            this.owner = owner;
            Number = number;
            Model = model;
            RemoveCommand = new RelayCommand(Remove, CanRemove);
            MoveCommand = new RelayCommand(ToggleMove, CanToggleMove);
            ChangeFileCommand = new RelayCommand(ChangeFile, CanChangeFile);
        }

        /// <summary>Opens another file in place of this model, keeping the bodies, joints and the rest of the rig.</summary>
        public RelayCommand ChangeFileCommand { get; private set; }

        private void ChangeFile() { owner.ChangeFirstFile(); }

        /// <summary>
        /// Only the first model's card can swap its file, and only while the owner allows model
        /// changes.
        /// </summary>
        private bool CanChangeFile() { return IsFirst && owner.CanChangeModels; }

        private bool CanRemove() { return owner.CanRemoveModel(Number); }
        /// <summary>Dragging this card's model moves or turns it, until the drag is let go.</summary>
        public RelayCommand MoveCommand { get; private set; }

        /// <summary>
        /// At most one model moves at a time. The owner holds its number, and the first model never
        /// counts as moving.
        /// </summary>
        public bool IsMoving { get { return IsAdded && owner.MovingModel == Number; } }

        public string MoveText { get { return IsMoving ? "Done moving" : "Move by dragging"; } }

        /// <summary>What a drag over the model does, and how to end it.</summary>
        public string MoveNote
        {
            get
            {
                return "Drag the model in the view to move it, across the screen; turn the view " +
                             "to move it in depth. A drag anywhere else turns the view. Esc or Done " +
                             "moving ends it.";
            }
        }

        /// <summary>
        /// Stays enabled while moving, so "Done moving" can always end the drag. Starting a move
        /// needs the owner's leave.
        /// </summary>
        private bool CanToggleMove() { return IsMoving || (IsAdded && owner.CanMoveModel(Number)); }

        private void ToggleMove() { owner.SetMoving(Number, !IsMoving); }

        /// <summary>
        /// Raised when the owner's moving model changes, which can happen from another card or from
        /// Esc.
        /// </summary>
        internal void RaiseMoving()
        {
            RaisePropertyChanged("IsMoving");
            RaisePropertyChanged("MoveText");
            MoveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A drag changes only the position, so the turns and the rest are not raised here.
        /// </summary>
        internal void RaisePlace()
        {
            RaisePropertyChanged("X");
            RaisePropertyChanged("Y");
            RaisePropertyChanged("Z");
        }

        internal void Refresh()
        {
            // These strings must match the property names exactly, or the bound fields go stale.
            foreach (var name in new[] { "Units", "SizeText", "UnitsNote", "HasUnitsNote", "LengthUnitText",
                                         "PlaceCaption", "X", "Y", "Z", "Name", "PartsText" })
                RaisePropertyChanged(name);
            RemoveCommand.RaiseCanExecuteChanged();
            ChangeFileCommand.RaiseCanExecuteChanged();
        }

        /// <summary>The model's number on the bar, in the order it went in.</summary>
        public int Number { get; private set; }

        /// <summary>An added model; null for the rig's first model, which is kept on the rig.</summary>
        public RigModel Model { get; private set; }

        /// <summary>
        /// IsFirst and IsAdded are always opposites, both decided by whether Model is null.
        /// </summary>
        public bool IsFirst { get { return Model == null; } }
        public bool IsAdded { get { return Model != null; } }

        /// <summary>Takes the model out of the rig and deletes it, bodies, joints, groups and all.</summary>
        public RelayCommand RemoveCommand { get; private set; }

        /// <summary>What the model is called in the view and the palette; blank goes back to its file's name.</summary>
        public string Name
        {
            get
            {
                if (!IsFirst)
                    return Model.Name;
                // The first model's name is kept on the rig. It reads empty when there is no rig.
                return owner.Rig == null ? string.Empty : owner.Rig.FirstName;
            }
            set
            {
                if (IsAdded)
                    Model.Name = value ?? string.Empty;
                else if (owner.Rig != null)
                    owner.Rig.FirstName = value;
            }
        }

        /// <summary>What the placeholder shows where no name is typed: the file's own name.</summary>
        public string NameHint { get { return "Name (blank: " + FileStem + ")"; } }

        private string FilePath
        {
            get
            {
                if (!IsFirst)
                    return Model.File;
                return owner.Rig == null ? string.Empty : owner.Rig.ModelFile;
            }
        }

        private string FileStem { get { return Path.GetFileNameWithoutExtension(FilePath); } }

        /// <summary>The file's name, on its own line under the card's title.</summary>
        public string FileName { get { return Path.GetFileName(FilePath); } }

        /// <summary>The file's full path, in the tooltip under the title.</summary>
        public string FileHelp { get { return FilePath; } }

        /// <summary>The model's count of parts.</summary>
        public string PartsText { get { return owner.ModelPartsText(Number); } }

        /// <summary>What is wrong with the model, if anything; empty if nothing.</summary>
        public string Problem { get { return owner.ModelProblem(Number); } }

        /// <summary>Whether the model has a problem to show.</summary>
        public bool HasProblem { get { return Problem.Length > 0; } }

        public IList<ModelChoice<ModelLengthUnit>> UnitChoices { get { return owner.UnitChoices; } }

        public ModelLengthUnit Units
        {
            // The first model's units are the owner's. An added model keeps its own.
            get { return IsFirst ? owner.Units : Model.LengthUnit; }
            set { if (IsAdded) Model.LengthUnit = value; else owner.Units = value; }
        }

        /// <summary>The model's bounding box's size in the window's units, e.g. "1.25 m × 1.50 m × 2.00 m".</summary>
        public string SizeText { get { return owner.ModelSizeText(Number); } }

        /// <summary>A note on the model's units.</summary>
        public string UnitsNote { get { return owner.ModelUnitsNote(Number); } }

        /// <summary>Whether there is a note on the model's units.</summary>
        public bool HasUnitsNote { get { return UnitsNote.Length > 0; } }

        /// <summary>The model's up points the rig's Y.</summary>
        public bool IsUpY
        {
            get { return (IsFirst ? owner.Up : Model.Up) == ModelUp.Y; }
            // Bound like a radio pair, so only a true write takes effect and the false from the
            // other button is ignored. The first model's up belongs to the rig, so nothing is
            // written for it.
            set { if (value && IsAdded) Model.Up = ModelUp.Y; }
        }

        /// <summary>The model's up points the rig's Z.</summary>
        public bool IsUpZ
        {
            get { return (IsFirst ? owner.Up : Model.Up) == ModelUp.Z; }
            set { if (value && IsAdded) Model.Up = ModelUp.Z; }
        }

        /// <summary>The window's own unit, so it's clear what the numbers beside it stand for.</summary>
        public string LengthUnitText { get { return owner.LengthUnitText; } }

        /// <summary>The model's place card's heading: the steps and turns, and in what unit.</summary>
        public string PlaceCaption { get { return "PLACE (" + owner.LengthUnitText + ", DEGREES)"; } }

        /// <summary>Where the model is put in the rig, in the rig's own frame and the window's units.</summary>
        public double X
        {
            // Lengths are stored in the rig's unit and converted to and from the window's unit on
            // read and write. The first model always reads 0 here, since its place defines the
            // rig's frame.
            get { return IsAdded ? owner.ShownLength(Model.X) : 0.0; }
            set { if (IsAdded) Model.X = owner.StoredLength(value); }
        }

        public double Y
        {
            get { return IsAdded ? owner.ShownLength(Model.Y) : 0.0; }
            set { if (IsAdded) Model.Y = owner.StoredLength(value); }
        }

        public double Z
        {
            get { return IsAdded ? owner.ShownLength(Model.Z) : 0.0; }
            set { if (IsAdded) Model.Z = owner.StoredLength(value); }
        }

        /// <summary>The model's turn about each axis, in degrees.</summary>
        public double TurnX
        {
            // Turns are in degrees and are passed through unconverted.
            get { return IsAdded ? Model.TurnX : 0.0; }
            set { if (IsAdded) Model.TurnX = value; }
        }

        public double TurnY
        {
            get { return IsAdded ? Model.TurnY : 0.0; }
            set { if (IsAdded) Model.TurnY = value; }
        }

        public double TurnZ
        {
            get { return IsAdded ? Model.TurnZ : 0.0; }
            set { if (IsAdded) Model.TurnZ = value; }
        }

        public string UnitsHelp
        {
            get
            {
                return "What the file's lengths are in. A STEP is in metres once converted. A GLB is in " +
                             "whatever its maker used: glTF says metres, but many tools write mm, so one " +
                             "that would be over 10 m across in metres is taken as mm as it comes in. If the " +
                             "size beside it isn't the model's real size, the units are wrong. The window's " +
                             "lengths (mm or in) are the rig's own, on the bar." + (IsFirst ? " The model's up is the rig's, on the bar." : " The model is turned so its up is the rig's.");
            }
        }

        public string PlaceHelp
        {
            get
            {
                return "Where the model sits in the rig, in the rig's own frame, which is where the first model's file puts it. The model is turned about its own origin (its file's 0), about X, then Y, then Z, then moved. Its own up is turned to the rig's, so a Z-up file stands up in a Y-up rig. Move by dragging sets X, Y and Z by dragging the model in the view. Moved or turned either way, the joints and cable points on its own bodies go with it; joints tying it to another model's bodies stay.";
            }
        }

        public string FirstHelp
        {
            get
            {
                return "The rig's frame is where this model's file puts it, and the other models are placed " +
                             "against it. Its up is the rig's, on the bar. Change file... opens another file in its " +
                             "place, keeping the bodies, joints and other models. Remove takes it out of the " +
                             "rig and leaves the others where they are.";
            }
        }

        private void Remove() { owner.RemoveModel(Number); }
    }

}
