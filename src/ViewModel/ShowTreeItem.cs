/*
 * Tree node for one show that mirrors the show's Profiles collection as ProfileTreeItem children.
 * The constructor builds a child for each existing profile and subscribes to the collection's
 * change event. Adds are inserted at the reported index, and removes are matched by profile Id.
 * Selecting the node makes its show the selected one in the data service with no profile. Dispose
 * detaches the handler from the show's collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CyreNia.Model;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel
{
    public class ShowTreeItem : ObservableObject, IDisposable
    {
        private Show show;

        private bool isSelected;

        private bool isExpanded;

        private ShowsViewModel parent;

        private ObservableCollection<ProfileTreeItem> pti;

        public ShowTreeItem(Show show, ShowsViewModel parent)
        {
            this.show = show;
            this.parent = parent;
            isSelected = false;
            isExpanded = false;
            pti = new ObservableCollection<ProfileTreeItem>();
            Initialize();
        }

        private void Initialize()
        {
            show.Profiles.CollectionChanged += Profiles_CollectionChanged;
            foreach (Profile p in show.Profiles)
            {
                pti.Add(new ProfileTreeItem(p, this, parent));
            }
        }

        private void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Items are inserted from NewStartingIndex upward, and an index of -1 or one
                    // past the end falls back to appending. For example, two profiles added at
                    // index 1 into three children land at positions 1 and 2.
                    int i = e.NewStartingIndex;
                    foreach (Profile p in e.NewItems)
                    {
                        ProfileTreeItem pti = new ProfileTreeItem(p, this, parent);
                        if (i >= 0 && i <= this.pti.Count)
                        {
                            this.pti.Insert(i++, pti);
                        }
                        else
                        {
                            this.pti.Add(pti);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Profile p in e.OldItems)
                    {
                        // ToList copies the matches so removal does not disturb the enumeration.
                        // Every child with the removed profile's Id goes, duplicates included.
                        foreach (ProfileTreeItem pti in this.pti.Where(x => x.Profile.Id.Equals(p.Id)).ToList())
                        {
                            // If a removed child held the selection, the selection moves up to
                            // this show node before the child is deselected and dropped.
                            if (pti.IsSelected)
                            {
                                IsSelected = true;
                            }
                            pti.IsSelected = false;
                            this.pti.Remove(pti);
                        }
                    }
                    break;
                // Other actions, such as Replace, Move and Reset, leave the children as they are.
                default:
                    break;
            }
        }

        public ObservableCollection<ProfileTreeItem> ProfileTreeItems
        {
            get
            {
                return pti;
            }
            set
            {
                Set(ref pti, value, nameof(ProfileTreeItems));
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
                // On true, the data service gets this show with no profile, then the parent's
                // SelectedItem becomes the show. Setting false only stores the flag.
                Set(ref isSelected, value, nameof(IsSelected));
                if (value)
                {
                    parent.DataService.SelectedShow = show;
                    parent.DataService.SelectedProfile = null;
                    parent.SelectedItem = show;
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

        public Show Show
        {
            get
            {
                return show;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the event subscription is released, and with disposing false nothing is done.
            if (disposing)
            {
                show.Profiles.CollectionChanged -= Profiles_CollectionChanged;
            }
        }
    }
}
