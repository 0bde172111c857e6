/*
 * Tree node for one profile under a show node, holding one DisplayTreeItem child for the same
 * profile. Selecting it pushes the selection into the owning ShowsViewModel and its data service.
 * When the profile belongs to a different show than the selected one, that show is switched first.
 */
using System.Collections.ObjectModel;
using CyreNia.Model;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel
{
    public class ProfileTreeItem : ObservableObject
    {
        private ShowsViewModel parent;
        private ShowTreeItem treeParent;
        private Profile profile;
        private bool isSelected;
        private bool isExpanded;
        private ObservableCollection<DisplayTreeItem> dti;

        public ProfileTreeItem(Profile profile, ShowTreeItem treeParent, ShowsViewModel parent)
        {
            this.parent = parent;
            this.treeParent = treeParent;
            this.profile = profile;
            isSelected = false;
            isExpanded = false;
            dti = new ObservableCollection<DisplayTreeItem>();
            dti.Add(new DisplayTreeItem(profile));
        }

        public ObservableCollection<DisplayTreeItem> DisplayTreeItems
        {
            get
            {
                return dti;
            }
            set
            {
                Set(ref dti, value, nameof(DisplayTreeItems));
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // Re-selecting a node that is already selected returns before Set, so the view
                // model and data service are not written again. Deselecting only stores the flag
                // and touches nothing else.
                if (value && IsSelected)
                {
                    return;
                }
                Set(ref isSelected, value, nameof(IsSelected));
                if (value)
                {
                    parent.SelectedItem = profile;
                    // When the show changes, the selected profile is cleared first, so it is not
                    // left pointing into the old show. It is then set to this profile below in
                    // either case.
                    if (!Equals(parent.DataService.SelectedShow, treeParent.Show))
                    {
                        parent.DataService.SelectedShow = treeParent.Show;
                        parent.DataService.SelectedProfile = null;
                    }
                    parent.DataService.SelectedProfile = profile;
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                Set(ref isExpanded, value, nameof(IsExpanded));
            }
        }

        public Profile Profile
        {
            get
            {
                return profile;
            }
        }
    }
}
