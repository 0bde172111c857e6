using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>One cable (or belt or tube), as a node of the mate list: its name, its radius, its colour and
    /// the rows of its points. Each point is on a body, or the ground.</summary>
    public sealed class CableNode : RigTreeNode
    {
        public CableNode(ModelViewModel owner, RigCable cable)
            : base(owner)
        {
            Cable = cable;
            // Made once and only refilled, so views bound to Points keep their list.
            Points = new ObservableCollection<CablePointRow>();
            DeleteCommand = new RelayCommand(Delete);
            AddPointCommand = new RelayCommand(AddPoint);
            FillPoints();
        }

        public RigCable Cable { get; private set; }

        public RelayCommand DeleteCommand { get; private set; }

        public RelayCommand AddPointCommand { get; private set; }

        /// <summary>The cable's points, one editor a row each, in the cable's order. The list is kept by the
        /// node and refilled in place rather than replaced.</summary>
        public ObservableCollection<CablePointRow> Points { get; private set; }

        public override string Identity
        {
            get { return "cable:" + Cable.Id; }
        }

        public override string Title
        {
            get { return Cable.Name.Trim().Length > 0 ? Cable.Name : "(no name)"; }
        }

        public override string Subtitle
        {
            get
            {
                int count = Cable.Anchors.Count;
                // The radius is stored in millimetres and shown in the window's unit.
                return count + (count == 1 ? " point" : " points") + " · radius " + SceneNum(Owner.ShownLength(Cable.Radius)) + " " + Owner.LengthUnitText;
            }
        }

        /// <summary>The cable's colour, as the dot on the cable's line in the list.</summary>
        public override Brush Dot
        {
            get { return new SolidColorBrush(ColourOf(Cable.Colour)); }
        }

        /// <summary>What is wrong with the cable: it isn't drawn until two or more points are there. Empty
        /// while it is fine.</summary>
        public override string WarningText
        {
            get { return Cable.Anchors.Count >= 2 ? string.Empty : "A cable needs two points or more: it isn't drawn until it has them."; }
        }

        public string Name
        {
            get { return Cable.Name; }
            // A null typed name is stored as empty.
            set { Cable.Name = value ?? string.Empty; }
        }

        public string LengthUnit
        {
            get { return Owner.LengthUnitText; }
        }

        public string RadiusText
        {
            get { return SceneNum(Owner.ShownLength(Cable.Radius)); }
            set
            {
                double shown;
                // An unreadable or non-positive radius is not stored. The change is raised anyway,
                // so the box goes back to the stored value.
                if (TryNumber(value, out shown) && shown > 0)
                {
                    Cable.Radius = Owner.StoredLength(shown);
                }
                RaisePropertyChanged("RadiusText");
            }
        }

        /// <summary>The cable's colour as #RRGGBB; a typed value of six hex digits is stored fully opaque.</summary>
        public string ColourText
        {
            // Only the low 24 bits are shown; the alpha byte is left out.
            get { return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", (Cable.Colour >> 16) & 0xFF, (Cable.Colour >> 8) & 0xFF, Cable.Colour & 0xFF); }
            set
            {
                string text = (value ?? string.Empty).Trim().TrimStart('#');
                int argb;
                // Six hex digits give at most 0xFFFFFF, so OR-ing in 0xFF000000 only adds full
                // alpha. For example, "#3366CC" is stored as 0xFF3366CC. Any other length is
                // ignored and the box is reset.
                if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
                {
                    Cable.Colour = unchecked((int)0xFF000000) | argb;
                }
                RaisePropertyChanged("ColourText");
            }
        }

        /// <summary>The bodies a cable's points can ride: the window's bodies list, shared.</summary>
        public ObservableCollection<ModelChoice> BodyChoices
        {
            get { return Owner.BodyChoices; }
        }

        /// <summary>Fill the points to match the cable, one row for each of its points.</summary>
        internal void FillPoints()
        {
            Points.Clear();
            int total = Cable.Anchors.Count;
            for (int index = 0; index < total; index++)
            {
                Points.Add(new CablePointRow(this, index));
            }
        }

        /// <summary>The point at a place changed by one of its rows: written into the cable.</summary>
        internal void SetPoint(int index, RigCableAnchor point)
        {
            // Works on a copy and writes it back whole through SetAnchors. An index out of range
            // changes nothing.
            List<RigCableAnchor> anchors = Cable.Anchors.ToList();
            if (index < 0 || index >= anchors.Count)
            {
                return;
            }
            anchors[index] = point;
            // The rows are not rebuilt, since the count is unchanged and each row reads its point
            // by index.
            Cable.SetAnchors(anchors);
        }

        /// <summary>Take a point out of the cable, and rebuild the rows.</summary>
        internal void RemovePoint(int index)
        {
            List<RigCableAnchor> anchors = Cable.Anchors.ToList();
            if (index < 0 || index >= anchors.Count)
            {
                return;
            }
            anchors.RemoveAt(index);
            Cable.SetAnchors(anchors);
            // Each row's Index is fixed when it is made, and the points after the removed one
            // shift down, so every row is remade.
            FillPoints();
        }

        /// <summary>A new point at the end of the cable: on the last point's body, 10 further along X, else on
        /// the ground at the middle of the model.</summary>
        private void AddPoint()
        {
            List<RigCableAnchor> anchors = Cable.Anchors.ToList();
            RigCableAnchor last = anchors.LastOrDefault();
            Point3D middle = Owner.ModelMiddle();
            // The 10 is in stored millimetres. For example, a last point at (5, 0, 0) on body B
            // gives (15, 0, 0) on B.
            anchors.Add(last != null
                ? new RigCableAnchor(last.Body, last.X + 10, last.Y, last.Z)
                : new RigCableAnchor(Guid.Empty, middle.X, middle.Y, middle.Z));
            Cable.SetAnchors(anchors);
            FillPoints();
        }

        private void Delete()
        {
            Owner.DeleteCable(Cable);
        }

        internal ModelViewModel Model
        {
            get { return Owner; }
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged("Dot");
            RaisePropertyChanged("HasDot");
            RaisePropertyChanged("Name");
            RaisePropertyChanged("RadiusText");
            RaisePropertyChanged("ColourText");
            RaisePropertyChanged("LengthUnit");
            // The rows are rebuilt only when the count differs; otherwise the rows at the same
            // indices just read again.
            if (Points.Count != Cable.Anchors.Count)
            {
                FillPoints();
            }
            else
            {
                foreach (CablePointRow row in Points)
                {
                    row.Refresh();
                }
            }
        }

        internal static Color ColourOf(int argb)
        {
            // The alpha byte is ignored, so the dot is always opaque.
            return Color.FromRgb((byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));
        }

        internal static string SceneNum(double v)
        {
            return SceneSummary.Num(v, 3);
        }

        /// <summary>A number as the cards read it: in the current culture, else with the invariant point.</summary>
        internal static bool TryNumber(string text, out double v)
        {
            // Float allows no group separators, so in a culture with a decimal comma "1.5" fails
            // the first parse and the invariant parse reads it as 1.5.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }

    /// <summary>One point of a cable, on its card: the body it rides, and where, every distance in the window's
    /// length unit. The cable keeps millimetres; the window's unit is for showing and typing.</summary>
    public sealed class CablePointRow : ObservableObject
    {
        private readonly CableNode owner;

        internal CablePointRow(CableNode owner, int index)
        {
            this.owner = owner;
            Index = index;
            RemoveCommand = new RelayCommand(Remove);
        }

        /// <summary>The place in the cable's order, write-once.</summary>
        public int Index { get; private set; }

        /// <summary>The point's number, for the heading of its little group.</summary>
        public string Label
        {
            get { return (Index + 1).ToString(CultureInfo.CurrentCulture); }
        }

        public RelayCommand RemoveCommand { get; private set; }

        private RigCableAnchor Point
        {
            // A row whose index is past the end, before the rows are refilled, reads as a ground
            // point at the origin instead of throwing.
            get { return Index < owner.Cable.Anchors.Count ? owner.Cable.Anchors[Index] : new RigCableAnchor(Guid.Empty, 0, 0, 0); }
        }

        /// <summary>The body this point rides, or the ground.</summary>
        public Guid Body
        {
            get { return Point.Body; }
            set
            {
                RigCableAnchor point = Point;
                // Setting the body it already has writes nothing.
                if (point.Body != value)
                {
                    owner.SetPoint(Index, new RigCableAnchor(value, point.X, point.Y, point.Z));
                }
            }
        }

        /// <summary>Where the point is, in the window's unit, as it is shown.</summary>
        public string XText
        {
            get { return Shown(Point.X); }
            set { SetAt(value, 0); }
        }

        public string YText
        {
            get { return Shown(Point.Y); }
            set { SetAt(value, 1); }
        }

        public string ZText
        {
            get { return Shown(Point.Z); }
            set { SetAt(value, 2); }
        }

        private string Shown(double mm)
        {
            return CableNode.SceneNum(owner.Model.ShownLength(mm));
        }

        /// <summary>A coordinate changed: a readable number is written back as millimetres, and the boxes are
        /// refreshed either way, so text that cannot be read goes back to the stored value.</summary>
        private void SetAt(string text, int axis)
        {
            double shown;
            if (CableNode.TryNumber(text, out shown))
            {
                RigCableAnchor point = Point;
                double mm = owner.Model.StoredLength(shown);
                owner.SetPoint(Index, new RigCableAnchor(
                    point.Body,
                    axis == 0 ? mm : point.X,
                    axis == 1 ? mm : point.Y,
                    axis == 2 ? mm : point.Z));
            }
            // Raised even when the text can't be read, so the box shows the stored value again.
            Refresh();
        }

        internal void Refresh()
        {
            RaisePropertyChanged("Body");
            RaisePropertyChanged("XText");
            RaisePropertyChanged("YText");
            RaisePropertyChanged("ZText");
        }

        private void Remove()
        {
            // RemovePoint remakes every row, this one included.
            owner.RemovePoint(Index);
        }
    }
}
