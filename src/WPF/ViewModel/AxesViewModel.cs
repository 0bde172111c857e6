/*
 * Wraps an Axis as a tree entry whose selection raises change notifications and is pushed to the
 * owning AxesViewModel.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.CommandWpf;

using CyreNia.Model;


namespace CyreNia.ViewModel
{
    public class AxisTreeItem : ObservableObject
    {
        private Axis axis;
        private bool isSelected;
        private AxesViewModel parent;
        public AxisTreeItem(Axis axis, AxesViewModel parent)
        {
            this.axis = axis;
            this.parent = parent;
            isSelected = false;
        }
        public bool IsSelected
        { 
            get { return isSelected; }
            set { 
                Set(ref isSelected, value, "IsSelected");
                // Only selection is forwarded, so deselecting leaves the parent's SelectedItem on
                // this axis until another item is selected.
                if (value) parent.SelectedItem = axis;
            }
        }
        public Axis Axis
        {
            get { return axis; }
        }
    }
}
