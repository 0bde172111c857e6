using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Communication;

namespace CyreNia.Services
{
    /// <summary>
    /// The app's seam to one motor, over its connection. A link is made fresh whenever one is
    /// wanted, so two links over the same motor are equal, and their events are the connection's.
    /// </summary>
    public sealed class MotorLink : IMotorLink
    {
        private readonly MotorConnection motor;
        private EventHandler streamingChanged;
        /// <summary>
        /// One owner per connection, held weakly so the entry goes with the connection. All links
        /// over a motor share the owner's handler list, so a handler added through one link can be
        /// removed through an equal one.
        /// </summary>
        private static readonly ConditionalWeakTable<MotorConnection, MotorLink> streamingOwners =
            new ConditionalWeakTable<MotorConnection, MotorLink>();

        public MotorLink(MotorConnection motor)
        {
            if (motor == null)
            {
                throw new ArgumentNullException("motor");
            }
            this.motor = motor;
        }

        public bool IsConnected { get { return motor.IsConnected; } }

        public bool IsStreaming { get { return motor.SplineStreaming; } }

        public event EventHandler StreamingChanged
        {
            add
            {
                // The first link to subscribe becomes the owner. The motor's PropertyChanged is
                // hooked only when the owner's list goes from empty to one.
                var owner = streamingOwners.GetValue(motor, m => this);
                if (owner.streamingChanged == null)
                {
                    motor.PropertyChanged += owner.Motor_PropertyChanged;
                }
                owner.streamingChanged += value;
            }
            remove
            {
                var owner = streamingOwners.GetValue(motor, m => this);
                owner.streamingChanged -= value;
                // Unhooked when the last handler leaves, so the motor keeps no reference to the
                // owner while nothing listens.
                if (owner.streamingChanged == null)
                {
                    motor.PropertyChanged -= owner.Motor_PropertyChanged;
                }
            }
        }

        public event EventHandler<MotorLineEventArgs> LineReceived
        {
            add { motor.LineReceived += value; }
            remove { motor.LineReceived -= value; }
        }

        public event EventHandler<MotorLineEventArgs> LineSent
        {
            add { motor.LineSent += value; }
            remove { motor.LineSent -= value; }
        }

        public event EventHandler Lost
        {
            add { motor.Lost += value; }
            remove { motor.Lost -= value; }
        }

        public event EventHandler FirmwareChanged
        {
            add { motor.FirmwareChanged += value; }
            remove { motor.FirmwareChanged -= value; }
        }

        public string FirmwareVersion { get { return motor.FirmwareVersion; } }
        public int HardwareVersion { get { return motor.HardwareVersion; } }
        public bool InFlashModule { get { return motor.InFlashModule; } }
        public bool CanTakeFirmware { get { return motor.CanTakeFirmware; } }
        public bool UpdatingFirmware { get { return motor.UpdatingFirmware; } }
        public bool? HasProgram { get { return motor.HasProgram; } }
        public int ShowRoom { get { return motor.ShowRoom; } }
        public int TransmitPercent { get { return motor.TransmitPercent; } }
        public MotorResolution Resolution { get { return motor.Resolution; } }

        /// <summary>The motor's spline firmware generation, as its EEPROM type says.</summary>
        public int SplineVersion { get { return motor.EEP.eepType; } }

        /// <summary>The homing input register.</summary>
        public int K27 { get { return motor.K[27]; } }

        public void AskProgram()
        {
            motor.AskProgram();
        }

        public void AskResolution()
        {
            motor.AskResolution();
        }

        public void Write(string text)
        {
            motor.Write(text);
        }

        public void WriteDelay(string text, int delayMs)
        {
            motor.WriteDelay(text, delayMs);
        }

        public Task<FirmwareLoadResult> UpdateFirmwareAsync(FirmwareFile file, IProgress<FirmwareLoadProgress> progress,
                                                            CancellationToken cancel, Action<string> log)
        {
            return motor.UpdateFirmwareAsync(file, progress, cancel, log);
        }

        public bool WriteShows(IList<MotorLoadSpline> splines)
        {
            return motor.WriteShows(splines);
        }

        public void CancelWrite()
        {
            motor.CancelWrite();
        }

        public override bool Equals(object obj)
        {
            var other = obj as MotorLink;
            // Equal when over the same connection object, matching the hash code below, since
            // links are made fresh each time.
            return other != null && ReferenceEquals(other.motor, motor);
        }

        public override int GetHashCode()
        {
            return motor.GetHashCode();
        }

        private void Motor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var handler = streamingChanged;
            if (e.PropertyName == "SplineStreaming" && handler != null)
            {
                // The sender is the owner link, which may be a different but equal object from the
                // one the handler was added through.
                handler(this, EventArgs.Empty);
            }
        }
    }
}
