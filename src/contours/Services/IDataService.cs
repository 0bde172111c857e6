using System.ComponentModel;
using CoolMuscle.Joysticks;
using CyreNia.Model;
using CyreNia.ViewModel;

namespace CyreNia.Services
{
    /// <summary>
    /// The project being worked on and what is selected in it, the page the application is on and
    /// what it is doing there, the points being edited, and the game controller.
    /// </summary>
    public interface IDataService : INotifyPropertyChanged
    {
        /// <summary>The project being worked on.</summary>
        Project SelectedProject { get; }

        Show SelectedShow { get; set; }

        Profile SelectedProfile { get; set; }

        Axis SelectedAxis { get; set; }

        /// <summary>The page the main window is on.</summary>
        Modes Mode { get; set; }

        /// <summary>What the Create page is doing.</summary>
        CreateModes CreateMode { get; set; }

        /// <summary>What the Test page is doing.</summary>
        TestModes TestMode { get; set; }

        /// <summary>Whether a test run is going on.</summary>
        bool InTestRun { get; }

        /// <summary>Whether a looped test run waits to start its next pass.</summary>
        bool TestLoopPending { get; set; }

        /// <summary>Whether points are being edited.</summary>
        bool InEdit { get; set; }

        /// <summary>Whether a take is being recorded.</summary>
        bool InRecord { get; }

        /// <summary>Where in the show a run starts, in milliseconds.</summary>
        int StartTime { get; set; }

        /// <summary>The points of the take being edited.</summary>
        RecordedSelectedObservableCollection RecordedPoints { get; }

        /// <summary>The game controller.</summary>
        JoystickController Joystick { get; }

        /// <summary>The game controller found to record with.</summary>
        JoystickInfo JoystickInfo { get; set; }

        /// <summary>Whether a game controller was found.</summary>
        bool HasController { get; }

        /// <summary>The name of the game controller found.</summary>
        string JoystickName { get; }

        /// <summary>Where the show stands among the project's shows, or -1.</summary>
        int ShowIndex(Show show);

        /// <summary>Puts a show where another stands.</summary>
        void ShowMove(Show target, Show moved);

        /// <summary>Adds a show, named "Show" and the first number no show has, to the project and selects it.</summary>
        void ShowNew();

        /// <summary>Takes a show out of the project; false, with why, when it can't be.</summary>
        bool ShowDelete(Show show, out string error);

        /// <summary>Puts a project file at the top of the recent projects.</summary>
        void AddRecentProject(string fileName);

        /// <summary>Opens a project file; false, having said why, when it can't be.</summary>
        bool ProjectLoad(string fileName);

        /// <summary>Opens a project file; false, with why, when it can't be.</summary>
        bool ProjectLoad(string fileName, out string error);

        /// <summary>Starts a new, empty project.</summary>
        void ProjectNew();

        /// <summary>Saves the project to a file; false, having said why, when it can't be.</summary>
        bool ProjectSave(string fileName);

        /// <summary>Saves the project to a file; false, with why, when it can't be.</summary>
        bool ProjectSave(string fileName, out string error);

        /// <summary>Saves a copy of the project beside its file; the copy's path, or null when it can't be.</summary>
        string ProjectSaveBackup(string fileName);

        /// <summary>Adds a new axis to the project.</summary>
        void AxisNew();

        /// <summary>Adds a copy of the selected axis to the project.</summary>
        void AxisDuplicate();

        /// <summary>Takes the selected axis out of the project.</summary>
        void AxisDelete();

        /// <summary>Looks for the game controller again.</summary>
        void RefreshControllers();
    }
}
