/*
 * Backs an editor for a project's axis groups: it lists the project's groups, tracks one selected
 * group and exposes that group's name, axis assignments, reversal flags and same-scale flag as
 * bindable properties. Each getter reads the selected AxisGroup, and each setter writes through to
 * it. Axis pickers bind to AxisChoices and ZChoices, which RefreshAxes builds from the project's
 * axes. When the selection or an axis changes, change notifications are raised again for every
 * property derived from the selection. With a null project the lists are empty, Add is disabled,
 * and setters do nothing while no group is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Pairs an axis id with a display name; ToString returns the name, so controls that show items
    /// by ToString display it.
    /// </summary>
    public sealed class AxisChoice
    {
        public AxisChoice(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class AxisGroupsViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null; most members check for this and fall back to empty lists, Guid.Empty or
        /// false.
        /// </summary>
        private readonly Project project;
        /// <summary>
        /// Callback run by DoneCommand; when it is null, Done does nothing.
        /// </summary>
        private readonly Action done;
        private AxisGroup selected;
        /// <summary>
        /// RefreshAxes replaces both lists rather than mutating them, so bindings learn of changes
        /// only through the notifications it raises.
        /// </summary>
        private IList<AxisChoice> axisChoices;
        private IList<AxisChoice> zChoices;

        public AxisGroupsViewModel(Project project, Action done)
        {
            this.project = project;
            this.done = done;

            AddCommand = new RelayCommand(Add, CanAdd);
            RemoveCommand = new RelayCommand(Remove, CanRemove);
            DoneCommand = new RelayCommand(Done);

            // The choice lists are built before any group is selected; the first group goes
            // straight into the field, so no change notifications are raised here.
            RefreshAxes();

            selected = project == null ? null : project.AxisGroups.FirstOrDefault();
        }

        public RelayCommand AddCommand { get; private set; }
        public RelayCommand RemoveCommand { get; private set; }
        public RelayCommand DoneCommand { get; private set; }

        public ObservableCollection<AxisGroup> Groups
        {
            get
            {
                // Without a project, each read returns a new empty collection.
                return project == null ? new ObservableCollection<AxisGroup>() : project.AxisGroups;
            }
        }

        public bool HasGroups
        {
            get
            {
                return Groups.Count > 0;
            }
        }

        public bool HasNoGroups
        {
            get
            {
                return Groups.Count == 0;
            }
        }

        public AxisGroup Selected
        {
            get
            {
                return selected;
            }
            set
            {
                // Set returns false when the value equals the current one, so reselecting the same
                // group raises nothing. Otherwise every property derived from the selection is
                // announced again, and RemoveCommand re-checks CanRemove.
                if (!Set(ref selected, value))
                {
                    return;
                }

                RaiseSelectedChanged();
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HasSelected
        {
            get
            {
                return selected != null;
            }
        }

        public IList<AxisChoice> AxisChoices
        {
            get
            {
                return axisChoices;
            }
        }

        public IList<AxisChoice> ZChoices
        {
            get
            {
                return zChoices;
            }
        }

        public void RefreshAxes()
        {
            axisChoices = project == null
                ? new List<AxisChoice>()
                : project.Axes.Select(a => new AxisChoice(a.Id, a.Name)).ToList();

            // The Z list starts with a Guid.Empty entry labelled UIStrings.PathSetupNone, so a
            // group can leave Z unset; X and Y offer only real axes.
            zChoices = new[] { new AxisChoice(Guid.Empty, UIStrings.PathSetupNone) }
                .Concat(axisChoices).ToList();

            RaisePropertyChanged("AxisChoices");
            RaisePropertyChanged("ZChoices");
        }

        public string Name
        {
            get
            {
                return selected == null ? string.Empty : selected.Name;
            }
            set
            {
                if (selected == null)
                {
                    return;
                }

                // Writes through to the model group; only Name is announced again.
                selected.Name = value;
                RaisePropertyChanged("Name");
            }
        }

        public Guid XAxisId
        {
            get
            {
                return selected == null ? Guid.Empty : selected.XAxisId;
            }
            set
            {
                // SetAxis maps slots 0, 1 and 2 to X, Y and Z and also recomputes SameScale.
                SetAxis(value, 0);
            }
        }

        public Guid YAxisId
        {
            get
            {
                return selected == null ? Guid.Empty : selected.YAxisId;
            }
            set
            {
                SetAxis(value, 1);
            }
        }

        public Guid ZAxisId
        {
            get
            {
                return selected == null ? Guid.Empty : selected.ZAxisId;
            }
            set
            {
                SetAxis(value, 2);
            }
        }

        /// <summary>
        /// Read-only; refreshed through RaiseSelectedChanged after the selection or an axis
        /// changes.
        /// </summary>
        public bool Is3D
        {
            get
            {
                return selected != null && selected.Is3D;
            }
        }

        public bool XInverted
        {
            get
            {
                return selected != null && selected.XReversed;
            }
            set
            {
                SetReversed(0, value);
            }
        }

        public bool YInverted
        {
            get
            {
                return selected != null && selected.YReversed;
            }
            set
            {
                SetReversed(1, value);
            }
        }

        public bool ZInverted
        {
            get
            {
                return selected != null && selected.ZReversed;
            }
            set
            {
                SetReversed(2, value);
            }
        }

        public bool SameScale
        {
            get
            {
                return selected != null && selected.SameScale;
            }
            set
            {
                if (selected == null)
                {
                    return;
                }

                selected.SameScale = value;
                RaisePropertyChanged("SameScale");
            }
        }

        public string StateText
        {
            get
            {
                return StateTextFor(selected);
            }
        }

        /// <summary>
        /// Maps the group's state to a message; returns null for a null group and for any state not
        /// listed.
        /// </summary>
        public static string StateTextFor(AxisGroup group)
        {
            if (group == null)
            {
                return null;
            }

            switch (group.State)
            {
                case AxisGroupState.NeedsX: return UIStrings.PathNeedsX;
                case AxisGroupState.NeedsY: return UIStrings.PathNeedsY;
                case AxisGroupState.AxisUsedTwice: return UIStrings.PathAxisUsedTwice;
                default: return null;
            }
        }

        private bool CanAdd()
        {
            // Add dereferences project without checking it, so this guard keeps Add from running
            // without a project; project is readonly, so the answer never changes.
            return project != null;
        }

        private void Add()
        {
            // NextName runs before the group is added, so the new name differs from every existing
            // group's name.
            var group = AxisGroup.CreateDefault(project, NextName());

            project.AxisGroups.Add(group);
            RaisePropertyChanged("HasGroups");
            RaisePropertyChanged("HasNoGroups");
            // Assigning through the property raises the selection notifications and refreshes
            // RemoveCommand.
            Selected = group;
        }

        private bool CanRemove()
        {
            return selected != null;
        }

        private void Remove()
        {
            if (selected == null)
            {
                return;
            }

            // The index is read before removal so a neighbour can be selected: removing index 2 of
            // three groups leaves two, and Math.Min(2, 1) selects the new last one. Removing index
            // 0 selects the group that moved into slot 0.
            var index = project.AxisGroups.IndexOf(selected);

            project.AxisGroups.Remove(selected);
            RaisePropertyChanged("HasGroups");
            RaisePropertyChanged("HasNoGroups");
            Selected = project.AxisGroups.Count == 0
                ? null
                : project.AxisGroups[Math.Min(index, project.AxisGroups.Count - 1)];
        }

        private void Done()
        {
            if (done != null)
            {
                done();
            }
        }

        public string NextName()
        {
            // Counts up from 1 until the formatted name is unused, so gaps are filled first: with
            // names 1 and 3 taken it returns name 2. string.Equals compares ordinally and
            // case-sensitively.
            var number = 1;

            while (project != null && project.AxisGroups.Any(
                g => string.Equals(g.Name, string.Format(UIStrings.PathSetupDefaultName, number))))
            {
                number++;
            }

            return string.Format(UIStrings.PathSetupDefaultName, number);
        }

        private void SetAxis(Guid id, int slot)
        {
            if (selected == null)
            {
                return;
            }

            if (slot == 0)
            {
                selected.XAxisId = id;
            }
            else if (slot == 1)
            {
                selected.YAxisId = id;
            }
            else
            {
                selected.ZAxisId = id;
            }

            // After any axis change, SameScale is reset from whether the units of the group's axes
            // match, replacing the user's choice. Ids with no matching project axis reach
            // UnitsMatch as null.
            selected.SameScale = AxisGroup.UnitsMatch(selected.AxisIds.Select(FindAxis));

            RaiseSelectedChanged();
        }

        private Axis FindAxis(Guid id)
        {
            if (project == null)
            {
                return null;
            }

            // Returns null when no axis has the id.
            return project.Axes.FirstOrDefault(a => a.Id == id);
        }

        private void SetReversed(int slot, bool reversed)
        {
            if (selected == null)
            {
                return;
            }

            if (slot == 0)
            {
                selected.XReversed = reversed;
            }
            else if (slot == 1)
            {
                selected.YReversed = reversed;
            }
            else
            {
                selected.ZReversed = reversed;
            }

            // Only the three direction flags are announced again.
            RaiseDirections();
        }

        private void RaiseDirections()
        {
            foreach (var name in new[] { "XInverted", "YInverted", "ZInverted" })
            {
                RaisePropertyChanged(name);
            }
        }

        /// <summary>
        /// Announces again every property read from the selected group; a new property backed by
        /// the selection must be added to this list, or the view keeps its old value.
        /// </summary>
        private void RaiseSelectedChanged()
        {
            foreach (var name in new[]
            {
                "HasSelected", "Name", "XAxisId", "YAxisId", "ZAxisId", "Is3D", "SameScale", "StateText"
            })
            {
                RaisePropertyChanged(name);
            }

            RaiseDirections();
        }
    }
}
