/*
 * Declares the app's shared contracts: enums for theme, units, shapes, path display and the
 * outcomes of motor operations, plus three interfaces. IAxisTrack samples a value at a time in
 * milliseconds. IMotorLink covers one motor connection: sending text lines and raising events for
 * lines in and out, reporting streaming and loss, updating firmware with progress, cancellation
 * and a log callback, uploading shows with a transmit percentage, and reading resolution.
 * ISplashView shows a status text and can hand the foreground to another window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Communication;

namespace CyreNia
{
    public enum AppThemeChoice
    {
        Dark,
        Light
    }

    public interface IAxisTrack
    {
        int LengthMs { get; }

        /// <summary>
        /// Takes a time in whole milliseconds; LengthMs gives the track's length in the same unit.
        /// </summary>
        double ValueAt(int ms);
    }

    public interface IMotorLink
    {
        bool IsConnected { get; }
        bool IsStreaming { get; }

        event EventHandler StreamingChanged;

        void AskProgram();
        void Write(string text);
        void WriteDelay(string text, int delayMs);

        event EventHandler<MotorLineEventArgs> LineReceived;
        event EventHandler<MotorLineEventArgs> LineSent;
        event EventHandler Lost;

        string FirmwareVersion { get; }
        int HardwareVersion { get; }
        bool InFlashModule { get; }
        bool CanTakeFirmware { get; }
        bool UpdatingFirmware { get; }

        event EventHandler FirmwareChanged;

        /// <summary>
        /// Progress arrives through the IProgress callback and text lines through log; the task's
        /// result reports how the load ended.
        /// </summary>
        Task<FirmwareLoadResult> UpdateFirmwareAsync(FirmwareFile file, IProgress<FirmwareLoadProgress> progress,
                                                     CancellationToken cancel, Action<string> log);

        /// <summary>
        /// Nullable, so it holds a third state beside true and false.
        /// </summary>
        bool? HasProgram { get; }
        int ShowRoom { get; }
        int TransmitPercent { get; }

        bool WriteShows(IList<MotorLoadSpline> splines);
        void CancelWrite();

        MotorResolution Resolution { get; }
        int SplineVersion { get; }
        int K27 { get; }

        void AskResolution();
    }

    public interface ISplashView
    {
        string Status { get; set; }

        void Show();
        void Close();
        string HandForegroundTo(IntPtr window);
    }

    public enum LeftOutKind
    {
        NotHandled,
        NotSolved,
        InsideRigid
    }

    public enum LiveSource
    {
        Record,
        Test
    }

    /// <summary>
    /// Point and V share the value 0, so they compare equal and converting 0 to text may give
    /// either name.
    /// </summary>
    public enum MateShape
    {
        Point = 0,
        V = 0,
        Line = 1,
        Circle = 2,
        Plane = 3,
        Cylinder = 4,
        Sphere = 5,
        Cone = 7
    }

    /// <summary>
    /// Numbering starts at 1, so default(ModelLengthUnit) is 0, which matches no named member.
    /// </summary>
    public enum ModelLengthUnit
    {
        Metres = 1,
        Millimetres = 2,
        Inches = 3,
        Feet = 4
    }

    public enum ModelUnits
    {
        Metres,
        Millimetres
    }

    public enum ModelUp
    {
        Y,
        Z
    }

    public enum MotorProgramOutcome
    {
        Saved,
        Sent,
        NoAnswer,
        NotSent,
        Lost,
        NotConnected
    }

    public enum MotorShowsOutcome
    {
        Sent,
        Refused,
        NotSent,
        Lost,
        Cancelled,
        NotConnected
    }

    public enum PathColourBy
    {
        Time,
        Speed
    }

    public enum PathSpan
    {
        Longest,
        Shortest
    }
}
