namespace CyreNia.ViewModel
{
    /// <summary>Where one part of a motor's load (its program, or its shows) stands.</summary>
    public enum MotorLoadPartState
    {
        /// <summary>Not loaded this time.</summary>
        Off,
        /// <summary>Will be loaded, as its text says.</summary>
        Plan,
        /// <summary>Not loaded, with something worth knowing.</summary>
        Note,
        /// <summary>Cannot be loaded, as its text says.</summary>
        Problem,
        Waiting,
        Going,
        Done,
        Failed
    }
}
