/*
 * Holds a control type, an interval, a scroll window and the ids of ticked profiles;
 * SetProfileSelected adds or removes an id, and Clear resets everything.
 */
using System;
using System.Collections.Generic;

namespace CyreNia.ViewModel
{
    public class RecordSelections
    {
        /// <summary>
        /// A set, so ticking the same profile twice stores it once, and unticking an id that isn't
        /// there does nothing.
        /// </summary>
        readonly HashSet<Guid> selectedProfiles = new HashSet<Guid>();

        public string ControlType { get; set; }
        public double Interval { get; set; }
        public double ScrollWindow { get; set; }
        public bool IsProfileSelected(Guid profileId) {
            return selectedProfiles.Contains(profileId);
        }

        public void SetProfileSelected(Guid profileId, bool isSelected) {
            if (isSelected) {
                selectedProfiles.Add(profileId);
            } else {
                selectedProfiles.Remove(profileId);
            }
        }

        /// <summary>
        /// RecordViewModel reads a zero interval or scroll window as unset and uses its settings
        /// defaults instead.
        /// </summary>
        public void Clear() {
            ControlType = null;
            Interval = 0;
            ScrollWindow = 0;
            selectedProfiles.Clear();
        }
    }
}
