using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>The Cables heading of the mate list: new cables made here, and the ones the rig already has.</summary>
    public sealed class CablesNode : RigTreeNode
    {
        public const string CablesIdentity = "cables";

        public CablesNode(ModelViewModel owner)
            : base(owner)
        {
            // Both commands are enabled only while the window allows editing cables.
            NewCableCommand = new RelayCommand(NewCable, CanNewCable);
            MakeSweptCommand = new RelayCommand(MakeSwept, CanNewCable);
        }

        public RelayCommand NewCableCommand { get; private set; }

        public RelayCommand MakeSweptCommand { get; private set; }

        /// <summary>How many of the opened parts are swept, so a cable can be made for each.</summary>
        public int SweptCount
        {
            // Asked of the window on every read, so the count follows the opened parts without
            // being cached here.
            get { return Owner.SweptParts().Count; }
        }

        public bool HasSwept
        {
            get { return SweptCount > 0; }
        }

        public string SweptText
        {
            get
            {
                int count = SweptCount;
                return "Make cables from the swept parts (" + count + " found)";
            }
        }

        /// <summary>
        /// The swept lines are raised on each refresh, since they are read fresh from the opened
        /// parts.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged("SweptCount");
            RaisePropertyChanged("HasSwept");
            RaisePropertyChanged("SweptText");
        }

        private void MakeSwept()
        {
            Owner.MakeCablesFromSweeps();
        }

        public override string Identity
        {
            get { return CablesIdentity; }
        }

        public override string Title
        {
            get { return "Cables"; }
        }

        public override string Icon
        {
            get { return "VectorPolyline"; }
        }

        public override string Subtitle
        {
            get
            {
                // With no rig the count is 0 and the line reads "None yet".
                int count = Owner.Rig != null ? Owner.Rig.Cables.Count : 0;
                return count == 0 ? "None yet" : count + (count == 1 ? " cable" : " cables");
            }
        }

        /// <summary>What a cable is for, in Contours' words: the tube it draws, what its points are on, and
        /// how a part becomes one.</summary>
        public string Helper
        {
            get
            {
                return "A cable, a belt or a tube drawn as a tube through its points. "
                    + "Each point is on a body, or the ground, and moves with it, so the cable bends as the rig moves. "
                    + "Contours draws it; it doesn't pull on anything. "
                    + "A cable or tube part becomes one with Make a cable from this part, on its right-click menu or its card: "
                    + "along the path a SolidWorks export gives for a swept part, else along the centreline Contours traces from the part, "
                    + "each point on the part it passes through or touches.";
            }
        }

        private bool CanNewCable()
        {
            return Owner.CanEditCables;
        }

        /// <summary>A new cable, made by the window.</summary>
        private void NewCable()
        {
            Owner.NewCable();
        }
    }
}
