using System;

namespace CyreNia
{
    /// <summary>
    /// A game controller found to record with: the device's instance and its name.
    /// </summary>
    public sealed class JoystickInfo
    {
        /// <summary>No controller.</summary>
        public static readonly JoystickInfo None = new JoystickInfo(Guid.Empty, string.Empty);

        public JoystickInfo(Guid instanceGuid, string name)
        {
            InstanceGuid = instanceGuid;
            Name = name ?? string.Empty;
        }

        /// <summary>The device's instance, or <see cref="Guid.Empty"/> for none.</summary>
        public Guid InstanceGuid { get; private set; }

        /// <summary>The name the device goes by.</summary>
        public string Name { get; private set; }
    }
}
