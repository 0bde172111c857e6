using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.ChartManager;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Manages the entire test chart panel: which interval charts are currently in the
    /// 'profile', where they are displayed and which axis to use.
    /// </summary>
    public class TestChartManager : MyViewModelBase, IDisposable
    {
        #region Data

        private ChartManager chartManager;
        private Grid gridChart;
        private TestChart chartPosition;
        private TestChart chartSpeed;
        private TestChart chartTorque;
        /// <summary>
        /// Null means nothing is loaded. UnLoad, UpdateGrid and Dispose rely on this.
        /// </summary>
        private List<TestProfileViewModel> profiles;

        private RowDefinition rowPosition;
        private RowDefinition rowSpeed;
        private RowDefinition rowTorque;
        private bool isEmpty = true;

        #endregion


        #region Constructor

        public TestChartManager(IDataService dataService, IDialogService dialogService)
            : base(dataService, dialogService)
        {
            // Create the chart manager
            chartManager = new ChartManager();
            chartManager.Name = "chartManager";
            chartManager.MemoryGarbageCollecting = true;

            // Create the grid and charts
            CreateGrid();
            // CreateGrid must run first, because CreateCharts adds each chart to gridChart.
            CreateCharts();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets the grid that contains the three interval charts
        /// </summary>
        public Grid GridChart
        {
            get { return gridChart; }
            private set { Set<Grid>(ref gridChart, value); }
        }

        public bool IsEmpty
        {
            get { return isEmpty; }
            private set { Set(ref isEmpty, value); }
        }

        public TestChart ChartSpeed
        {
            get { return chartSpeed; }
            private set { Set(ref chartSpeed, value); }
        }

        public TestChart ChartTorque
        {
            get { return chartTorque; }
            private set { Set(ref chartTorque, value); }
        }

        /// <summary>
        /// Set the updating status of the charts
        /// </summary>
        public bool Updating
        {
            // Every method here sets this to true and then to false, and these pairs nest; for
            // example, Load calls UnLoad and UpdateGrid, which both toggle it.
            set
            {
                // Begin or end updating (but don't call UpdateGrid)
                if (value)
                {
                    chartPosition.BeginUpdates();
                    chartSpeed.BeginUpdates();
                    chartTorque.BeginUpdates();
                }
                else
                {
                    chartPosition.EndUpdates();
                    chartSpeed.EndUpdates();
                    chartTorque.EndUpdates();
                }
            }
        }

        #endregion


        #region Methods

        public void Start()
        {
            // Turn off anti-aliasing while running
            Updating = true;
            // Anti-aliasing is off while running. Stop always restores level 4, whatever the level
            // was before.
            chartPosition.Chart.ChartRenderOptions.AntiAliasLevel = 0;
            chartSpeed.Chart.ChartRenderOptions.AntiAliasLevel = 0;
            chartTorque.Chart.ChartRenderOptions.AntiAliasLevel = 0;
            Updating = false;
        }

        public void Stop()
        {
            // Restore anti-aliasing levels
            Updating = true;
            chartPosition.Chart.ChartRenderOptions.AntiAliasLevel = 4;
            chartSpeed.Chart.ChartRenderOptions.AntiAliasLevel = 4;
            chartTorque.Chart.ChartRenderOptions.AntiAliasLevel = 4;
            Updating = false;
        }

        /// <summary>
        /// Load the profile details into the chart
        /// </summary>
        public void Load(List<TestProfileViewModel> profiles, Show show)
        {
            Updating = true;

            // Check whether we already have a profile loaded
            if (this.profiles != null)
            {
                // The previous profiles are unloaded first, so their handlers and axes are gone
                // before the new list replaces them.
                UnLoad();
            }

            // Store the list of interval profiles
            this.profiles = profiles;

            // Display any selected segments
            if (this.profiles != null)
            {
                foreach (TestProfileViewModel profile in this.profiles)
                {
                    // Only enabled and selected profiles get axes now. Every profile gets the
                    // handlers, so selecting one later adds it.
                    if (profile.IsEnabled && profile.IsSelected)
                    {
                        AddProfile(profile);
                    }

                    // Also listen for changes of the selected status
                    profile.OnSelectedChanged += Profile_OnSelectedChanged;
                    profile.OnSegmentVisibilityChanged += Profile_OnSegmentVisibilityChanged;
                }
            }

            // Set the x-axis range of the charts
            if (show != null)
            {
                // The position chart takes 0..MaxX, and the other two copy its range so all three
                // stay aligned. With a null show, the earlier range is kept.
                chartPosition.Chart.ViewXY.XAxes[0].SetRange(0, show.MaxX);
                chartTorque.Chart.ViewXY.XAxes[0].SetRange(chartPosition.Chart.ViewXY.XAxes[0].Minimum, chartPosition.Chart.ViewXY.XAxes[0].Maximum);
                chartSpeed.Chart.ViewXY.XAxes[0].SetRange(chartPosition.Chart.ViewXY.XAxes[0].Minimum, chartPosition.Chart.ViewXY.XAxes[0].Maximum);
            }

            // Visibility of grid items
            UpdateGrid();

            Updating = false;
        }

        /// <summary>
        /// Reset the chart back to nothing
        /// </summary>
        public void UnLoad()
        {
            Updating = true;

            // Clear the chart
            if (this.profiles != null)
            {
                foreach (TestProfileViewModel profile in this.profiles)
                {
                    // Stop listening for changes
                    profile.OnSelectedChanged -= Profile_OnSelectedChanged;
                    // Handlers are removed so old profiles cannot change this manager after a
                    // reload.
                    profile.OnSegmentVisibilityChanged -= Profile_OnSegmentVisibilityChanged;

                    // Remove segments
                    chartPosition.RemoveSegment(profile.SegmentPosition);
                    chartSpeed.RemoveSegment(profile.SegmentSpeed);
                    chartTorque.RemoveSegment(profile.SegmentTorque);
                    // Clearing the references lets UpdateGrid treat these segments as absent and
                    // lets AddProfile create new ones.
                    profile.SegmentPosition = null;
                    profile.SegmentSpeed = null;
                    profile.SegmentTorque = null;
                }

                // Visibility of grid items
                UpdateGrid();
            }
            // The rows are updated while the list is still set. Clearing it afterwards makes the
            // panel empty.
            this.profiles = null;
            IsEmpty = true;

            Updating = false;
        }

        /// <summary>
        /// A segment's visible property has changed, update it on the chart
        /// </summary>
        void Profile_OnSegmentVisibilityChanged(object sender, EventArgs e)
        {
            // Show the grid row if any visible
            UpdateGrid();
        }

        /// <summary>
        /// A segment's selected status has changed, show/hide it on the chart and update order of colours
        /// </summary>
        void Profile_OnSelectedChanged(object sender, EventArgs args)
        {
            TestProfileViewModel profile = sender as TestProfileViewModel;
            if (profile == null)
            {
                return;
            }

            Updating = true;
            // A profile that is selected but disabled is removed, the same as a deselected one.
            if (profile.IsEnabled && profile.IsSelected)
            {
                // Add the profile to the three charts
                AddProfile(profile);
            }
            else
            {
                // Remove the profile from the three charts
                chartPosition.RemoveSegment(profile.SegmentPosition);
                chartSpeed.RemoveSegment(profile.SegmentSpeed);
                chartTorque.RemoveSegment(profile.SegmentTorque);
                profile.SegmentPosition = null;
                profile.SegmentSpeed = null;
                profile.SegmentTorque = null;
            }

            // Display grid items appropriately
            UpdateGrid();
            Updating = false;
        }

        /// <summary>
        /// Show the selected profiles on the charts
        /// </summary>
        private void AddProfile(TestProfileViewModel profile)
        {
            // Add the profile to the three charts
            AxisY axis = new AxisY(chartSpeed.View);
            // Speed and torque use fixed ranges from the settings, while position uses the
            // profile's own MinY..MaxY.
            axis.SetRange(Settings.Default.ChartMinSpeed, Settings.Default.ChartMaxSpeed);
            chartSpeed.AddSegment(axis);
            // The title and colour are set after AddSegment.
            axis.Title.Text = AxisTitles.Speed(profile.Profile.Axis);
            axis.Title.Color = profile.Profile.Axis.Color;
            profile.SegmentSpeed = axis;

            axis = new AxisY(chartPosition.View);
            axis.SetRange(profile.Profile.MinY, profile.Profile.MaxY);
            chartPosition.AddSegment(axis);
            profile.SegmentPosition = axis;

            axis = new AxisY(chartTorque.View);
            axis.SetRange(Settings.Default.ChartMinTorque, Settings.Default.ChartMaxTorque);
            chartTorque.AddSegment(axis);
            profile.SegmentTorque = axis;
        }

        /// <summary>
        /// Position row items by hiding or showing them as necessary
        /// </summary>
        private void UpdateGrid()
        {
            // With nothing loaded, the rows keep their last visibility and only IsEmpty changes.
            if (profiles == null)
            {
                IsEmpty = true;
                return;
            }

            Updating = true;

            // Position profile
            bool show = profiles.FirstOrDefault(x => x.SegmentPosition != null && x.SegmentPosition.Visible) != null;
            // Position has weight 2 and the others weight 1, matching CreateGrid. With all three
            // visible, position gets half the height (2 of 4 stars).
            DisplayRow(chartPosition, rowPosition, 2, show);

            // Speed profile
            show = profiles.FirstOrDefault(x => x.SegmentSpeed != null && x.SegmentSpeed.Visible) != null;
            DisplayRow(chartSpeed, rowSpeed, 1, show);

            // Torque profile
            show = profiles.FirstOrDefault(x => x.SegmentTorque != null && x.SegmentTorque.Visible) != null;
            DisplayRow(chartTorque, rowTorque, 1, show);

            // Is chart panel empty after updating visibility
            IsEmpty = profiles.FirstOrDefault(x => x.SegmentPosition != null && x.SegmentPosition.Visible) == null
                && profiles.FirstOrDefault(x => x.SegmentSpeed != null && x.SegmentSpeed.Visible) == null
                && profiles.FirstOrDefault(x => x.SegmentTorque != null && x.SegmentTorque.Visible) == null;

            // Set segment index
            foreach (TestProfileViewModel profile in profiles)
            {
                // This runs for every profile, selected or not, after the rows have been updated.
                profile.SetSegmentIndexes();
            }

            Updating = false;
        }

        /// <summary>
        /// Show or hide the row for position, speed or torque
        /// </summary>
        private void DisplayRow(TestChart chart, RowDefinition row, int starsize, bool display)
        {
            // The chart and row change only when the visibility actually differs.
            if (chart.IsVisible != display)
            {
                Updating = true;
                chart.IsVisible = display;
                // A hidden row collapses to 0 pixels. A shown row takes its star weight again.
                row.Height = display ? new GridLength(starsize, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);

                Updating = false;
            }
        }

        /// <summary>
        /// Create the grid for holding the three interval charts
        /// </summary>
        private void CreateGrid()
        {
            // The three rows are added in the order position, speed, torque, so rows 0, 1 and 2
            // match the chart rows used in CreateCharts.
            gridChart = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // Create row definitions
            rowPosition = new RowDefinition()
            {
                Height = new GridLength(2, GridUnitType.Star),
            };
            rowSpeed = new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Star),
            };
            rowTorque = new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Star),
            };

            // Add rows to grid
            gridChart.RowDefinitions.Add(rowPosition);
            gridChart.RowDefinitions.Add(rowSpeed);
            gridChart.RowDefinitions.Add(rowTorque);
        }

        /// <summary>
        /// Create the interval position, speed and toque charts
        /// </summary>
        private void CreateCharts()
        {
            // Add chart for position
            chartPosition = new TestChart(chartManager)
            {
                Title = UIStrings.ChartTitlePosition
            };
            // This initial range of 0..ChartTime applies until Load sets one from show.MaxX.
            chartPosition.Chart.ViewXY.XAxes[0].SetRange(0, Settings.Default.ChartTime);
            // Row 0 is rowPosition because the rows were added in that order in CreateGrid.
            Grid.SetRow(chartPosition.Chart, 0);
            Grid.SetColumn(chartPosition.Chart, 0);
            gridChart.Children.Add(chartPosition.Chart);

            // Add chart for speed
            chartSpeed = new TestChart(chartManager)
            {
                Title = UIStrings.ChartTitleSpeed
            };
            chartSpeed.Chart.ViewXY.XAxes[0].SetRange(0, Settings.Default.ChartTime);
            Grid.SetRow(chartSpeed.Chart, 1);
            Grid.SetColumn(chartSpeed.Chart, 0);
            gridChart.Children.Add(chartSpeed.Chart);
            ChartSpeed = chartSpeed;

            // Add chart for torque
            chartTorque = new TestChart(chartManager)
            {
                Title = UIStrings.ChartTitleTorque
            };
            chartTorque.Chart.ViewXY.XAxes[0].SetRange(0, Settings.Default.ChartTime);
            Grid.SetRow(chartTorque.Chart, 2);
            Grid.SetColumn(chartTorque.Chart, 0);
            gridChart.Children.Add(chartTorque.Chart);
            ChartTorque = chartTorque;
        }

        public void Dispose()
        {
            // Finalisation is suppressed because all cleanup happens here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// UnLoad must run while the charts still exist, because it removes segments from them. The
        /// charts are disposed before the chart manager.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unload any details first
                UnLoad();

                // Clear the grid
                if (gridChart != null)
                {
                    // The charts are detached from the grid before they are disposed.
                    GridChart.Children.Clear();
                    GridChart = null;
                }

                // Clear the charts
                if (chartPosition != null)
                {
                    chartPosition.Dispose();
                    chartPosition = null;
                }
                if (chartSpeed != null)
                {
                    chartSpeed.Dispose();
                    chartSpeed = null;
                }
                if (chartTorque != null)
                {
                    chartTorque.Dispose();
                    chartTorque = null;
                }

                // Close the chart manager
                if (chartManager != null)
                {
                    // The manager's chart list is emptied before the manager itself is disposed.
                    chartManager.Charts.Clear();
                    chartManager.Dispose();
                    chartManager = null;
                }
            }
        }

        public override void Cleanup()
        {
            try
            {
                // If Dispose throws, base.Cleanup is skipped, and the exception is swallowed.
                Dispose();
                base.Cleanup();
            }
            catch (Exception)
            {
                // Ignore any errors
            }
        }

        #endregion

    }
}
