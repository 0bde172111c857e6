using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CyreNia.Generate;
using CyreNia.Model;

namespace CyreNia.Push {
    /// <summary>
    /// What PushService works on: the running Contours. Every member is read on Contours' window (inside
    /// <see cref="OnUi{T}"/>) except OnUi, ContoursVersion, AskToRun and Models.
    /// </summary>
    public interface IPushHost {
        /// <summary>Runs the work on Contours' window and waits for it; its exception is thrown here.</summary>
        T OnUi<T>(Func<T> work);

        string ContoursVersion { get; }

        /// <summary>The person at Contours lets Claude desktop send shows and models (Options, AI tab).</summary>
        bool Accepting { get; }

        /// <summary>The person at Contours lets Claude run shows on the motors (Options, AI tab).</summary>
        bool AcceptingRuns { get; }

        /// <summary>The open project; null when none is.</summary>
        Project Project { get; }

        /// <summary>The open project's file; null or empty when it was never saved.</summary>
        string ProjectFile { get; }

        bool HasUnsavedChanges { get; }

        /// <summary>What Contours is doing that a change must wait for (e.g. "a take is being recorded"); null when idle.</summary>
        string BusyReason { get; }

        /// <summary>Simulate is playing a show.</summary>
        bool Simulating { get; }

        /// <summary>What is playing, in words; null when nothing is.</summary>
        string Playing { get; }

        /// <summary>The position range of Contours' chart (its Options), low and high.</summary>
        Tuple<double, double> ChartRange { get; }

        /// <summary>The room in the axis's motor memory, in words.</summary>
        int RoomOf(Axis axis);

        /// <summary>The rigged model, as the show AI is told it; a task of null when there is none.</summary>
        Task<ShowModelInfo> ModelInfo();

        /// <summary>Writes into the project's shows while Contours' chart holds its drawing.</summary>
        void InChartUpdate(Action write);

        /// <summary>A show Claude added: selected in the Shows list, and the note shown.</summary>
        void Added(Show show, string note);

        /// <summary>Simulates the show from a time in seconds; null when it plays, else why not.</summary>
        string Simulate(Show show, double fromSeconds);

        /// <summary>Stops what is playing; what was stopped, or null when nothing was.</summary>
        string Stop();

        /// <summary>The axis's motor as it is now.</summary>
        PushMotor MotorOf(Axis axis);

        /// <summary>Asks the person at Contours whether to run: true Run, false Cancel, null when nobody answered within the bound.</summary>
        Task<bool?> AskToRun(string question, TimeSpan bound);

        /// <summary>Runs the show on the motors from fromMs, the away axes first moving to their starts; null when started, else why not.</summary>
        string StartRun(Show show, int fromMs, IList<RunAxis> playing);

        /// <summary>A new, empty project in place of the open one, asking nothing.</summary>
        void NewProject();

        /// <summary>Opens a project file, asking nothing; false with why when it can't.</summary>
        bool OpenProject(string file, out string why);

        /// <summary>Saves the project to a file, asking nothing; false with why when it can't.</summary>
        bool SaveProject(string file, out string why);

        /// <summary>Adds a new axis to the open project.</summary>
        void AddAxis(Axis axis);

        /// <summary>Shows the person at Contours a short note.</summary>
        void Notify(string text);

        /// <summary>Contours' Model window; null when there is none.</summary>
        IPushModelHost Models { get; }
    }
}
