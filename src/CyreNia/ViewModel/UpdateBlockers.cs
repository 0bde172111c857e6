using System.IO;
using System.Linq;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    // The reasons an update can't be installed, kept as a pure function of a few
    // answers. Each names what would have to happen next.
    public static class UpdateBlockers
    {
        // null when Contours is ready to stand down.
        public static string Why(IDataService data, bool firmwareBeingWritten, bool modelAiAsking, int otherContours)
        {
            if (data != null)
            {
                if (data.InRecord)
                {
                    return "Contours is recording: save or cancel the take first.";
                }
                if (data.InTestRun)
                {
                    return "A test is running: stop it first.";
                }
                if (data.InEdit)
                {
                    return "The point editor is open: save or cancel your edit first.";
                }
                var playing = data.SelectedProject == null ? null : data.SelectedProject.Axes.FirstOrDefault(a => a.Motor != null && a.Motor.SplineStreaming);
                if (playing != null)
                {
                    return "A show is playing on " + playing.Name + "'s motor: stop it first.";
                }
            }
            if (firmwareBeingWritten)
            {
                return "Firmware is being written to a motor: let it finish first.";
            }
            if (modelAiAsking)
            {
                return "The Model window's AI is working on a request: wait for it, or stop it, first.";
            }
            if (otherContours > 0)
            {
                return otherContours == 1
                    ? "Another Contours is open: close it first, so the update can replace its files."
                    : "Other copies of Contours are open: close them first, so the update can replace their files.";
            }
            return null;
        }

        // What to say when this copy can't install, and that the installer is
        // already sitting where Explorer opens.
        public static string NotInstalledText(string running, string installer)
        {
            return "This Contours (" + (running ?? "unknown") + ") wasn't installed by Contours Setup, so it can't install the update itself. "
                + "The installer is downloaded and checked: " + Path.GetFileName(installer) + ", shown in Explorer. Run it to install the update.";
        }
    }
}
