using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LightningChartLib.WPF.Charting;                      // RenderingSettings
using LightningChartLib.WPF.Charting.Axes;                 // AxisBase, Axis3DBase
using LightningChartLib.WPF.Charting.Series3D;             // PointLineSeries3D
using LightningChartLib.WPF.Charting.SeriesXY;             // FreeformPointLineSeries
using LightningChartLib.WPF.Charting.Views.View3D;         // View3D, Wall3D

namespace CyreNia.ViewModel
{
    /// <summary>
    /// A LightningChart that shows a deposition path, either in its 2D view
    /// (<see cref="LightningChartLib.WPF.Charting.Views.ViewXY.ViewXY"/>) or in its
    /// <see cref="View3D"/>, switched with ActiveView. Both views are built once.
    /// </summary>
    public sealed class PathChart : IPathChart, IDisposable
    {
        #region series

        // One set of series per view: the planned path, its marks, the start
        // and end markers, the live path and the measuring cursor.

        // -- 2D path (xy view half) ------------------------------------------
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries planned2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries dots2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries startRing2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries startHole2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries end2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries live2;
        private LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries cursor2;

        // -- 3D path (view3d half) -------------------------------------------
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D planned3;
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D dots3;
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D start3;
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D end3;
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D live3;
        private LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D cursor3;
        #endregion


        #region chart + state
        /// <summary>The chart's colours, taken from the current <see cref="ChartPalette"/>.</summary>
        private static Color LiveColour => ChartPalette.Current.PathLive;
        private static Color DotColour => ChartPalette.Current.PathDot;
        private static Color MarkerColour => ChartPalette.Current.PathMarker;
        private static Color HoleColour => ChartBase.GraphColour;
        private static Color WallColour => ChartPalette.Current.PathWall;
        private static Color BackgroundColour => ChartBase.PageColour;
        private static Color GraphColour => ChartBase.GraphColour;

        private static readonly Color CursorColour = Color.FromRgb(0xE0, 0x40, 0xFB);

        /// <summary>A click within this many pixels of the nearest point picks that point.</summary>
        private const double ClickTolerance = 12.0;

        private LightningChartLib.WPF.Charting.LightningChart chart;
        private PathData data;
        private PathStyle style;
        private PathCamera camera;

        /// <summary>The ARGB colour of each point of the shown path.</summary>
        private int[] colours = new int[0];

        /// <summary>Whether <see cref="camera"/> must be applied again on the next 3D fill.</summary>
        private bool cameraPending = true;

        /// <summary>A chart with the default rendering settings.</summary>
        public PathChart() : this(null) { }
        #endregion


        /// <summary>
        /// Builds every series once. Show clears and refills; no series is created on a timer.
        /// </summary>
        /// <param name="settings">The chart's rendering settings, or null for the defaults.</param>
        public PathChart(RenderingSettings settings)
        {
            // A null settings object uses the chart's own defaults.
            chart = settings != null
                ? new LightningChartLib.WPF.Charting.LightningChart(settings)
                : new LightningChartLib.WPF.Charting.LightningChart();
            chart.ChartName = "PathChart";


            // Batch all setup into one update, so nothing renders before both views are built.
            chart.BeginUpdate();
            chart.ChartRenderOptions.AntiAliasLevel = 4;                   //Smooths sample lines.  Clarity > default

            //Chart background and background gradient
            chart.ChartBackground.GradientFill = GradientFill.Solid;        //background gradient fill
            chart.ChartBackground.Color = BackgroundColour;						    //background color (page surface, from AppTheme)

            //Title on top of the chart
            chart.Title.Visible = false;
            chart.Title.Text = string.Empty;                        //title text

            Build2D();
            Build3D();

            chart.ActiveView = ActiveView.ViewXY;
            chart.EndUpdate();

            // handledEventsToo is true, so these handlers still run when the chart marks the mouse
            // events handled for its own zooming, panning or rotating.
            chart.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Chart_MouseLeftButtonUp), true);
            chart.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Chart_PreviewMouseLeftButtonDown), true);
            chart.SizeChanged += Chart_SizeChanged;
            AppTheme.Changed += AppTheme_Changed;
        }

        /// <summary>
        /// On a press in the 3D view, keeps the camera pose the user had.
        /// </summary>
        private void Chart_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This runs on the tunnelling preview, so the pose is kept before the chart's own
            // handling of the press starts moving the camera.
            if (chart != null && chart.ActiveView == ActiveView.View3D)
                Turntable.Keep(chart.View3D.Camera);
        }

        /// <summary>
        /// The chart has kept every colour it was given. Move these to the new theme.
        /// </summary>
        private void AppTheme_Changed(object sender, EventArgs e)
        {
            if (chart == null) return;

            // Restyle receives both palettes, the old and the new.
            var before = ChartPalette.Previous;
            var now = ChartPalette.Current;

            chart.BeginUpdate();
            chart.ChartBackground.Color = now.Page;

            // Every view, every axis, regardless of which one is showing
            var view = chart.ViewXY;
            view.GraphBackground.Color = now.Graph;
            ChartPalette.Restyle(view, before, now);
            foreach (var x in view.XAxes) ChartPalette.Restyle(x, before, now);
            foreach (var y in view.YAxes) ChartPalette.Restyle(y, before, now);

            // Live
            live2.LineStyle.Color = now.PathLive;
            Recolour(dots2, now.PathDot);
            Recolour(end2, now.PathMarker);
            Recolour(startRing2, now.PathMarker);
            Recolour(startHole2, now.Graph);

            // View 3D
            var v3 = chart.View3D;
            foreach (var axis in new Axis3DBase[] { v3.XAxisPrimary3D, v3.YAxisPrimary3D, v3.ZAxisPrimary3D })
                ChartPalette.Restyle(axis, before, now);

            foreach (var wall in new LightningChartLib.WPF.Charting.Views.View3D.WallBase[] {
                         v3.WallOnBack, v3.WallOnBottom, v3.WallOnLeft,
                         v3.WallOnRight, v3.WallOnFront, v3.WallOnTop })
            {
                wall.Material.DiffuseColor = now.PathWall;
                wall.Material.AmbientColor = now.PathWall;
            }

            live3.LineStyle.Color = now.PathLive;
            dots3.PointStyle.Shape2D.Color1 = now.PathDot;
            dots3.PointStyle.Shape2D.Color2 = now.PathDot;
            dots3.PointStyle.Shape2D.Color3 = now.PathDot;

            chart.EndUpdate();
        }

        private static void Recolour(LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries s, Color c)
        {
            s.PointStyle.Color1 = c; s.PointStyle.Color2 = c; s.PointStyle.Color3 = c;
        }

        /// <summary>The control to host.</summary>
        public FrameworkElement Element { get { return chart; } }

        /// <summary>The chart itself.</summary>
        public LightningChartLib.WPF.Charting.LightningChart Chart { get { return chart; } }

        /// <summary>A click in the 2D view, with the time of the nearest point in milliseconds.</summary>
        public event EventHandler<double> PathClicked;


        /// <summary>
        /// xy view half: the planned path, its marks, start and end markers, the live path and the cursor.
        /// </summary>
        private void Build2D()
        {
            var view = chart.ViewXY;
            view.LegendBoxes.Clear();

            //Chart Background and Background Gradient
            view.GraphBackground.GradientFill = GradientFill.Solid;        //graph background gradient fill
            view.GraphBackground.Color = GraphColour;						    //graph background color
            ChartPalette.Current.StyleView(view); //view XY


            var xAxis = view.XAxes[0];
            ChartPalette.Current.StyleAxis(xAxis);
            xAxis.ValueType = AxisValueType.Time;
            xAxis.ScrollMode = XAxisScrollMode.None;
            xAxis.Title.Visible = true;

            var yAxis = view.YAxes[0];
            ChartPalette.Current.StyleAxis(yAxis);
            yAxis.Title.Visible = true;

            // The planned path, coloured point by point; the markers draw on top of it.
            planned2 = Line2D(view, Colors.White, 2);
            planned2.CustomLinePointColoringAndShaping += Planned2_Coloring;
            live2 = Line2D(view, LiveColour, 2);
            dots2 = Points2D(view, Shape.Circle, 5, DotColour);
            end2 = Points2D(view, Shape.RotatedSquare, 16, MarkerColour);
            // The hole is smaller, in the graph colour and added after the ring, so the pair reads
            // as a hollow ring. AppTheme_Changed keeps the hole on the graph colour.
            startRing2 = Points2D(view, Shape.Circle, 13, MarkerColour);
            startHole2 = Points2D(view, Shape.Circle, 8, HoleColour);
            // The cursor's width equals the click radius, so a click can land up to twice the
            // cursor's width across from its centre.
            cursor2 = Points2D(view, Shape.Circle, ClickTolerance, CursorColour);
        }

        private static LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries Line2D(
            LightningChartLib.WPF.Charting.Views.ViewXY.ViewXY v, Color c, double width)
        {
            var s = new LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries(
                v, v.XAxes[0], v.YAxes[0])
            { PointsVisible = false, LineVisible = true, AllowUserInteraction = false };
            s.LineStyle.Color = c;
            s.LineStyle.Width = width;
            s.Title.Visible = false;
            v.FreeformPointLineSeries.Add(s);
            return s;
        }

        private static LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries Points2D(
            LightningChartLib.WPF.Charting.Views.ViewXY.ViewXY v,
            LightningChartLib.WPF.Charting.Shape shape, double size, Color c)
        {
            var s = new LightningChartLib.WPF.Charting.SeriesXY.FreeformPointLineSeries(
                v, v.XAxes[0], v.YAxes[0])
            { PointsVisible = true, LineVisible = false, AllowUserInteraction = false };
            s.PointStyle.Shape = shape;
            s.PointStyle.Width = size;
            s.PointStyle.Height = size;
            s.PointStyle.Color1 = c;
            s.PointStyle.Color2 = c;
            s.PointStyle.Color3 = c;
            s.PointStyle.GradientFill = GradientFillPoint.Solid;
            s.Title.Visible = false;
            v.FreeformPointLineSeries.Add(s);
            return s;
        }

        /// <summary>
        /// View 3D half: walls without grid strips in the wall colour (WallColour), the
        /// styled axes and the same series as the 2D half.
        /// </summary>
        private void Build3D()
        {
            var view = chart.View3D;
            view.LegendBox.Visible = false;
            // Autofit is off because Fill3D sets the axis ranges and dimensions itself.
            view.ZoomPanOptions.AutoFit = false;
            view.WallOnBack.GridStrips = WallGridStripXY.None;
            view.WallOnFront.GridStrips = WallGridStripXY.None;
            view.WallOnBottom.GridStrips = WallGridStripXZ.None;
            view.WallOnTop.GridStrips = WallGridStripXZ.None;
            view.WallOnLeft.GridStrips = WallGridStripYZ.None;
            view.WallOnRight.GridStrips = WallGridStripYZ.None;
            foreach (var w in new WallBase[] { view.WallOnBack, view.WallOnBottom, view.WallOnLeft,
                                       view.WallOnRight, view.WallOnFront, view.WallOnTop })
			{
                w.Material.DiffuseColor = WallColour;
                w.Material.AmbientColor = WallColour;
                w.Material.SpecularColor = Colors.Black;
			}

            ChartPalette.Current.StyleAxis(view.XAxisPrimary3D);
            ChartPalette.Current.StyleAxis(view.YAxisPrimary3D);
            ChartPalette.Current.StyleAxis(view.ZAxisPrimary3D);

            planned3 = Line3D(view, Colors.White);
            // Per-point colours are needed for the colours that Fill3D passes through ToColor.
            planned3.IndividualPointColors = true;
            planned3.MultiColorLine = true;
            live3 = Line3D(view, LiveColour);
            dots3 = FlatPoints3D(view, Shape.Circle, 5, DotColour);
            start3 = Points3D(view, PointShape3D.Cube, 3, MarkerColour);
            end3 = Points3D(view, PointShape3D.Sphere, 2.5, MarkerColour);
            cursor3 = Points3D(view, PointShape3D.Torus, 3, CursorColour);
        }

        private static LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D Line3D(
            LightningChartLib.WPF.Charting.Views.View3D.View3D v, Color c)
        {
            var s = new LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D(
                v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            { PointsVisible = false, LineVisible = true };
            s.LineStyle.Color = c;
            s.LineStyle.LineOptimization = LineOptimization.Normal;
            s.LineStyle.Width = 1;
            s.Title.Visible = false;
            v.PointLineSeries3D.Add(s);
            return s;
        }

        private static LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D FlatPoints3D(
            LightningChartLib.WPF.Charting.Views.View3D.View3D v,
            LightningChartLib.WPF.Charting.Shape shape, double size, Color c)
        {
            var s = new LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D(
                v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            { PointsVisible = true, LineVisible = false };
            s.PointStyle.ShapeType = ShapeType.Point2D;
            s.PointStyle.Shape2D.Shape = shape;
            s.PointStyle.Shape2D.Width = size;
            s.PointStyle.Shape2D.Height = size;
            s.PointStyle.Shape2D.Color1 = c;
            s.PointStyle.Shape2D.Color2 = c;
            s.PointStyle.Shape2D.Color3 = c;
            s.PointStyle.Shape2D.GradientFill = GradientFillPoint.Solid;
            s.Title.Visible = false;
            v.PointLineSeries3D.Add(s);
            return s;
        }

        private static LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D Points3D(
            LightningChartLib.WPF.Charting.Views.View3D.View3D v,
            LightningChartLib.WPF.Charting.PointShape3D shape, double size, Color c)
        {
            var s = new LightningChartLib.WPF.Charting.Series3D.PointLineSeries3D(
                v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            { PointsVisible = true, LineVisible = false, IndividualPointColors = true };
            s.PointStyle.ShapeType = ShapeType.Point3D;
            s.PointStyle.Shape3D = shape;
            s.PointStyle.Size3D.Width = size;
            s.PointStyle.Size3D.Height = size;
            s.PointStyle.Size3D.Depth = size;
            s.Title.Visible = false;
            v.PointLineSeries3D.Add(s);
            return s;
        }
        
        #region fill & draw
        /// <summary>
        /// Put a finished deposition on the 2D or the 3D view.
        /// </summary>
        public void Show(PathData planned, PathStyle pathStyle)
        {
            data = planned;
            // A null style falls back to the defaults, so later code never checks style for null.
            style = pathStyle ?? new PathStyle();

            // 3D paths get tint 0.5 and everything else 0.7. A faded path passes NaN window
            // bounds, so the time window plays no part, and its tint goes in a different argument
            // than in the windowed call.
            var tint = style.Is3D && planned != null && planned.Is3D ? 0.5 : 0.7;

            colours = style.Faded
                ? PathColors.For(planned, style.ColourBy, tint, double.NaN, double.NaN, 0)
                : PathColors.For(planned, style.ColourBy,
                                 0, style.WindowStartMs, style.WindowEndMs, tint);

            chart.BeginUpdate();
            try
            {
                ClearAll();
                // The return still runs the finally block, so an empty or null path leaves every
                // series cleared and the active view unchanged. Later code relies on Count being
                // at least 1.
                if (planned == null || planned.Count == 0) return;

                if (style.Is3D && planned.Is3D)
                {
                    // Coming into 3D from the 2D view reapplies the preset camera. A refill while
                    // already in 3D leaves the user's pose alone unless Fill3D finds new
                    // dimensions.
                    if (chart.ActiveView != ActiveView.View3D) cameraPending = true;
                    chart.ActiveView = ActiveView.View3D;
                    Fill3D();
                }
                else
                {
                    chart.ActiveView = ActiveView.ViewXY;
                    Fill2D();
                }
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Fills the 2D view: titles, ranges, aspect ratio, the path, its marks and markers.
        /// </summary>
        private void Fill2D()
        {
            var view = chart.ViewXY;
            var xAxis = view.XAxes[0];
            var yAxis = view.YAxes[0];

            xAxis.Title.Text = style.XTitle ?? string.Empty;
            yAxis.Title.Text = style.YTitle ?? string.Empty;
            xAxis.Reversed = style.XReversed;
            yAxis.Reversed = style.YReversed;

            double xMin, xMax, yMin, yMax;
            PathFrame.Range(data.MinX, data.MaxX, out xMin, out xMax);
            PathFrame.Range(data.MinY, data.MaxY, out yMin, out yMax);
            xAxis.SetRange(xMin, xMax);
            yAxis.SetRange(yMin, yMax);

            view.ZoomPanOptions.AspectRatioOptions.AspectRatio =
                style.SameScale ? ViewAspectRatio.Manual
                                : ViewAspectRatio.Off;
            // The ratio is set either way but only takes effect when AspectRatio is Manual.
            view.ZoomPanOptions.AspectRatioOptions.ManualAspectRatioWH = 1;

            var line = new LightningChartLib.WPF.Charting.SeriesPoint[data.Count];
            for (int i = 0; i < data.Count; i++)
                line[i] = new LightningChartLib.WPF.Charting.SeriesPoint(data.X[i], data.Y[i]);
            planned2.Points = line;

            // A dot at every mark interval.
            dots2.Points = data.MarksEvery(style.MarkIntervalMs)
                .Select(m => new LightningChartLib.WPF.Charting.SeriesPoint(m.X, m.Y))
                .ToArray();
            if (style.ShowStart)
            {
                // line[0] is the first plotted point, so the markers sit exactly on the path's
                // ends. Show has already returned on an empty path.
                startRing2.Points = new[] { line[0] };
                startHole2.Points = new[] { line[0] };
            }
            if (style.ShowEnd) end2.Points = new[] { line[data.Count - 1] };

            FitSameScale();
        }

        /// <summary>
        /// Sets the Y range so each unit takes the same space as an X unit.
        /// </summary>
        private void FitSameScale()
        {
            // Equal scale only applies in the 2D view with SameScale on, and only once a path has
            // been shown.
            if (data == null || style == null || !style.SameScale ||
                chart.ActiveView != ActiveView.ViewXY) return;

            var area = chart.ViewXY.GetMarginsRect(true);
            // Before layout the margins rect has no area. The Y range Fill2D set then stays until
            // a later resize.
            if (area.Width <= 0 || area.Height <= 0) return;

            double xMin, xMax, yMin, yMax;
            PathFrame.Range(data.MinX, data.MaxX, out xMin, out xMax);
            PathFrame.Range(data.MinY, data.MaxY, out yMin, out yMax);

            var span = PathFrame.SameScaleSpanY(xMax - xMin, yMax - yMin,
                                                area.Width, area.Height);
            // The Y range is recentred on the data's midpoint. With yMin 0, yMax 10 and a span of
            // 20, the axis runs from -5 to 15.
            var mid = (yMin + yMax) / 2;
            chart.ViewXY.YAxes[0].SetRange(mid - span / 2, mid + span / 2);
        }

        /// <summary>
        /// On resize, the 2D view keeps its equal scale and a flat 3D view refits its distance.
        /// </summary>
        private void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before the first Show there is nothing to refit.
            if (data == null) return;

            chart.BeginUpdate();
            if (chart.ActiveView == ActiveView.ViewXY)
                FitSameScale();
            else
            {
                FitFlatView();      
            }
            chart.EndUpdate();
        }

        private void Fill3D()
        {
            var view = chart.View3D;

            // The 3D view's Y axis is vertical, so it carries the path's Z.
            view.XAxisPrimary3D.Title.Text = style.XTitle ?? string.Empty;
            view.YAxisPrimary3D.Title.Text = style.ZTitle ?? string.Empty;
            view.ZAxisPrimary3D.Title.Text = style.YTitle ?? string.Empty;
            view.XAxisPrimary3D.Reversed = style.XReversed;
            view.YAxisPrimary3D.Reversed = style.ZReversed;
            view.ZAxisPrimary3D.Reversed = style.YReversed;

            double xMin, xMax, yMin, yMax, zMin, zMax;
            PathFrame.Range(data.MinX, data.MaxX, out xMin, out xMax);
            PathFrame.Range(data.MinY, data.MaxY, out yMin, out yMax);
            PathFrame.Range(data.MinZ, data.MaxZ, out zMin, out zMax);
            view.XAxisPrimary3D.SetRange(xMin, xMax);
            view.YAxisPrimary3D.SetRange(zMin, zMax);
            view.ZAxisPrimary3D.SetRange(yMin, yMax);


            double width, height, depth;
            PathFrame.Dimensions(xMax - xMin, yMax - yMin, zMax - zMin,
                                 style.SameScale, out width, out height, out depth);
            // New dimensions need the camera fitted again.
            bool fitted = width != view.Dimensions.Width ||
                          height != view.Dimensions.Height ||
                          depth != view.Dimensions.Depth;
            if (fitted) cameraPending = true;
            view.Dimensions.Width = width;
            view.Dimensions.Height = height;
            view.Dimensions.Depth = depth;

            var line = new LightningChartLib.WPF.Charting.SeriesPoint3D[data.Count];
            for (int i = 0; i < data.Count; i++)
                line[i] = Point3D(data.X[i], data.Y[i], data.Z[i], ToColor(colours[i]));
            planned3.Points = line;

            // A dot at every mark interval.
            dots3.Points = data.MarksEvery(style.MarkIntervalMs)
                .Select(m => Point3D(m.X, m.Y, m.Z, DotColour)).ToArray();
            if (style.ShowStart)
                start3.Points = new[] { Point3D(data.X[0], data.Y[0], data.Z[0], MarkerColour) };
            var last = data.Count - 1;
            if (style.ShowEnd)
                end3.Points = new[] { Point3D(data.X[last], data.Y[last], data.Z[last], MarkerColour) };

            if (cameraPending) ApplyCamera();
        }

        /// <summary>
        /// Orients the 3D camera for the chart's mode and hides the axis a flat view looks along.
        /// </summary>
        private void ApplyCamera()
        {
            // The flag is cleared first, so the next Fill3D does not reapply the camera unless
            // something sets it again.
            cameraPending = false;

            var view = chart.View3D;
            view.Camera.SetPredefinedCamera(PathFrame.PresetFor(camera));
            view.Camera.ViewDistance = camera == PathCamera.Default
                ? 180
                : FlatViewDistance();

            // The axis a flat view looks along carries nothing to read.
            view.XAxisPrimary3D.Visible = camera != PathCamera.Side;
            view.YAxisPrimary3D.Visible = camera != PathCamera.Top;
            view.ZAxisPrimary3D.Visible = camera != PathCamera.Front;
        }

        /// <summary>
        /// How far a camera looking down an axis must stand back so the plane it
        /// looks at fits the chart's viewport.
        /// </summary>
        private double FlatViewDistance()
        {
            var view = chart.View3D;

            double planeWidth, planeHeight;
            PathFrame.PlaneFor(camera,
                               view.Dimensions.Width, view.Dimensions.Height, view.Dimensions.Depth,
                               out planeWidth, out planeHeight);

            // Before the chart has been laid out it has no size; assume 1.4.
            double aspect = chart.ActualHeight > 0 ? chart.ActualWidth / chart.ActualHeight : 1.4;
            return PathFrame.FlatViewDistance(planeWidth, planeHeight, aspect,
                                              view.Camera.FieldOfViewAngle);
        }

        /// <summary>Refits the view distance of a flat 3D camera; the default camera is left alone.</summary>
        private void FitFlatView()
        {
            // The default camera uses a fixed view distance, so a resize does not move it.
            if (camera == PathCamera.Default) return;
            chart.View3D.Camera.ViewDistance = FlatViewDistance();
        }
        #endregion


        // The path's Z goes on the chart's vertical Y axis, its Y on the chart's Z.
        private static LightningChartLib.WPF.Charting.SeriesPoint3D Point3D(
            double x, double y, double z, Color c)
        {
            // SeriesPoint3D takes (x, z, y) here. Every 3D series must go through this helper so
            // the markers, the cursor and the live path land on the planned path, and Fill3D's
            // axis titles, ranges and Reversed flags follow the same swap.
            return new LightningChartLib.WPF.Charting.SeriesPoint3D(x, z, y, c);
        }

        private static Color ToColor(int argb)
        {
            return Color.FromArgb(PathColors.Alpha(argb), PathColors.Red(argb),
                                  PathColors.Green(argb), PathColors.Blue(argb));
        }


        /// <summary>
        /// Colours the planned 2D path point by point from <see cref="colours"/>
        /// (CustomLinePointColoringAndShaping).
        /// </summary>
        private void Planned2_Coloring(object sender,
            LightningChartLib.WPF.Charting.SeriesXY.CustomLinePointColoringAndShapingEventArgs e)
        {
            if (e.Colors == null || !e.CanModifyColors || colours.Length == 0) return;

            int count = e.Colors.Length;
            if (e.HasDataPointIndices && e.DataPointIndices != null)
            {
                // Only some points may be drawn; each one names its index in the data.
                var idx = e.DataPointIndices;
                // Both bounds are needed, because the index list may be shorter than the colour
                // buffer.
                for (int i = 0; i < count && i < idx.Length; i++)
                {
                    var s = idx[i];
                    // An index outside colours takes the last colour rather than throwing. The
                    // Length == 0 check above keeps colours[Length - 1] from reading index -1.
                    e.Colors[i] = s >= 0 && s < colours.Length ? colours[s] : colours[colours.Length - 1]; 
                }
            }
            else
                for (int i = 0; i < count; i++)
                    e.Colors[i] = colours[Math.Min(i, colours.Length - 1)];
        }


        // A click in the 2D view reports the time of the nearest path point.
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 2D only
            if (data == null || chart.ActiveView != ActiveView.ViewXY || PathClicked == null) return;

            var at = e.GetPosition(chart);

            // The nearest plotted point, measured in screen coordinates.
            var xAxis = chart.ViewXY.XAxes[0];
            var yAxis = chart.ViewXY.YAxes[0];
            int nearest = -1;
            // Squared distances avoid a square root, and only a point closer than ClickTolerance
            // pixels can win. A point 9 px right and 9 px down scores 81 + 81 = 162, above 144, so
            // it is not picked.
            var best = ClickTolerance * ClickTolerance;
            for (int i = 0; i < data.Count; i++)
            {
                var dx = Convert.ToDouble(xAxis.ValueToCoord(data.X[i], true)) - at.X;
                var dy = Convert.ToDouble(yAxis.ValueToCoord(data.Y[i], true)) - at.Y;
                var d = dx * dx + dy * dy;
                // The test is strict, so on a tie the earlier point in the data keeps the pick.
                if (d < best) { best = d; nearest = i; }
            }
            if (nearest >= 0) PathClicked(this, data.TimeMs[nearest]);
        }


        /// <summary>The measuring cursor, for whichever view is showing; null to take it away.
        /// </summary>
        public void ShowCursor(PathPoint? point)
        {
            chart.BeginUpdate();
            try
            {
                // Only taking the cursor away touches both views. Setting it touches only the
                // active view, so a cursor placed earlier in the other view stays there.
                if (point == null || data == null)
                {
                    cursor2.Clear();
                    cursor3.Clear();
                }
                else if (chart.ActiveView == ActiveView.View3D)
                    cursor3.Points = new[] { Point3D(point.Value.X, point.Value.Y, point.Value.Z, CursorColour) };
                else
                    cursor2.Points = new[] { new LightningChartLib.WPF.Charting.SeriesPoint(point.Value.X, point.Value.Y) };
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Takes the live deposition off the chart
        /// </summary>
        public void ClearLive()
        {
            chart.BeginUpdate();
            live2.Clear();
            live3.Clear();
            chart.EndUpdate();
        }

        /// <summary>
        /// Adds points to the live deposition in the view that is showing.
        /// </summary>
        public void AppendLive(IList<PathPoint> points)
        {
            if (points == null || points.Count == 0) return;

            chart.BeginUpdate();
            try
            {
                // Live points go only to the view showing now. A later switch does not carry them
                // over, but the next Show clears both live series.
                if (chart.ActiveView == ActiveView.ViewXY)
                    live2.AddPoints(points.Select(p => new LightningChartLib.WPF.Charting.SeriesPoint(p.X, p.Y)).ToArray(), false);
                else
                    live3.AddPoints(
                        points.Select(p => Point3D(p.X, p.Y, p.Z, LiveColour)).ToArray(), false);
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Sets the 3D camera without redrawing the path: at once in the 3D view,
        /// otherwise on the next 3D fill.
        /// </summary>
        public void SetCamera(PathCamera value)
        {
            camera = value;
            cameraPending = true;

            if (chart.ActiveView != ActiveView.View3D) return;     // 2D has no camera; Fill3D applies it
            chart.BeginUpdate();
            ApplyCamera();
            chart.EndUpdate();
        }

        /// <summary>Clears every series on both views: a freshly shown path must not be mixed
        /// with the one it replaces.
        /// </summary>
        private void ClearAll()
        {
            // The live path and the cursor are cleared as well, so a new Show starts with neither.
            var planar = new[] { planned2, dots2, startRing2, startHole2, end2, live2, cursor2 };
            foreach (var s in planar) s.Clear();

            var solid = new[] { planned3, dots3, start3, end3, live3, cursor3 };
            foreach (var s in solid) s.Clear();
        }

        #region cartesian with matchbox
        /// <summary>
        /// End the Chart
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (chart == null) return;

            AppTheme.Changed -= AppTheme_Changed;

            // RemoveHandler matches delegates by target and method, so a new delegate removes the
            // one added in the constructor.
            chart.RemoveHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Chart_MouseLeftButtonUp));
            chart.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Chart_PreviewMouseLeftButtonDown));
            chart.SizeChanged -= Chart_SizeChanged;
            // Detach before disposing the chart, while the series still exist.
            planned2.CustomLinePointColoringAndShaping -= Planned2_Coloring;
            chart.Dispose();
            chart = null;
        }
        #endregion
    }
}
