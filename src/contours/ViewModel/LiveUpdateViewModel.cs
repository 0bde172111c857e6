/*
 * Wraps one axis and its profile as a row of a live list, keeping the row's Name and Brush in step
 * with the axis through its PropertyChanged event. When the user sets IsOn, the change is passed
 * to the owner's Switched method. Refresh lets the owner push on, can-follow and reason values
 * without that callback. The owner has to call Detach when it drops a row.
 */
using GalaSoft.MvvmLight;
using System.ComponentModel;
using System.Windows.Media;

namespace CyreNia.ViewModel {
    /// <summary>
    /// One line of the live list: an axis of the show and whether it is on.
    /// </summary>
    public class LiveAxisRow : ObservableObject {
        private readonly LiveUpdateViewModel owner;
        private bool isOn;
        private bool canFollow;
        private Brush brush;
        private string why = string.Empty;

        internal LiveAxisRow(LiveUpdateViewModel owner, Model.Axis axis, Model.Profile profile) {
            this.owner = owner;
            Axis = axis;
            Profile = profile;
            // Built once here and built again each time the axis reports a Color change.
            brush = BrushOf(axis.Color);
            axis.PropertyChanged += Axis_PropertyChanged;
        }

        public Model.Axis Axis { get; private set; }
        public Model.Profile Profile { get; private set; }
        public string Name { get { return Axis.Name; } }
        public Brush Brush { get { return brush; } }

        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
                case "Color":
                    brush = BrushOf(Axis.Color);
                    RaisePropertyChanged("Brush");
                    break;
                case "Name":
                    RaisePropertyChanged("Name");
                    break;
            }
        }

        private static Brush BrushOf(System.Windows.Media.Color colour) {
            var brush = new SolidColorBrush(colour);
            // A frozen brush cannot be changed afterwards and can be shared across threads.
            brush.Freeze();
            return brush;
        }

        internal void Detach() {
            // Without this call, the axis keeps the row alive through its handler.
            Axis.PropertyChanged -= Axis_PropertyChanged;
        }

        public bool IsOn {
            get { return isOn; }
            set {
                // Without this check, setting the same value would still call Switched on the
                // owner.
                if (isOn == value) return;
                Set(ref isOn, value, "IsOn");
                owner.Switched(this, value);
            }
        }

        /// <summary>CanPlay the last time the model was asked.</summary>
        public bool CanFollow { get { return canFollow; } }

        /// <summary>Why an axis that is on may not follow.</summary>
        public string Why { get { return why; } }

        /// <summary>
        /// Writes the fields through Set and not through the IsOn setter, so the owner's Switched
        /// is not called again.
        /// </summary>
        internal void Refresh(bool on, bool can, string reason) {
            Set(ref isOn, on, "IsOn");
            Set(ref canFollow, can, "CanFollow");
            Set(ref why, reason, "Why");
        }
    }
}
