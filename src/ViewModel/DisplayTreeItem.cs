/*
 * Wraps a Profile as the single child row under a profile node in the show tree. It exposes the
 * profile read-only, plus an expansion flag that raises no change notification.
 */
using CyreNia.Model;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel
{
    public class DisplayTreeItem : ObservableObject
    {
        private Profile profile;

        public DisplayTreeItem(Profile profile)
        {
            this.profile = profile;
        }

        public bool IsSelected
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool IsExpanded { get; set; }

        public Profile Profile
        {
            get
            {
                return profile;
            }
        }
    }
}
