using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyreNia.Model
{
    /// <summary>
    /// Something in the rig that motor axes drive: a joint or a mate.  Its
    /// value is `offset + scale × axis position`, with the further drives
    /// summed in.
    /// </summary>
    public interface IAxisDriven
    {
        Guid AxisId { get; set; }

        double Scale { get; set; }

        double Offset { get; set; }

        /// <summary>What the value stands for, in words; empty when none is given.</summary>
        string Meaning { get; }

        /// <summary>The further axes driving the value.</summary>
        ObservableCollection<RigDrive> Drives { get; }

        /// <summary>Every axis that can move the value, each once.</summary>
        IEnumerable<Guid> DriveAxes();
    }
}
