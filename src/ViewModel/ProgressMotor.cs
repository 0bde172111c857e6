/*
 * Wraps an Axis for binding: setting Axis raises change notification through MvvmLight's Set, and
 * AxisName reads the name straight from the stored axis.
 */
using GalaSoft.MvvmLight;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    public class ProgressMotor : ObservableObject
    {
        private Axis axis;
        public Axis Axis
        {
            get { return this.axis; }
            set { this.Set<Axis>(ref this.axis, value); }
        }

        public string AxisName
        {
            get { return this.axis.Name; }
        }
    }
}
