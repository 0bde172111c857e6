/*
 * Tests saving, opening and refusing project files through DataService, the unsaved-changes check,
 * and the axis, show, recent-project and group commands. xUnit makes a new instance for every
 * test, so each test gets its own temporary folder under a fresh Guid, and Dispose deletes that
 * folder with all its files. Unsaved compares the memento the Caretaker singleton keeps for a
 * project with one made now, which is how these tests tell whether a project differs from its last
 * save or load.
 */
using System;
using System.IO;
using System.Linq;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // The project files through DataService: save, open, refuse, unsaved changes, and the axis and show commands.
    public class ProjectFileTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "contours-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static DataService Service()
        {
            return new DataService(new DataContractSerializationService());
        }

        /// <summary>
        /// The Caretaker keeps a memento per project id; the project counts as unsaved when a
        /// memento of it made now is not Equal to the kept one.
        /// </summary>
        private static bool Unsaved(Project project)
        {
            return !((ProjectMemento)Caretaker.Instance.GetMemento(project.Id)).Equals(new ProjectMemento(project));
        }

        /// <summary>
        /// Writes a take between BeginUpdate and EndUpdate with a 20 ms interval and speeds derived
        /// from the positions.
        /// </summary>
        private static void Take(Profile profile, params double[] values)
        {
            RecordedSample take = profile.RecordedSample;
            take.BeginUpdate();
            take.Interval = 20;
            take.YValues = values.ToList();
            take.SetSpeedFromPosition();
            take.EndUpdate();
        }

        [Fact]
        public void AProjectSavedLoadsBackEqual()
        {
            DataService data = Service();
            Project project = data.SelectedProject;
            data.AxisNew();
            data.AxisNew();
            project.Axes[1].AxisProperties.UnitName = "mm";
            Show show = new Show(project, "Show 1");
            project.Shows.Add(show);
            Take(show.Profiles[0], 0, 10.5, 20.25, 15);
            Take(show.Profiles[1], -1, 1);
            project.AxisGroups.Add(AxisGroup.CreateDefault(project, "Path 1"));
            // A joint bound to the first axis makes sure the model rig goes through the file as
            // well.
            project.ModelRig.Joints.Add(new RigJoint("elbow") { AxisId = project.Axes[0].Id });
            string file = Path.Combine(folder, "show.cntp");

            string error;
            // error is the assertion message, so a failed save or load shows its reason.
            Assert.True(data.ProjectSave(file, out error), error);
            DataService other = Service();
            Assert.True(other.ProjectLoad(file, out error), error);

            Project loaded = other.SelectedProject;
            // Equal mementos mean the project came back whole; the loaded project counts as saved,
            // and its profiles point at the loaded axis and show objects.
            Assert.Equal(project.CreateMemento(), loaded.CreateMemento());
            Assert.False(Unsaved(loaded));
            Profile profile = loaded.Shows[0].Profiles[0];
            Assert.Same(loaded.Axes[0], profile.Axis);
            Assert.Same(loaded.Shows[0], profile.AssociatedShow);
            // Speeds are position steps per second at the 20 ms interval, first point 0: 10.5/0.02
            // = 525, (20.25 - 10.5)/0.02 = 487.5, (15 - 20.25)/0.02 = -262.5.
            Assert.Equal(new[] { 0, 525, 487.5, -262.5 }, profile.RecordedSample.Speed.YValues);
            Assert.False(loaded.Axes[0].ColourMissing);
            Assert.Equal(AxisGroupState.Ready, loaded.AxisGroups[0].State);
        }

        [Fact]
        public void ABrokenOrForeignFileIsRefusedWithWhy()
        {
            DataService data = Service();
            Project before = data.SelectedProject;
            // Text that is not XML, XML with another root and an empty file are each refused with
            // a reason, and the project selected before stays selected.
            foreach (string text in new[] { "not a project", "<?xml version=\"1.0\"?><Other/>", "" })
            {
                string file = Path.Combine(folder, "bad.cntp");
                File.WriteAllText(file, text);
                string error;
                Assert.False(data.ProjectLoad(file, out error));
                Assert.False(string.IsNullOrWhiteSpace(error));
                Assert.Same(before, data.SelectedProject);
            }
            string missing;
            // A file that does not exist is refused with a reason as well.
            Assert.False(data.ProjectLoad(Path.Combine(folder, "none.cntp"), out missing));
            Assert.False(string.IsNullOrWhiteSpace(missing));
        }

        [Fact]
        public void ChangesAreUnsavedOnlyAfterAnEditUntilSaved()
        {
            DataService data = Service();
            // A new project starts equal to its kept memento, so it reads as unsaved only after
            // the axis, show and take are added.
            data.ProjectNew();
            Project project = data.SelectedProject;
            Assert.False(Unsaved(project));
            data.AxisNew();
            Show show = new Show(project, "Show 1");
            project.Shows.Add(show);
            Take(show.Profiles[0], 1, 2, 3);
            Assert.True(Unsaved(project));

            string error;
            Assert.True(data.ProjectSave(Path.Combine(folder, "a.cntp"), out error), error);
            Assert.False(Unsaved(project));
            // Renaming and renaming back reads as saved again, because the check compares contents
            // rather than keeping a changed flag.
            project.Axes[0].Name = "Jaw";
            Assert.True(Unsaved(project));
            project.Axes[0].Name = "Axis 1";
            Assert.False(Unsaved(project));
            // A single value changed inside the take's list is caught too.
            show.Profiles[0].RecordedSample.YValues[1] = 2.5;
            Assert.True(Unsaved(project));

            // A backup save returns a value but does not count as saving: the project stays
            // unsaved.
            Assert.NotNull(data.ProjectSaveBackup(Path.Combine(folder, "a.cntp")));
            Assert.True(Unsaved(project));
        }

        [Fact]
        public void AxisDuplicateCopiesPropertiesUnderANewId()
        {
            DataService data = Service();
            Project project = data.SelectedProject;
            project.Shows.Add(new Show(project, "Show 1"));
            data.AxisNew();
            data.AxisNew();
            Axis original = project.Axes[0];
            original.AxisProperties.UnitName = "mm";
            original.AxisProperties.UnitAmount = 5;
            original.AxisProperties.ResolutionK37 = 30;
            original.AxisHomingParameters.K46HomingMethod = 2;
            original.Description = "jaw";
            data.SelectedAxis = original;

            // AxisDuplicate copies the selected axis, puts the copy right after the original at
            // index 1 and selects it.
            data.AxisDuplicate();

            Axis copy = data.SelectedAxis;
            Assert.Equal(3, project.Axes.Count);
            Assert.Same(copy, project.Axes[1]);
            Assert.NotEqual(original.Id, copy.Id);
            // The copy has its own properties object with equal values, its homing settings and
            // description carried over, a new name and a colour, and a profile in the existing
            // show.
            Assert.NotSame(original.AxisProperties, copy.AxisProperties);
            Assert.Equal(original.AxisProperties.PositionMultiple, copy.AxisProperties.PositionMultiple);
            Assert.Equal(30, copy.AxisProperties.ResolutionK37);
            Assert.True(copy.AxisHomingParameters.HomeToSensor);
            Assert.Equal("jaw", copy.Description);
            Assert.NotEqual(original.Name, copy.Name);
            Assert.False(copy.ColourMissing);
            Assert.Contains(project.Shows[0].Profiles, p => p.AxisId == copy.Id);

            // AxisDelete removes the selected copy, and its profile goes from the show with it.
            data.AxisDelete();
            Assert.Equal(2, project.Axes.Count);
            Assert.DoesNotContain(project.Shows[0].Profiles, p => p.AxisId == copy.Id);
        }

        [Fact]
        public void AShowsPickedMediaIsSavedRelativeToTheProjectAndFoundWhenBothAreMoved()
        {
            string before = Path.Combine(folder, "before"), after = Path.Combine(folder, "after");
            string shows = Directory.CreateDirectory(Path.Combine(before, "shows")).FullName;
            string picked = Path.Combine(Directory.CreateDirectory(Path.Combine(before, "media")).FullName, "song.mp3");
            File.WriteAllText(picked, "");
            DataService data = Service();
            Show show = new Show(data.SelectedProject, "Show 1");
            data.SelectedProject.Shows.Add(show);
            // The media path is kept relative to the folder the project is saved in, so moving
            // both folders together still finds the file.
            show.MediaLocation = MediaPaths.MakeRelative(picked, shows);
            string error;
            Assert.True(data.ProjectSave(Path.Combine(shows, "a.cntp"), out error), error);

            Directory.Move(before, after);
            DataService other = Service();
            Assert.True(other.ProjectLoad(Path.Combine(after, "shows", "a.cntp"), out error), error);
            string moved = Path.Combine(after, "shows");
            // After the move, Resolve, with File.Exists to test candidates, finds the song under
            // the new root.
            Assert.Equal(Path.Combine(after, "media", "song.mp3"), MediaPaths.Resolve(other.SelectedProject.Shows[0].MediaLocation, moved, File.Exists));
        }

        [Fact]
        public void ANewShowTakesTheFirstFreeNumberAndIsChosenAndAShowInUseIsNotDeleted()
        {
            DataService data = Service();
            Project project = data.SelectedProject;
            data.AxisNew();
            project.Shows.Add(new Show(project, "Show 1"));
            project.Shows.Add(new Show(project, "Show 3"));

            // With Show 1 and Show 3 present, ShowNew takes the first free number, 2, adds the
            // show at index 2 and selects it, with one profile for the one axis.
            data.ShowNew();
            Show made = data.SelectedShow;
            Assert.Equal("Show 2", made.Name);
            Assert.Same(made, project.Shows[2]);
            Assert.Single(made.Profiles);
            Assert.True(CyreNia.Generate.VersionWriter.IsDefaultName(made.Name));

            // Not while a take is recorded; then it goes, with its why told.
            string error;
            // While the mode is Record the delete is refused with its reason and the show stays;
            // back in Create mode it goes.
            data.CreateMode = CreateModes.Record;
            Assert.False(data.ShowDelete(made, out error));
            Assert.StartsWith("Unable to delete show because", error);
            Assert.Contains(made, project.Shows);
            data.CreateMode = CreateModes.Create;
            Assert.True(data.ShowDelete(made, out error), error);
            Assert.DoesNotContain(made, project.Shows);
        }

        [Fact]
        public void RecentProjectsAreKeptNewestFirstAndOnceEach()
        {
            DataService data = Service();
            string first = Path.Combine(folder, "a.cntp"), second = Path.Combine(folder, "b.cntp");
            data.AddRecentProject(first);
            data.AddRecentProject(second);
            // The first path added again in upper case moves to the front and replaces its older
            // entry, matched without regard to case, so it appears once; Reload rereads the stored
            // settings, so the check sees what was saved.
            data.AddRecentProject(first.ToUpperInvariant());
            Settings.Default.Reload();
            Assert.Equal(new[] { first.ToUpperInvariant(), second }, Settings.Default.RecentProjects.Cast<string>().Take(2));
            Assert.Single(Settings.Default.RecentProjects.Cast<string>(), f => string.Equals(f, first, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void ANewGroupIsNamedAfterTheGroupsAlreadyThere()
        {
            Project project = Service().SelectedProject;
            project.AxisGroups.Add(AxisGroup.CreateDefault(project, string.Format(Localization.UIStrings.PathSetupDefaultName, 1)));
            // With one group named from the default name with 1, NextName gives Group 2.
            Assert.Equal("Group 2", new AxisGroupsViewModel(project, null).NextName());
        }
    }
}
