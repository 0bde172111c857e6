/*
 * Shows a posed model in a 3D chart as one mesh per part, with a transparent overlay canvas, a
 * corner axis reference and a hover label stacked over the chart in one grid. Show places every
 * part's vertices in a scaled chart frame and sizes the view; after that, Pose, the colouring
 * setters and the glyph methods change the placed meshes and overlays in place. Pointer input is
 * handled here rather than by the chart: clicks find parts by casting a pointer line through their
 * triangles, the wheel zooms about the point under the pointer, a left drag can move one rig
 * model, and resting over a part shows a name and an outline shell. Screen positions come from
 * projecting points through the hidden axisLine series and solving back from pixels. Fitting,
 * gizmo sizing and ghost strokes need a finished frame, so they wait for AfterRendering, and
 * outline shapes are built on a background thread into a cache that Clear invalidates by bumping a
 * generation counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Views.View3D;
using LightningChartLib.WPF.Charting.Series3D;
using MaterialDesignColors.ColorManipulation;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Owns the chart and the grid that hosts it; Dispose detaches the static AppTheme.Changed
    /// handler and disposes the chart, so it must be called when the view goes away.
    /// </summary>
    public sealed class ModelSceneChart : IDisposable
    {
        /// <summary>
        /// Colour that Paint tints highlighted parts toward and, on a dark background, the base of
        /// the plain hover outline; it is read from the theme on every use, so it follows theme
        /// changes.
        /// </summary>
        private static Color HighlightColour { get { return AppTheme.ShownPrimary; } }
        // The colour of targeted parts and of a hover outline shown as a target.
        internal static Color TargetColour { get { return AppTheme.ShownSecondary; } }
        /// <summary>
        /// The axis colour the glyph strokes were last drawn in, kept so Restyle can swap it for
        /// the current one; strokesRing and strokesAccent do the same for the ring and slide
        /// colours.
        /// </summary>
        private Color strokesAxisColour;
        /// <summary>
        /// Colour of joint-axis arrows, ball cross lines and the hidden axisLine series.
        /// </summary>
        private static Color AxisColour { get { return AppTheme.ShownPrimary; } }

        // The chosen background, otherwise the theme's page colour.
        private Color? customBackground;
        /// <summary>
        /// Also the colour faded parts blend toward and the base that the plane grid colour is
        /// mixed from.
        /// </summary>
        public Color BackgroundColour
        {
            get { return customBackground ?? ChartPalette.Current.Page; }
        }

        /// <summary>
        /// With a custom background, the palette is picked by whether that colour is light; without
        /// one, the theme's current palette is used.
        /// </summary>
        private ChartPalette Palette
        {
            get { return customBackground.HasValue ? ChartPalette.For(
                ColorAssist.IsLightColor(customBackground.Value), AppTheme.PrimaryColor) : ChartPalette.Current; }
        }

        // Ring and slide strokes are drawn in the palette's ring and accent colours; a
        // faded part recedes toward the background.
        private Color strokesRing;
        private Color strokesAccent;
        /// <summary>
        /// Ring and slide colours are read from the palette on each use, so they change when the
        /// background or theme does.
        /// </summary>
        private Color RingColour { get { return Palette.ModelRing; } }
        private Color FadeColour { get { return BackgroundColour; } }
        private Color SlideColour { get { return Palette.Accent; } }

        /// <summary>
        /// Largest pointer travel, in layout units, between press and release that still counts as
        /// a click; also how far the pointer may move before a shown hover label is hidden.
        /// </summary>
        private const double ClickSlop = 4;
        /// <summary>
        /// Dashed ghost stroke thickness in layout units, drawn at GhostOpacity.
        /// </summary>
        private const double GhostWidth = 2;
        private const double GhostOpacity = 0.8;
        /// <summary>
        /// Ghost arrowhead length and half width, in layout units.
        /// </summary>
        private const double HeadLength = 11;
        private const double HeadHalfWidth = 5;
        /// <summary>
        /// Target on-screen radius of gizmo tubes, in layout units, which GizmoRadius turns into
        /// millimetres for the current zoom.
        /// </summary>
        private const double GizmoRadiusPx = 2.6;
        /// <summary>
        /// Multipliers of the gizmo radius: ring strokes use a thinner tube and smaller heads than
        /// straight axis strokes.
        /// </summary>
        private const double RingTube = 0.6;
        private const double ConeLength = 7;
        private const double ConeRadius = 2.6;
        private const double RingConeLength = 4.5;
        private const double RingConeRadius = 1.8;
        /// <summary>
        /// Share of a faded part's colour that is kept; the other 70% comes from the background.
        /// </summary>
        private const double FadeKeep = 0.3;
        /// <summary>
        /// GreyOf maps luma 0..255 onto 70..190, so ground-grey parts never reach black or white.
        /// </summary>
        private const double GroundGreyBase = 70;
        private const double GroundGreySpread = 120;
        /// <summary>
        /// The grey level at which Tinted keeps the tint colour exactly; darker greys darken it and
        /// lighter ones brighten it.
        /// </summary>
        private const double TintMid = 160;
        /// <summary>
        /// Share of the chart's width or height the fitted box should fill.
        /// </summary>
        private const double FitFill = 0.85;

        public ModelSceneChart() : this(null)
        {
        }

        /// <summary>
        /// Builds the chart, hides its walls and axes, and adds the overlay layers and event
        /// wiring; settings, when given, go to the chart's constructor. The stroke colour fields
        /// start at the current colours so the first Restyle swaps from the right values.
        /// </summary>
        public ModelSceneChart(RenderingSettings settings)
        {
            strokesAxisColour = AxisColour;
            strokesRing = RingColour;
            strokesAccent = SlideColour;
            chart = settings != null ? new LightningChart(settings) : new LightningChart();
            chart.ChartName = "ModelChart";
            chart.BeginUpdate();
            chart.ChartRenderOptions.AntiAliasLevel = 4;
            chart.ChartBackground.GradientFill = GradientFill.Solid;
            chart.ChartBackground.Color = BackgroundColour;
            chart.Title.Visible = false;
            chart.Title.Text = string.Empty;
            chart.ActiveView = ActiveView.View3D;

            View3D v = chart.View3D;
            v.LegendBox.Visible = false;
            // Automatic fitting is off; FitTo and FitStep set the camera target and distance
            // themselves.
            v.ZoomPanOptions.AutoFit = false;
            // The camera can't come nearer than NearestView, the same bound the wheel and fitting
            // clamp to.
            v.Camera.MinimumViewDistance = NearestView;
            foreach (WallBase w in new WallBase[] { v.WallOnBack, v.WallOnBottom, v.WallOnLeft,
                v.WallOnRight, v.WallOnFront, v.WallOnTop })
            {
                w.Visible = false;
            }
            v.XAxisPrimary3D.Visible = false;
            v.YAxisPrimary3D.Visible = false;
            v.ZAxisPrimary3D.Visible = false;

            // An invisible series that every screen projection and value conversion in this class
            // goes through; it is given no points here and serves only as the axis binding for
            // ConvertSeriesPointsToScreenCoords and ConvertSeriesValueTo3DWorldCoord.
            axisLine = Line(v, AxisColour);
            chart.EndUpdate();

            // The overlay for ghost strokes shares the chart's grid cell and ignores hit testing,
            // so pointer input still reaches the chart; clipping keeps strokes projected outside
            // the chart from spilling over.
            overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            host = new Grid();
            host.Children.Add(chart);
            host.Children.Add(overlay);

            // The reference axes, drawn over the chart's top-right corner in
            // screen space so they track the view as it turns.
            referenceCanvas = new Canvas { Width = ReferenceSize, Height = ReferenceSize };

            // The eye above the arrows shows or hides the X, Y and Z planes.
            planesIcon = new MaterialDesignThemes.Wpf.PackIcon { Width = 16, Height = 16, Opacity = 0.7 };
            // A resource reference, so the eye icon follows theme foreground changes.
            planesIcon.SetResourceReference(Control.ForegroundProperty, "MaterialDesign.Brush.Foreground");
            planesEye = new Border
            {
                Child = planesIcon,
                Background = Brushes.Transparent,
                Padding = new Thickness(3, 2, 3, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand
            };
            planesEye.MouseEnter += (s, e) => planesIcon.Opacity = 1;
            planesEye.MouseLeave += (s, e) => planesIcon.Opacity = 0.7;
            planesEye.MouseLeftButtonUp += PlanesEye_MouseLeftButtonUp;

            // Sets the eye icon and tool tip to match planesShown before the box is first shown.
            ShowEye();

            StackPanel refStack = new StackPanel();
            refStack.Children.Add(planesEye);
            refStack.Children.Add(referenceCanvas);
            // Collapsed until Show places parts; Clear collapses it again.
            referenceBox = new ContentControl
            {
                Content = refStack,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12),
                Padding = new Thickness(2),
                Visibility = Visibility.Collapsed
            };
            referenceBox.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBox");
            host.Children.Add(referenceBox);

            // The hover name, shown over the chart.
            hoverText = new TextBlock { FontSize = 12 };
            hoverBox = new ContentControl
            {
                Content = hoverText,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(8, 3, 8, 3),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                RenderTransform = new TranslateTransform()
            };
            hoverBox.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBox");
            host.Children.Add(hoverBox);

            // Fires HoverRestMs after it is started; PointerMoved restarts it on every move, so
            // the label appears only once the pointer rests.
            hoverTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(HoverRestMs)
            };
            hoverTimer.Tick += HoverTimer_Tick;
            // Registered with handledEventsToo so hover and model drags still see moves the chart
            // itself marks handled.
            chart.AddHandler(UIElement.MouseMoveEvent,
                new System.Windows.Input.MouseEventHandler(Chart_MouseMove), handledEventsToo: true);
            chart.MouseLeave += Chart_MouseLeave;

            // The wheel and the double-click are handled here, not by the chart.
            v.ZoomPanOptions.DevicePrimaryButtonDoubleClickAction = DoubleClickAction3D.None;
            v.ZoomPanOptions.AllowWheelZoom = false;
            // Wheel zoom goes through ZoomAt, which zooms about the point under the pointer
            // instead of the chart's own zoom.
            chart.AddHandler(UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(Chart_PreviewMouseWheel), handledEventsToo: true);

            chart.AddHandler(Control.MouseDoubleClickEvent,
                new System.Windows.Input.MouseButtonEventHandler(Chart_MouseDoubleClick), handledEventsToo: true);

            // AfterRendering sets the rendered flag that most screen work waits for, then redraws
            // the reference and ghosts and drives gizmo resizing and pending fit passes.
            chart.AfterRendering += Chart_AfterRendering;

            // Left press and release drive clicks, picks and model drags; all four button handlers
            // are registered with handledEventsToo.
            chart.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(Chart_PreviewMouseLeftButtonDown), handledEventsToo: true);
            chart.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(Chart_PreviewMouseLeftButtonUp), handledEventsToo: true);

            chart.AddHandler(UIElement.PreviewMouseRightButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(Chart_PreviewMouseRightButtonDown), handledEventsToo: true);
            chart.AddHandler(UIElement.PreviewMouseRightButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(Chart_PreviewMouseRightButtonUp), handledEventsToo: true);

            // A lost capture ends a model drag.
            chart.LostMouseCapture += Chart_LostMouseCapture;

            // SizeChanged refits path cameras, CameraViewChanged forwards ViewChanged and
            // refreshes hover outlines, and AppTheme.Changed is a static event that Dispose
            // detaches.
            chart.SizeChanged += Chart_SizeChanged;
            v.CameraViewChanged += View3D_CameraViewChanged;
            AppTheme.Changed += AppTheme_Changed;
        }

        /// <summary>
        /// Raised for every camera change the chart reports, including those made by this class.
        /// </summary>
        public event EventHandler ViewChanged;

        /// <summary>
        /// After a camera change, any shown outline's width no longer matches the zoom, so it is
        /// marked stale for SetHoverOutline to rebuild, and a new outline is queued while the
        /// pointer is over the chart.
        /// </summary>
        void View3D_CameraViewChanged(Camera3D newCameraViewPoint, View3D view, LightningChart sender)
        {
            if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
            if (hoverOutlines.Count > 0) outlineStale = true;
            if (pointerInside && HoverParts != null) QueueOutline();
        }

        /// <summary>
        /// Theme colours feed highlight, target and tint painting, so all parts are repainted.
        /// </summary>
        void AppTheme_Changed(object sender, EventArgs e)
        {
            Restyle(true);
        }

        // The background the viewer has chosen, or none (which is back to the theme).
        public void SetBackground(Color? custom)
        {
            // Nothing happens when the background is unchanged; otherwise parts are repainted only
            // if some are faded, because fading is the one part colouring that blends with the
            // background.
            if (customBackground == custom) return;
            customBackground = custom;
            Restyle(faded.Count > 0);
        }

        /// <summary>
        /// Reapplies every colour derived from the theme or background: chart background,
        /// optionally part colours, hover outlines, glyph strokes and plane grid. Glyph strokes
        /// keep their colour in their own fields, so each one is swapped from the colour recorded
        /// last time to the current one.
        /// </summary>
        void Restyle(bool repaintParts)
        {
            chart.BeginUpdate();
            chart.ChartBackground.Color = BackgroundColour;
            if (repaintParts)
            {
                foreach (Placed p in parts.Values) Paint(p);
            }
            chart.EndUpdate();
            RecolourHover();
            Color axis = AxisColour, ring = RingColour, slide = SlideColour;
            // Each stroke colour passes through ChartPalette.Swap three times, for ring, accent
            // and axis, using the previous and new colour of each; recording the new colours
            // afterwards makes the next restyle swap from these.
            foreach (GlyphStroke g in axisStrokes.Concat(slideStrokes))
            {
                g.Colour = ChartPalette.Swap(ChartPalette.Swap(ChartPalette.Swap(g.Colour,
                    strokesRing, ring), strokesAccent, slide), strokesAxisColour, axis);
            }
            strokesAxisColour = axis;
            strokesRing = ring;
            strokesAccent = slide;
            GlyphChanged();
            // Planes take their grid and axis line colours from the background, so they are
            // rebuilt while shown.
            if (planesShown) DrawPlanes();
        }

        /// <summary>
        /// Makes a thin, hidden point-line series bound to the primary axes and adds it to the
        /// view; only axisLine is made this way.
        /// </summary>
        private static PointLineSeries3D Line(View3D v, Color c)
        {
            PointLineSeries3D line = new PointLineSeries3D(v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            {
                PointsVisible = false,
                LineVisible = true,
                Visible = false
            };
            line.LineStyle.Color = c;
            line.LineStyle.Width = 0.5;
            line.Title.Visible = false;
            v.PointLineSeries3D.Add(line);
            return line;
        }

        // The control to host.
        public FrameworkElement Element { get { return host; } }

        /// <summary>
        /// The chart itself, exposed alongside the hosting Element.
        /// </summary>
        public LightningChart Chart { get { return chart; } }

        private readonly LightningChart chart;
        private readonly Grid host;
        private readonly Canvas overlay;
        private readonly ContentControl referenceBox;
        private readonly ContentControl hoverBox;
        private readonly TextBlock hoverText;
        private readonly System.Windows.Threading.DispatcherTimer hoverTimer;
        /// <summary>
        /// Pointer position, in layout units relative to the chart, for which the hover label and
        /// outline are worked out.
        /// </summary>
        private Point hoverAt;
        /// <summary>
        /// Arrows from the last DrawReference; LookAlong reads their Depth to choose the side to
        /// look from.
        /// </summary>
        private IList<AxisReference.Arrow> referenceArrows = new List<AxisReference.Arrow>();
        // The region the view is fitted to; empty for the whole model.
        private Rect3D fitBox = Rect3D.Empty;
        /// <summary>
        /// Nearest camera distance, in world units, that the wheel, fitting and pointer hits allow.
        /// </summary>
        internal const double NearestView = 1;
        /// <summary>
        /// Set on a press with ClickCount above one, so the release that follows a double-click
        /// raises no Picked.
        /// </summary>
        private bool pressIsDouble;
        private readonly Canvas referenceCanvas;
        /// <summary>
        /// The four screen points the reference arrows were last drawn from; when the next frame
        /// gives the same points, the redraw is skipped.
        /// </summary>
        private Point[] referenceAt;
        /// <summary>
        /// Placed parts by part key; every hit test, fit and paint walks this dictionary.
        /// </summary>
        private readonly Dictionary<string, Placed> parts = new Dictionary<string, Placed>();
        private readonly PointLineSeries3D axisLine;
        /// <summary>
        /// Strokes for the joint axis glyph; slideStrokes holds the slide, plane or arc glyph. Both
        /// are drawn as one gizmo mesh and as dashed ghosts.
        /// </summary>
        private readonly List<GlyphStroke> axisStrokes = new List<GlyphStroke>();
        private readonly List<GlyphStroke> slideStrokes = new List<GlyphStroke>();
        /// <summary>
        /// The solid gizmo mesh, the radius it was built with, and the glyphVersion it was built
        /// from; UpdateGizmo compares these to skip rebuilding.
        /// </summary>
        private MeshModel gizmo;
        private double gizmoRadius;
        private int glyphVersion;
        private int gizmoVersion = -1;
        /// <summary>
        /// True while one deferred gizmo resize is queued, so frames rendered meanwhile don't queue
        /// more.
        /// </summary>
        private bool gizmoPending;
        // Parts drawn faded toward the background.
        private HashSet<string> faded = new HashSet<string>();
        /// <summary>
        /// When set, parts without a tint or highlight are painted in grey tones.
        /// </summary>
        private bool groundGrey;
        /// <summary>
        /// Set by the first AfterRendering; projections and hit tests are skipped before it, since
        /// the view has no screen mapping yet.
        /// </summary>
        private bool rendered;
        /// <summary>
        /// The model's bounds in chart-frame millimetres without margin, set by SetBox; empty until
        /// a scene is shown.
        /// </summary>
        private Rect3D modelBox = Rect3D.Empty;
        /// <summary>
        /// Fit passes still to run; FitTo sets four, each rendered frame schedules one FitStep, and
        /// a converged step or any manual zoom sets it to zero.
        /// </summary>
        private int fitPasses;
        /// <summary>
        /// Highlighted, targeted and tinted keys stay across Clear and Show, so parts placed later
        /// pick them up in Add.
        /// </summary>
        private HashSet<string> highlighted = new HashSet<string>();
        private HashSet<string> targeted = new HashSet<string>();
        private Dictionary<string, Color> tints = new Dictionary<string, Color>();
        /// <summary>
        /// Scale from chart-frame millimetres to the view's dimensions, set by SetBox so the padded
        /// box's longest side maps to 100; mesh, gizmo and cable sizes and plane rectangles all use
        /// it.
        /// </summary>
        private double unitsPerMm = 1;
        private double mmPerUnit = 1;
        /// <summary>
        /// The model's up axis; ModelFrame.ToChart uses it for every conversion from model to chart
        /// frame.
        /// </summary>
        private ModelUp up = ModelUp.Z;

        private bool picking;
        /// <summary>
        /// Where a left press landed, in layout units; cleared when a model drag starts so the
        /// release raises no pick.
        /// </summary>
        private Point? pressedAt;
        private PathCamera camera;
        /// <summary>
        /// Set when the camera changes while an outline is shown, forcing SetHoverOutline to
        /// rebuild even for the same parts.
        /// </summary>
        private bool outlineStale;
        /// <summary>
        /// The single mesh that holds all cable tubes; SetCables replaces it as a whole.
        /// </summary>
        private MeshModel cableMesh;
        // Points of the smoothed cable per span between two sketched points.
        internal const int CableStepsPerSpan = 8;

        // In pixels.
        private const double ReferenceSize = 72;
        /// <summary>
        /// Arrow length, in pixels, handed to AxisReference.Arrows.
        /// </summary>
        private const double ReferenceArrow = 22;

        private readonly Border planesEye;
        private readonly MaterialDesignThemes.Wpf.PackIcon planesIcon;
        /// <summary>
        /// Plane rectangles, grid lines and their grid step, rebuilt together by DrawPlanes.
        /// </summary>
        private bool planesShown;
        private readonly List<LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D> planeFills = new List<LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D>();
        private readonly List<PointLineSeries3D> planeLines = new List<PointLineSeries3D>();
        /// <summary>
        /// Grid spacing in millimetres chosen by PlaneStepFor for the current model.
        /// </summary>
        private double planeStep;

        // The opacity of the plane fills.
        internal static byte PlaneFillAlpha = 60;

        /// <summary>
        /// Width of the three axis lines through the origin on the planes; grid lines use a 1-pixel
        /// width instead.
        /// </summary>
        private const double AxisLineWidth = 0.2;

        /// <summary>
        /// Set by RestoreView so size changes don't refit a restored view; ApplyCamera clears it.
        /// </summary>
        private bool restored;

        // The rig model a left drag moves (0 for none), and the drag under way.
        private int movableModel;
        /// <summary>
        /// State of the drag under way: moveGrab is the grabbed point in chart millimetres,
        /// moveShift how far it has moved, and moveLastPx the last pointer position in device
        /// pixels.
        /// </summary>
        private bool moveDragging;
        private Point3D moveGrab;
        private Vector3D moveShift;
        private Point moveLastPx;
        /// <summary>
        /// The chart's primary button action saved at drag start, so EndMove can put it back.
        /// </summary>
        private UserInteractiveDeviceButtonAction3D movePrimaryAction;
        // Where the move cursor was last decided.
        private Point moveCursorAt = new Point(double.NaN, double.NaN);
        /// <summary>
        /// Newton steps ToPointer takes per drag move and per zoom point.
        /// </summary>
        private const int MoveSolves = 4;

        // One turn of the wheel, multiplicative.
        internal const double WheelStep = 1.1;
        /// <summary>
        /// Farthest camera distance, in world units, that the wheel and fitting allow.
        /// </summary>
        internal const double FarthestView = 1000;
        /// <summary>
        /// Where a right press landed; a release within ClickSlop of it raises RightClicked.
        /// </summary>
        private Point? rightPressedAt;
        private const int HoverRestMs = 150;
        /// <summary>
        /// True between a pointer move and leaving the chart; queued outlines are dropped once it
        /// is false.
        /// </summary>
        private bool pointerInside;
        /// <summary>
        /// True while an OutlineUnderPointer call is queued, so bursts of moves queue one hit test.
        /// </summary>
        private bool outlineQueued;
        /// <summary>
        /// Whether the shown outline uses the target colour instead of the highlight colour.
        /// </summary>
        private bool hoverAsTarget;
        /// <summary>
        /// Target outline thickness, in layout units, that OutlineWidth turns into millimetres.
        /// </summary>
        private const double HoverOutlinePx = 2.5;
        /// <summary>
        /// Outline meshes shown now, keyed by part.
        /// </summary>
        private readonly Dictionary<string, HoverOutline> hoverOutlines = new Dictionary<string, HoverOutline>();
        // Outline shapes, cached by part.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, OutlineShape> outlineShapes =
            new System.Collections.Concurrent.ConcurrentDictionary<string, OutlineShape>();
        // Bumped to abandon a preparing thread's shapes.
        private int shapesGeneration;

        /// <summary>
        /// Camera depth, in world units, below which PartHit ignores triangles.
        /// </summary>
        internal const double NearClip = 0.5;

        /// <summary>
        /// Newton steps used when building the pointer line for hit tests.
        /// </summary>
        private const int PointerLineSolves = 8;

        /// <summary>
        /// Raised on a left click without a drag and not part of a double-click; RightClicked on a
        /// right click; both carry the part key, which is null over empty space.
        /// </summary>
        public event EventHandler<ModelPickEventArgs> Picked;
        public event EventHandler<ModelPickEventArgs> RightClicked;

        public int PartCount { get { return parts.Count; } }

        /// <summary>
        /// When false, clicks raise neither Picked nor RightClicked; hover and double-click fitting
        /// still work.
        /// </summary>
        public bool Picking
        {
            get { return picking; }
            set { picking = value; }
        }

        /// <summary>
        /// Replaces the shown model. The steps are ordered: up must be set before SetBox and Add
        /// convert to the chart frame, SetBox must size the view before meshes take unitsPerMm,
        /// outline shapes are prepared once all parts exist, and the camera is applied last.
        /// </summary>
        public void Show(ModelScene scene, double mm, ICollection<string> hidden, ModelUp upAxis)
        {
            chart.BeginUpdate();
            try
            {
                Clear();
                up = upAxis;
                // A null or empty scene leaves the chart cleared with the reference box collapsed;
                // the finally still ends the update.
                if (scene == null || scene.Parts.Count == 0) return;
                SetBox(scene, mm);
                referenceBox.Visibility = Visibility.Visible;
                foreach (ModelPart part in scene.Parts)
                {
                    // Hidden parts are placed but invisible, so later hide and show calls only
                    // toggle visibility.
                    Add(part, mm, hidden != null && hidden.Contains(part.Key));
                }
                PrepareOutlineShapes();
                DrawPlanes();
                ApplyCamera();
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Removes and disposes every part mesh, the glyphs, cables, planes and hover outline.
        /// Faded keys are reset, while highlighted, targeted, tinted and ground-grey state are kept
        /// for the next Show.
        /// </summary>
        public void Clear()
        {
            faded = new HashSet<string>();
            ClearHoverOutline();
            // Bumping the generation stops a running outline-shape thread before it writes shapes
            // for the old parts.
            System.Threading.Interlocked.Increment(ref shapesGeneration);
            outlineShapes.Clear();
            View3D v = chart.View3D;
            foreach (Placed p in parts.Values)
            {
                v.MeshModels.Remove(p.Mesh);
                p.Mesh.Dispose();
            }
            parts.Clear();
            HideJointAxis();
            SetCables(null);
            DrawPlanes();
            referenceBox.Visibility = Visibility.Collapsed;
            referenceCanvas.Children.Clear();
            referenceAt = null;
        }

        /// <summary>
        /// Replaces the cable mesh with tubes built from the given cables; cables that are null or
        /// have fewer than two points are skipped, and a null list removes all cables.
        /// </summary>
        public void SetCables(IList<CableShape> cables)
        {
            GizmoMesh mesh = new GizmoMesh();
            foreach (CableShape cable in cables ?? new List<CableShape>())
            {
                if (cable != null && cable.Points.Count >= 2)
                {
                    // Each cable is smoothed in model millimetres, converted to the chart frame,
                    // and drawn as a tube of its radius with no arrowhead.
                    mesh.Stroke(SmoothCable(cable.Points).Select(q => ModelFrame.ToChart(q, up)).ToList(),
                        cable.Colour, cable.Radius, 0, 0);
                }
            }
            // With no cable mesh shown and nothing to add, the chart is left untouched.
            if (cableMesh == null && mesh.Positions.Count < 3) return;
            chart.BeginUpdate();
            if (cableMesh != null)
            {
                chart.View3D.MeshModels.Remove(cableMesh);
                cableMesh.Dispose();
                cableMesh = null;
            }
            // The old mesh is removed first; a new one is made only when the tubes have at least
            // one triangle's worth of vertices.
            if (mesh.Positions.Count >= 3)
            {
                cableMesh = new MeshModel(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
                {
                    Cull = Cull.None,
                    Fill = true,
                    Wireframe = false,
                    Highlight = Highlight.None,
                    AllowUserInteraction = false
                };
                cableMesh.Position.SetValues(0, 0, 0);
                cableMesh.Rotation.SetValues(0, 0, 0);
                // Positions are in chart-frame millimetres, so the mesh is scaled by unitsPerMm
                // like the part meshes.
                cableMesh.Size.SetValues(unitsPerMm, unitsPerMm, unitsPerMm);
                cableMesh.Create(mesh.Positions.ToArray(), mesh.Colours.ToArray(), mesh.Normals.ToArray(), mesh.Indices.ToArray());
                chart.View3D.MeshModels.Add(cableMesh);
            }
            chart.EndUpdate();
        }

        internal MeshModel CableMesh { get { return cableMesh; } }

        /// <summary>
        /// Smooths sketched points into a curve through every kept point using a Catmull-Rom spline
        /// with centripetal (square-root distance) knot spacing.
        /// </summary>
        internal static IList<Point3D> SmoothCable(IList<Point3D> points)
        {
            List<Point3D> kept = new List<Point3D>();
            foreach (Point3D p in points)
            {
                // Points within 1e-6 of the previous kept point are dropped, as are points whose
                // distance is NaN, since the negated comparison is true for NaN.
                if (kept.Count != 0 && !((p - kept[kept.Count - 1]).Length > 1e-6)) continue;
                kept.Add(p);
            }
            // Two or fewer distinct points are returned as they are, unsmoothed.
            if (kept.Count < 3) return kept;

            List<Point3D> smooth = new List<Point3D>();
            for (int i = 0; i + 1 < kept.Count; i++)
            {
                // At the ends, phantom points are mirrored through the first and last points, so
                // the curve starts and ends on them with a direction taken from the nearest span.
                Point3D p0 = i > 0 ? kept[i - 1] : kept[0] + (kept[0] - kept[1]);
                Point3D p1 = kept[i];
                Point3D p2 = kept[i + 1];
                Point3D p3 = i + 2 < kept.Count ? kept[i + 2] : p2 + (p2 - p1);
                // Knots advance by the square root of each span's length, the centripetal spacing.
                // Example: spans of 4 and 9 mm give knots 0, 2 and 5 relative to p0.
                double t1 = Math.Sqrt((p1 - p0).Length);
                double t2 = t1 + Math.Sqrt((p2 - p1).Length);
                double t3 = t2 + Math.Sqrt((p3 - p2).Length);
                for (int s = 0; s < CableStepsPerSpan; s++)
                {
                    // Each span adds CableStepsPerSpan samples from its start knot up to, but not
                    // including, its end knot; 4 kept points give 3 spans, so 24 samples plus the
                    // final point appended below.
                    smooth.Add(CatmullRom(p0, p1, p2, p3, 0, t1, t2, t3, t1 + (t2 - t1) * s / CableStepsPerSpan));
                }
            }
            smooth.Add(kept[kept.Count - 1]);
            return smooth;
        }

        /// <summary>
        /// Evaluates the curve at t with the Barry-Goldman pyramid of linear blends: three blends
        /// between neighbouring points, two over wider knot spans, and a last one between t1 and
        /// t2.
        /// </summary>
        private static Point3D CatmullRom(Point3D p0, Point3D p1, Point3D p2, Point3D p3,
            double t0, double t1, double t2, double t3, double t)
        {
            // A knot gap under 1e-12 returns the first point instead of dividing by zero.
            Func<Point3D, Point3D, double, double, Point3D> lerp = (a, b, ta, tb) =>
                tb - ta < 1e-12 ? a : a + (b - a) * ((t - ta) / (tb - ta));
            Point3D a1 = lerp(p0, p1, t0, t1);
            Point3D a2 = lerp(p1, p2, t1, t2);
            Point3D a3 = lerp(p2, p3, t2, t3);
            Point3D b1 = lerp(a1, a2, t0, t2);
            Point3D b2 = lerp(a2, a3, t1, t3);
            return lerp(b1, b2, t1, t2);
        }

        /// <summary>
        /// Sets modelBox from the scene bounds in chart-frame millimetres, then pads it by a
        /// quarter of its longest side on every side and sizes the axes and view to the padded box.
        /// Example: a 200×100×50 mm model gets a 50 mm margin, so 300×200×150; unitsPerMm is
        /// 100/300, making the view 100×66.7×50.
        /// </summary>
        private void SetBox(ModelScene scene, double mm)
        {
            Rect3D bounds = scene.Bounds;
            Point3D lo = ModelFrame.ToChart(new Point3D(bounds.X * mm, bounds.Y * mm, bounds.Z * mm), up);
            Point3D hi = ModelFrame.ToChart(new Point3D((bounds.X + bounds.SizeX) * mm,
                (bounds.Y + bounds.SizeY) * mm, (bounds.Z + bounds.SizeZ) * mm), up);
            // Each side is at least 0.001 mm, so a flat model still has a nonzero extent.
            double sx = Math.Max(Math.Abs(hi.X - lo.X), 0.001);
            double sy = Math.Max(Math.Abs(hi.Y - lo.Y), 0.001);
            double sz = Math.Max(Math.Abs(hi.Z - lo.Z), 0.001);
            modelBox = new Rect3D(Math.Min(lo.X, hi.X), Math.Min(lo.Y, hi.Y), Math.Min(lo.Z, hi.Z), sx, sy, sz);
            double margin = 0.25 * Math.Max(sx, Math.Max(sy, sz));
            double x0 = Math.Min(lo.X, hi.X) - margin;
            double y0 = Math.Min(lo.Y, hi.Y) - margin;
            double z0 = Math.Min(lo.Z, hi.Z) - margin;
            sx += 2 * margin;
            sy += 2 * margin;
            sz += 2 * margin;
            // Padding is equal on every side, so the model box stays centred in the axis ranges.
            unitsPerMm = 100 / Math.Max(sx, Math.Max(sy, sz));
            mmPerUnit = mm;
            View3D v = chart.View3D;
            v.XAxisPrimary3D.SetRange(x0, x0 + sx);
            v.YAxisPrimary3D.SetRange(y0, y0 + sy);
            v.ZAxisPrimary3D.SetRange(z0, z0 + sz);
            v.Dimensions.Width = sx * unitsPerMm;
            v.Dimensions.Height = sy * unitsPerMm;
            v.Dimensions.Depth = sz * unitsPerMm;
        }

        /// <summary>
        /// Places one part: its vertices are moved by the part's world matrix, converted to the
        /// chart frame, scaled by mm and kept in Placed for hit tests, outlines and bounds. The
        /// mesh is created unposed; Pose later moves it by the part's motion.
        /// </summary>
        private void Add(ModelPart part, double mm, bool hide)
        {
            Matrix3D world = part.World;
            // The world matrix with its translation removed, used to turn normals so they aren't
            // offset.
            Matrix3D linear = world;
            linear.OffsetX = 0;
            linear.OffsetY = 0;
            linear.OffsetZ = 0;
            int count = part.Positions.Length / 3;
            PointFloat3D[] corners = new PointFloat3D[count];
            PointFloat3D[] normals = new PointFloat3D[count];
            float[] positions = new float[count * 3];
            Rect3D bounds = Rect3D.Empty;
            for (int i = 0; i < count; i++)
            {
                Point3D p = ModelFrame.ToChart(world.Transform(new Point3D(part.Positions[i * 3],
                    part.Positions[i * 3 + 1], part.Positions[i * 3 + 2])), up);
                positions[i * 3] = (float)(p.X * mm);
                positions[i * 3 + 1] = (float)(p.Y * mm);
                positions[i * 3 + 2] = (float)(p.Z * mm);
                corners[i] = new PointFloat3D(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
                bounds.Union(new Point3D(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]));
                Vector3D n = ModelFrame.ToChart(linear.Transform(new Vector3D(part.Normals[i * 3],
                    part.Normals[i * 3 + 1], part.Normals[i * 3 + 2])), up);
                // Zero-length normals are left as they are instead of normalised to NaN.
                if (n.Length > 0) n.Normalize();
                normals[i] = new PointFloat3D((float)n.X, (float)n.Y, (float)n.Z);
            }

            MeshModel mesh = new MeshModel(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            int[] colours = part.Colors;
            // A flat-shaded part gets unshared corners, so its colour array changes to one entry
            // per corner and that array is what Paint must use.
            if (part.FlatShaded)
            {
                colours = CreateFlat(mesh, part, corners, linear);
            }
            else
            {
                mesh.Create(corners, part.Colors, normals, part.Indices);
            }
            mesh.Cull = Cull.None;
            // Size scales the millimetre positions into view units; position and rotation start at
            // identity until Pose sets them.
            mesh.Size.SetValues(unitsPerMm, unitsPerMm, unitsPerMm);
            mesh.Position.SetValues(0, 0, 0);
            mesh.Rotation.SetValues(0, 0, 0);
            mesh.Fill = true;
            mesh.Wireframe = false;
            mesh.Highlight = Highlight.None;
            mesh.Visible = !hide;
            mesh.AllowUserInteraction = false;
            chart.View3D.MeshModels.Add(mesh);

            Placed placed = new Placed { Part = part, Mesh = mesh, Positions = positions, Colors = colours, Bounds = bounds };
            parts[part.Key] = placed;
            // A fresh mesh carries the part's own colours, so Paint runs only when a highlight,
            // target, tint, ground grey or fade already applies to this key.
            if (highlighted.Contains(part.Key) || tints.ContainsKey(part.Key) || groundGrey || faded.Contains(part.Key))
            {
                Paint(placed);
            }
        }

        /// <summary>
        /// Builds a mesh with one vertex per triangle corner, so each triangle carries its own face
        /// normal. Example: a cube with 8 shared vertices and 12 triangles becomes 36 vertices.
        /// Returns the colours in the new corner order for later repainting.
        /// </summary>
        private int[] CreateFlat(MeshModel mesh, ModelPart part, PointFloat3D[] corners, Matrix3D linear)
        {
            int[] ix = part.Indices;
            float[] pos = part.Positions;
            PointFloat3D[] flatCorners = new PointFloat3D[ix.Length];
            PointFloat3D[] flatNormals = new PointFloat3D[ix.Length];
            int[] flatColours = new int[ix.Length];
            int[] flatIndices = new int[ix.Length];
            // Index entries past the last full triangle are ignored.
            for (int t = 0; t + 2 < ix.Length; t += 3)
            {
                int a = ix[t] * 3;
                int b = ix[t + 1] * 3;
                int c = ix[t + 2] * 3;
                // The face normal is the cross product of two edges in the part's own coordinates,
                // then turned by the linear world part and converted to the chart frame like
                // vertex normals.
                Vector3D cross = Vector3D.CrossProduct(
                    new Vector3D(pos[b] - pos[a], pos[b + 1] - pos[a + 1], pos[b + 2] - pos[a + 2]),
                    new Vector3D(pos[c] - pos[a], pos[c + 1] - pos[a + 1], pos[c + 2] - pos[a + 2]));
                Vector3D n = ModelFrame.ToChart(linear.Transform(cross), up);
                if (n.Length > 0) n.Normalize();
                PointFloat3D normal = new PointFloat3D((float)n.X, (float)n.Y, (float)n.Z);
                for (int k = 0; k < 3; k++)
                {
                    flatCorners[t + k] = corners[ix[t + k]];
                    flatNormals[t + k] = normal;
                    flatColours[t + k] = part.Colors[ix[t + k]];
                    flatIndices[t + k] = t + k;
                }
            }
            mesh.Create(flatCorners, flatColours, flatNormals, flatIndices);
            return flatColours;
        }

        /// <summary>
        /// Unknown keys are ignored; hiding a part that is outlined removes the whole outline,
        /// since a hidden part can't show one.
        /// </summary>
        public void SetHidden(string key, bool hidden)
        {
            Placed p;
            if (parts.TryGetValue(key, out p)) p.Mesh.Visible = !hidden;
            if (hidden && hoverOutlines.ContainsKey(key)) ClearHoverOutline();
        }

        /// <summary>
        /// Shows every part not in hidden, and all parts when hidden is null; the outline is
        /// cleared first if it covers a part being hidden, and only meshes whose visibility changes
        /// are touched.
        /// </summary>
        public void ApplyHidden(ICollection<string> hidden)
        {
            if (hidden != null && hoverOutlines.Keys.Any(hidden.Contains)) ClearHoverOutline();
            chart.BeginUpdate();
            try
            {
                foreach (KeyValuePair<string, Placed> p in parts)
                {
                    bool visible = hidden == null || !hidden.Contains(p.Key);
                    if (p.Value.Mesh.Visible != visible) p.Value.Mesh.Visible = visible;
                }
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Replaces the highlighted set and repaints only parts whose membership changed; keys with
        /// no placed part are kept and applied when Add places it. Hover outlines are recoloured in
        /// case the colours they depend on changed.
        /// </summary>
        public void SetHighlighted(IEnumerable<string> keys)
        {
            HashSet<string> next = new HashSet<string>(keys ?? Enumerable.Empty<string>());
            HashSet<string> old = highlighted;
            highlighted = next;
            chart.BeginUpdate();
            foreach (string key in old.Union(next))
            {
                Placed p;
                if (next.Contains(key) != old.Contains(key) && parts.TryGetValue(key, out p)) Paint(p);
            }
            chart.EndUpdate();
            RecolourHover();
        }

        /// <summary>
        /// Same as SetHighlighted for the target set; a part both highlighted and targeted is
        /// painted as highlighted.
        /// </summary>
        public void SetTargeted(IEnumerable<string> keys)
        {
            HashSet<string> next = new HashSet<string>(keys ?? Enumerable.Empty<string>());
            HashSet<string> old = targeted;
            targeted = next;
            chart.BeginUpdate();
            foreach (string key in old.Union(next))
            {
                Placed p;
                if (next.Contains(key) != old.Contains(key) && parts.TryGetValue(key, out p)) Paint(p);
            }
            chart.EndUpdate();
            RecolourHover();
        }

        internal ICollection<string> Targeted { get { return targeted; } }

        /// <summary>
        /// Replaces the per-part tint colours, copying the dictionary, and repaints parts whose
        /// tint was added, removed or changed.
        /// </summary>
        public void SetTints(IDictionary<string, Color> byPart)
        {
            Dictionary<string, Color> next = byPart != null ? new Dictionary<string, Color>(byPart) : new Dictionary<string, Color>();
            Dictionary<string, Color> old = tints;
            tints = next;
            chart.BeginUpdate();
            foreach (string key in old.Keys.Union(next.Keys))
            {
                Placed p;
                Color was, now;
                bool had = old.TryGetValue(key, out was);
                bool has = next.TryGetValue(key, out now);
                if (parts.TryGetValue(key, out p) && (had != has || was != now)) Paint(p);
            }
            chart.EndUpdate();
        }

        /// <summary>
        /// Replaces the faded set, repainting parts whose membership changed; faded keys are the
        /// ones Clear resets.
        /// </summary>
        public void SetFaded(IEnumerable<string> keys)
        {
            HashSet<string> next = new HashSet<string>(keys ?? Enumerable.Empty<string>());
            HashSet<string> old = faded;
            faded = next;
            chart.BeginUpdate();
            foreach (string key in old.Union(next))
            {
                Placed p;
                if (next.Contains(key) != old.Contains(key) && parts.TryGetValue(key, out p)) Paint(p);
            }
            chart.EndUpdate();
        }

        internal ICollection<string> Faded { get { return faded; } }

        /// <summary>
        /// Parts with an explicit tint aren't affected by ground grey, so they are skipped.
        /// </summary>
        public void SetGroundGrey(bool grey)
        {
            if (groundGrey == grey) return;
            groundGrey = grey;
            chart.BeginUpdate();
            foreach (Placed p in parts.Values.Where(p => !tints.ContainsKey(p.Part.Key)))
            {
                Paint(p);
            }
            chart.EndUpdate();
        }

        internal bool GroundGrey { get { return groundGrey; } }

        /// <summary>
        /// Recomputes one part's vertex colours from its stored base colours. Highlight wins over
        /// target, and both win over a tint; a tinted part isn't greyed; fading applies on top of
        /// tint or grey but never to highlighted or targeted parts. With no effect, the base
        /// colours are restored.
        /// </summary>
        private void Paint(Placed p)
        {
            string key = p.Part.Key;
            bool lit = highlighted.Contains(key);
            Color tint = HighlightColour;
            bool target = !lit && targeted.Contains(key);
            if (target) tint = TargetColour;
            // For a highlight or target the short-circuit keeps tint as set above; otherwise
            // TryGetValue writes the part's own tint, or the default colour if it has none.
            bool tinted = lit || target || tints.TryGetValue(key, out tint);
            bool fade = !lit && !target && faded.Contains(key);
            bool grey = !tinted && groundGrey;
            if (!tinted && !fade && !grey)
            {
                p.Mesh.UpdateFillColors(p.Colors);
                return;
            }
            int[] colours = new int[p.Colors.Length];
            Color fadeTo = FadeColour;
            for (int i = 0; i < colours.Length; i++)
            {
                int argb = p.Colors[i];
                // Colours are packed ARGB integers; the alpha byte is ignored here and forced
                // opaque when written back.
                int r = argb >> 16 & 255;
                int g = argb >> 8 & 255;
                int b = argb & 255;
                if (tinted)
                {
                    Color t = Tinted(r, g, b, tint);
                    r = t.R;
                    g = t.G;
                    b = t.B;
                }
                else if (grey)
                {
                    int v = (int)GreyOf(r, g, b);
                    r = v;
                    g = v;
                    b = v;
                }
                if (fade)
                {
                    // Fading keeps 30% of the colour and takes 70% of the background. Example: red
                    // 200 over a white background gives 200·0.3 + 255·0.7 = 238.5, truncated to
                    // 238.
                    r = (int)(r * FadeKeep + fadeTo.R * (1 - FadeKeep));
                    g = (int)(g * FadeKeep + fadeTo.G * (1 - FadeKeep));
                    b = (int)(b * FadeKeep + fadeTo.B * (1 - FadeKeep));
                }
                colours[i] = unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
            }
            p.Mesh.UpdateFillColors(colours);
        }

        /// <summary>
        /// Luma with the Rec. 601 weights (0.299, 0.587, 0.114), mapped onto 70..190. Example:
        /// black gives 70, white 190.
        /// </summary>
        private static double GreyOf(int r, int g, int b)
        {
            return GroundGreyBase + GroundGreySpread * (0.299 * r + 0.587 * g + 0.114 * b) / 255;
        }

        /// <summary>
        /// Scales the tint by the vertex's grey level over TintMid, so shading survives the tint.
        /// Example: black gives k = 70/160 = 0.4375, white 190/160 = 1.1875, with channels capped
        /// at 255.
        /// </summary>
        internal static Color Tinted(int r, int g, int b, Color tint)
        {
            double k = GreyOf(r, g, b) / TintMid;
            return Color.FromRgb((byte)Math.Min(255, (int)(tint.R * k)),
                (byte)Math.Min(255, (int)(tint.G * k)),
                (byte)Math.Min(255, (int)(tint.B * k)));
        }

        /// <summary>
        /// Moves each part mesh by its motion in the chart frame; parts missing from motions, or
        /// all parts when motions is null, go back to identity. The chart-frame matrix is kept in
        /// Placed.Motion for hit tests, boxes and outlines, and any outline of the part is moved
        /// with it.
        /// </summary>
        public void Pose(IDictionary<string, Matrix3D> motions)
        {
            chart.BeginUpdate();
            foreach (Placed p in parts.Values)
            {
                Matrix3D motion;
                if (motions == null || !motions.TryGetValue(p.Part.Key, out motion)) motion = Matrix3D.Identity;
                Matrix3D m = ModelFrame.ToChart(motion, up);
                double yaw, pitch, roll;
                // The mesh takes yaw, pitch and roll angles, so the rotation part of the matrix is
                // decomposed; the translation goes to Position.
                ModelFrame.YawPitchRoll(m, out yaw, out pitch, out roll);
                p.Mesh.Rotation.SetValues(yaw, pitch, roll);
                p.Mesh.Position.SetValues(m.OffsetX, m.OffsetY, m.OffsetZ);
                p.Motion = m;
                HoverOutline outline;
                if (hoverOutlines.TryGetValue(p.Part.Key, out outline))
                {
                    outline.Mesh.Rotation.SetValues(yaw, pitch, roll);
                    outline.Mesh.Position.SetValues(m.OffsetX, m.OffsetY, m.OffsetZ);
                }
            }
            chart.EndUpdate();
        }

        /// <summary>
        /// Replaces the joint glyph: a ball joint gets a cross and two circles, any other kind an
        /// arrow from span.From to span.To along the direction, and the default kind also two ring
        /// arcs. Slide strokes are left as they are.
        /// </summary>
        public void ShowJointAxis(Point3D origin, Vector3D direction, RigJointKind kind, AxisSpan span)
        {
            axisStrokes.Clear();
            if (kind == RigJointKind.Ball)
            {
                BallCentre(origin, span.Margin);
                GlyphChanged();
                return;
            }
            // A zero direction or an empty span clears the glyph instead of drawing it.
            if (direction.Length < 1e-12 || span.To <= span.From)
            {
                GlyphChanged();
                return;
            }
            Vector3D along = direction;
            along.Normalize();
            axisStrokes.Add(new GlyphStroke
            {
                Points = new List<Point3D> { origin + along * span.From, origin + along * span.To },
                Colour = AxisColour,
                Head = true
            });
            // The two 300° arcs with heads sit at RingAt and at its mirror about the span's
            // middle. Example: From 0, To 10, RingAt 8 puts the mirror at 0 + (10 − 8) = 2.
            if (kind == default(RigJointKind) && span.RingRadius > 0)
            {
                // u is the direction crossed with the X axis, or the Y axis when the direction is
                // within about 25° of X, so the cross product never comes out near zero; w
                // completes the frame.
                Vector3D u = Vector3D.CrossProduct(along, Math.Abs(along.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
                u.Normalize();
                Vector3D w = Vector3D.CrossProduct(along, u);
                axisStrokes.Add(new GlyphStroke
                {
                    Points = Arc(origin + along * span.RingAt, u, w, span.RingRadius, 0, 300),
                    Colour = RingColour,
                    Head = true
                });
                double mirrored = span.From + (span.To - span.RingAt);
                axisStrokes.Add(new GlyphStroke
                {
                    Points = Arc(origin + along * mirrored, u, w, span.RingRadius, 0, 300),
                    Colour = RingColour,
                    Head = true
                });
            }
            GlyphChanged();
        }

        /// <summary>
        /// Samples a circular arc in the plane spanned by unit vectors u and w, one step per 10°
        /// with at least 8. Example: 300° gives 30 steps and 31 points; 360° gives 37 points, the
        /// last equal to the first, which closes the circle.
        /// </summary>
        private static List<Point3D> Arc(Point3D centre, Vector3D u, Vector3D w, double r, double fromDegrees, double toDegrees)
        {
            List<Point3D> points = new List<Point3D>();
            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(toDegrees - fromDegrees) / 10));
            for (int i = 0; i <= steps; i++)
            {
                double angle = (fromDegrees + (toDegrees - fromDegrees) * i / steps) * Math.PI / 180;
                points.Add(centre + (u * Math.Cos(angle) + w * Math.Sin(angle)) * r);
            }
            return points;
        }

        /// <summary>
        /// Draws three lines of half-length s through the centre along the chart-frame axes and two
        /// circles of radius 0.7·s in the XY and XZ planes; s at or below zero draws nothing.
        /// </summary>
        private void BallCentre(Point3D centre, double s)
        {
            if (s <= 0) return;
            Vector3D x = new Vector3D(1, 0, 0);
            Vector3D y = new Vector3D(0, 1, 0);
            Vector3D z = new Vector3D(0, 0, 1);
            foreach (Vector3D axis in new[] { x, y, z })
            {
                axisStrokes.Add(new GlyphStroke
                {
                    Points = new List<Point3D> { centre - axis * s, centre + axis * s },
                    Colour = AxisColour
                });
            }
            axisStrokes.Add(new GlyphStroke { Points = Arc(centre, x, y, s * 0.7, 0, 360), Colour = RingColour });
            axisStrokes.Add(new GlyphStroke { Points = Arc(centre, x, z, s * 0.7, 0, 360), Colour = RingColour });
        }

        /// <summary>
        /// Clears both the joint and slide glyphs, which removes the gizmo and ghosts.
        /// </summary>
        public void HideJointAxis()
        {
            axisStrokes.Clear();
            slideStrokes.Clear();
            GlyphChanged();
        }

        /// <summary>
        /// Replaces the slide glyph with a line arrow of total length centred on at or, for a
        /// plane, with a closed square whose sides are length/2; a zero direction or non-positive
        /// length clears it.
        /// </summary>
        public void ShowSlide(Point3D at, Vector3D direction, bool plane, double length)
        {
            slideStrokes.Clear();
            if (direction.Length >= 1e-12 && length > 0)
            {
                Vector3D along = direction;
                along.Normalize();
                Vector3D u = Vector3D.CrossProduct(along, Math.Abs(along.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
                u.Normalize();
                Vector3D w = Vector3D.CrossProduct(along, u);
                if (plane)
                {
                    // Corners at ±(u±w)·h with h = length/4; neighbouring corners differ by 2h
                    // along one vector, so each side is length/2. The fifth point repeats the
                    // first to close the loop.
                    double h = length / 4;
                    slideStrokes.Add(new GlyphStroke
                    {
                        Points = new List<Point3D> { at + (u + w) * h, at + (u - w) * h, at - (u + w) * h, at - (u - w) * h, at + (u + w) * h },
                        Colour = SlideColour
                    });
                }
                else
                {
                    double h = length / 2;
                    slideStrokes.Add(new GlyphStroke
                    {
                        Points = new List<Point3D> { at - along * h, at + along * h },
                        Colour = SlideColour,
                        Head = true
                    });
                }
            }
            GlyphChanged();
        }

        public void HideSlide()
        {
            slideStrokes.Clear();
            GlyphChanged();
        }

        /// <summary>
        /// Replaces the slide glyph with an arc around the normal from fromDegrees to toDegrees,
        /// starting along radial; degenerate vectors or an empty angle range clear it.
        /// </summary>
        public void ShowArc(Point3D centre, Vector3D normal, Vector3D radial, double fromDegrees, double toDegrees)
        {
            slideStrokes.Clear();
            if (normal.Length >= 1e-12 && radial.Length >= 1e-12 && toDegrees > fromDegrees)
            {
                Vector3D n = normal;
                n.Normalize();
                // Radial is projected onto the plane perpendicular to the normal, so the arc lies
                // in that plane; its projected length is the arc's radius.
                radial -= Vector3D.DotProduct(radial, n) * n;
                // With n unit and radial perpendicular to it, n × radial has the same length as
                // radial, so dividing both by r gives an orthonormal pair for Arc.
                Vector3D w = Vector3D.CrossProduct(n, radial);
                double r = radial.Length;
                if (r > 1e-12)
                {
                    radial /= r;
                    w /= r;
                    slideStrokes.Add(new GlyphStroke { Points = Arc(centre, radial, w, r, fromDegrees, toDegrees), Colour = SlideColour });
                }
            }
            GlyphChanged();
        }

        /// <summary>
        /// The joint then slide strokes as colour, points in model millimetres and head flag.
        /// </summary>
        internal IList<Tuple<Color, IList<Point3D>, bool>> Glyph
        {
            get
            {
                return axisStrokes.Concat(slideStrokes)
                    .Select(s => Tuple.Create<Color, IList<Point3D>, bool>(s.Colour, s.Points, s.Head))
                    .ToList();
            }
        }

        /// <summary>
        /// Every glyph change bumps the version, so UpdateGizmo rebuilds even when the radius
        /// hasn't changed, and redraws the dashed screen ghosts.
        /// </summary>
        private void GlyphChanged()
        {
            glyphVersion++;
            UpdateGizmo();
            DrawGhosts();
        }

        private void DrawGhosts()
        {
            overlay.Children.Clear();
            // Ghosts need a rendered, laid-out chart to project onto; before that the overlay just
            // stays empty.
            if (!rendered || chart.ActualWidth <= 0 || chart.ActualHeight <= 0) return;
            foreach (GlyphStroke s in axisStrokes.Concat(slideStrokes))
            {
                DrawGhost(s);
            }
        }

        /// <summary>
        /// True when the gizmo's built radius is more than 15% off what the current zoom asks for.
        /// </summary>
        private bool GizmoStale()
        {
            return gizmo != null && Math.Abs(GizmoRadius() - gizmoRadius) > 0.15 * gizmoRadius;
        }

        /// <summary>
        /// Builds the solid gizmo mesh from all glyph strokes, sized for the current zoom; with no
        /// strokes the gizmo is removed. A rebuild is skipped when the glyph version matches and
        /// the radius is within 15% of the built one.
        /// </summary>
        private void UpdateGizmo()
        {
            if (axisStrokes.Count + slideStrokes.Count == 0)
            {
                RemoveGizmo();
                return;
            }
            double radius = GizmoRadius();
            if (gizmo != null && gizmoVersion == glyphVersion && Math.Abs(radius - gizmoRadius) <= 0.15 * gizmoRadius) return;

            GizmoMesh mesh = new GizmoMesh();
            foreach (GlyphStroke s in axisStrokes.Concat(slideStrokes))
            {
                List<Point3D> points = s.Points.Select(q => ModelFrame.ToChart(q, up)).ToList();
                int colour = unchecked((int)0xFF000000) | s.Colour.R << 16 | s.Colour.G << 8 | s.Colour.B;
                // Strokes with more than two points come from Arc and are drawn as rings: a
                // thinner tube and smaller heads than straight strokes.
                bool ring = points.Count > 2;
                mesh.Stroke(points, colour, ring ? RingTube * radius : radius,
                    s.Head ? (ring ? RingConeLength : ConeLength) * radius : 0,
                    (ring ? RingConeRadius : ConeRadius) * radius);
            }
            gizmoVersion = glyphVersion;
            gizmoRadius = radius;

            chart.BeginUpdate();
            if (gizmo != null)
            {
                chart.View3D.MeshModels.Remove(gizmo);
                gizmo.Dispose();
            }
            gizmo = new MeshModel(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            {
                Cull = Cull.None,
                Fill = true,
                Wireframe = false,
                Highlight = Highlight.None,
                AllowUserInteraction = false
            };
            gizmo.Position.SetValues(0, 0, 0);
            gizmo.Rotation.SetValues(0, 0, 0);
            gizmo.Size.SetValues(unitsPerMm, unitsPerMm, unitsPerMm);
            gizmo.Create(mesh.Positions.ToArray(), mesh.Colours.ToArray(), mesh.Normals.ToArray(), mesh.Indices.ToArray());
            // A mesh with fewer than three vertices stays hidden.
            gizmo.Visible = mesh.Positions.Count >= 3;
            chart.View3D.MeshModels.Add(gizmo);
            chart.EndUpdate();
        }

        /// <summary>
        /// Removing the gizmo resets gizmoVersion so the next glyph always rebuilds it.
        /// </summary>
        private void RemoveGizmo()
        {
            if (gizmo == null) return;
            chart.BeginUpdate();
            chart.View3D.MeshModels.Remove(gizmo);
            gizmo.Dispose();
            gizmo = null;
            gizmoVersion = -1;
            chart.EndUpdate();
        }

        internal MeshModel Gizmo { get { return gizmo; } }

        /// <summary>
        /// Works out the tube radius in millimetres that appears GizmoRadiusPx wide at the first
        /// glyph point. Points 10 mm along each chart axis are projected and the longest screen
        /// offset gives pixels per millimetre. Example: at 150% scaling the target is 2.6·1.5 = 3.9
        /// device pixels; if 10 mm projects to 50 pixels, the radius is 3.9/5 = 0.78 mm.
        /// </summary>
        private double GizmoRadius()
        {
            // Before a render, or when projection gives nothing usable, the radius is 0.8% of the
            // model's largest side, or 0.8 mm with no model.
            double fallback = 0.008 * (modelBox.IsEmpty ? 100 : Math.Max(modelBox.SizeX, Math.Max(modelBox.SizeY, modelBox.SizeZ)));
            // With no strokes this is the default point at the origin.
            Point3D first = axisStrokes.Concat(slideStrokes).Select(s => s.Points.FirstOrDefault()).FirstOrDefault();
            if (!rendered || chart.ActualWidth <= 0) return fallback;

            Point3D c = ModelFrame.ToChart(first, up);
            SeriesPointCompact3D[] probe =
            {
                new SeriesPointCompact3D((float)c.X, (float)c.Y, (float)c.Z),
                new SeriesPointCompact3D((float)(c.X + 10), (float)c.Y, (float)c.Z),
                new SeriesPointCompact3D((float)c.X, (float)(c.Y + 10), (float)c.Z),
                new SeriesPointCompact3D((float)c.X, (float)c.Y, (float)(c.Z + 10))
            };
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, probe);
            double longest = 0;
            for (int i = 1; i < 4; i++)
            {
                longest = Math.Max(longest, Math.Sqrt(Math.Pow(px[i].X - px[0].X, 2) + Math.Pow(px[i].Y - px[0].Y, 2)));
            }
            double pxPerMm = longest / 10;
            double wanted = GizmoRadiusPx * ToDevice(new Point(1, 0)).X;
            if (!(pxPerMm > 1e-6)) return fallback;
            return wanted / pxPerMm;
        }

        /// <summary>
        /// Draws one stroke as a dashed polyline in the overlay, projected to screen, and an
        /// outline arrowhead at its end for strokes with Head.
        /// </summary>
        private void DrawGhost(GlyphStroke stroke)
        {
            if (stroke.Points.Count < 2) return;
            // Points go to the chart frame first, since the projection works in chart axis values.
            SeriesPointCompact3D[] points = stroke.Points.Select(ChartPoint)
                .Select(p => new SeriesPointCompact3D((float)p.X, (float)p.Y, (float)p.Z))
                .ToArray();
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, points);
            PointCollection line = new PointCollection(px.Length);
            foreach (PointInt q in px)
            {
                // Projection yields device pixels, and the overlay canvas lays out in
                // device-independent units, so each point is converted back.
                line.Add(FromDevice(new Point(q.X, q.Y)));
            }
            Brush brush = Frozen(Color.FromArgb((byte)(GhostOpacity * 255), stroke.Colour.R, stroke.Colour.G, stroke.Colour.B));
            overlay.Children.Add(new System.Windows.Shapes.Polyline
            {
                Points = line,
                Stroke = brush,
                StrokeThickness = GhostWidth,
                StrokeDashArray = new DoubleCollection { 2.5, 2 },
                StrokeLineJoin = PenLineJoin.Round
            });
            if (!stroke.Head) return;

            // The head's direction comes from the last point that is at least a pixel from the
            // tip, so repeated end points don't give a zero direction; a stroke shorter than a
            // pixel gets no head.
            Point tip = line[line.Count - 1];
            int i = line.Count - 2;
            while (i > 0 && (tip - line[i]).Length < 1) i--;
            Vector along = tip - line[i];
            if (along.Length < 1) return;
            along.Normalize();
            Vector across = new Vector(-along.Y, along.X);
            Point foot = tip - along * HeadLength;
            overlay.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection { tip, foot + across * HeadHalfWidth, foot - across * HeadHalfWidth },
                Stroke = brush,
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round
            });
        }

        /// <summary>
        /// Frozen brushes can't change afterwards and are shared by the line and head of a ghost.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Runs after every frame; the order matters, since the screen mapping is valid only now.
        /// </summary>
        private void Chart_AfterRendering(object sender, AfterRenderingEventArgs e)
        {
            rendered = true;
            DrawReference();
            if (axisStrokes.Count + slideStrokes.Count > 0 || overlay.Children.Count > 0) DrawGhosts();
            // The gizmo rebuild is deferred to the dispatcher instead of running inside the render
            // callback, and gizmoPending keeps at most one such request queued; staleness is
            // checked again when it runs.
            if (!gizmoPending && GizmoStale())
            {
                gizmoPending = true;
                chart.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gizmoPending = false;
                    if (GizmoStale()) UpdateGizmo();
                }));
            }
            // While fit passes remain, each frame queues one more FitStep, so fitting converges
            // over several frames as the camera distance settles.
            if (fitPasses > 0)
            {
                chart.Dispatcher.BeginInvoke(new Action(FitStep));
            }
        }

        internal FrameworkElement Reference { get { return referenceBox; } }

        internal Rect3D ModelBox { get { return modelBox; } }

        /// <summary>
        /// Projects the model box centre and points 5% of its largest side along each model axis,
        /// then lets AxisReference.Arrows turn those four screen points into arrows. Without a
        /// render, parts or a laid-out chart the reference is cleared.
        /// </summary>
        private void DrawReference()
        {
            if (!rendered || parts.Count == 0 || modelBox.IsEmpty || chart.ActualWidth <= 0 || chart.ActualHeight <= 0)
            {
                referenceCanvas.Children.Clear();
                referenceAt = null;
                return;
            }
            Point3D centre = new Point3D(modelBox.X + modelBox.SizeX / 2, modelBox.Y + modelBox.SizeY / 2, modelBox.Z + modelBox.SizeZ / 2);
            double length = Math.Max(0.001, 0.05 * Math.Max(modelBox.SizeX, Math.Max(modelBox.SizeY, modelBox.SizeZ)));
            SeriesPointCompact3D[] probe = new SeriesPointCompact3D[4];
            probe[0] = new SeriesPointCompact3D((float)centre.X, (float)centre.Y, (float)centre.Z);
            Vector3D[] axes = { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) };
            for (int k = 0; k < 3; k++)
            {
                // Each model axis goes through ModelFrame.ToChart, so the arrows follow the
                // model's own axes whatever the up axis.
                Point3D tip = centre + ModelFrame.ToChart(axes[k], up) * length;
                probe[k + 1] = new SeriesPointCompact3D((float)tip.X, (float)tip.Y, (float)tip.Z);
            }
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, probe);
            if (px == null || px.Length < 4) return;

            Point[] at = px.Take(4).Select(q => new Point(q.X, q.Y)).ToArray();
            // When all four points moved less than 0.01 pixel since the last drawing (squared
            // distance under 1e-4), the canvas is left as it is.
            if (referenceAt != null && referenceCanvas.Children.Count > 0
                && at.Zip(referenceAt, (p, q) => (p - q).LengthSquared).All(d => d < 1e-4))
            {
                return;
            }
            referenceAt = at;
            referenceCanvas.Children.Clear();
            IList<AxisReference.Arrow> arrows = AxisReference.Arrows(at[0], at[1], at[2], at[3], ReferenceArrow);
            Point middle = new Point(ReferenceSize / 2, ReferenceSize / 2);
            referenceArrows = arrows;
            // Arrows are sorted by Depth so later ones paint over earlier ones.
            foreach (AxisReference.Arrow arrow in arrows.OrderBy(a => a.Depth))
            {
                DrawReferenceArrow(arrow, middle);
            }
        }

        /// <summary>
        /// Draws one reference arrow from the canvas centre with its letter; clicking the letter
        /// looks along that axis.
        /// </summary>
        private void DrawReferenceArrow(AxisReference.Arrow a, Point centre)
        {
            Brush brush = Frozen(ReferenceColours[a.Axis]);
            // Arrows with Depth below −0.15 are drawn at 45% opacity.
            double opacity = a.Depth < -0.15 ? 0.45 : 1;
            Point tip = centre + a.Screen;
            double length = a.Screen.Length;
            Point labelAt;
            // An arrow shorter than 5 pixels points nearly along the line of sight, so it is drawn
            // as a dot with its label offset down and to the right.
            if (length < 5)
            {
                System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = brush, Opacity = opacity };
                Canvas.SetLeft(dot, centre.X - 3);
                Canvas.SetTop(dot, centre.Y - 3);
                referenceCanvas.Children.Add(dot);
                labelAt = centre + new Vector(9, 9);
            }
            else
            {
                Vector along = a.Screen / length;
                // The shaft stops 3 pixels short of the tip so the round line end doesn't stick
                // out past the 6-pixel head.
                referenceCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = centre.X,
                    Y1 = centre.Y,
                    X2 = tip.X - along.X * 3,
                    Y2 = tip.Y - along.Y * 3,
                    Stroke = brush,
                    StrokeThickness = 2,
                    Opacity = opacity,
                    StrokeStartLineCap = PenLineCap.Round
                });
                Vector across = new Vector(-along.Y, along.X);
                Point foot = tip - along * 6;
                referenceCanvas.Children.Add(new System.Windows.Shapes.Polygon
                {
                    Points = new PointCollection { tip, foot + across * 3.5, foot - across * 3.5 },
                    Fill = brush,
                    Opacity = opacity
                });
                labelAt = tip + along * 8;
            }
            TextBlock label = new TextBlock
            {
                Text = ReferenceLetters[a.Axis],
                Foreground = brush,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Opacity = opacity
            };
            label.Cursor = Cursors.Hand;
            label.ToolTip = "Look along " + ReferenceLetters[a.Axis];
            int axis = a.Axis;
            label.MouseLeftButtonUp += (s, e) =>
            {
                LookAlong(axis);
                e.Handled = true;
            };
            // The label is measured before it is laid out, so it can be centred on its point 8
            // pixels beyond the tip.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, labelAt.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, labelAt.Y - label.DesiredSize.Height / 2);
            referenceCanvas.Children.Add(label);
        }

        /// <summary>
        /// Turns the camera to a predefined view along model axis 0, 1 or 2 and refits; other
        /// values, or no parts, do nothing.
        /// </summary>
        public void LookAlong(int axis)
        {
            if (parts.Count == 0 || axis < 0 || axis > 2) return;
            Vector3D towards = ModelFrame.ToChart(new Vector3D(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0), up);
            AxisReference.Arrow arrow = referenceArrows.FirstOrDefault(r => r.Axis == axis);
            // If that axis's reference arrow already has Depth above 0.99, the direction is
            // reversed, so a second click looks from the other side.
            if (referenceArrows.Count == 3 && arrow.Depth > 0.99) towards = -towards;
            chart.View3D.Camera.SetPredefinedCamera(LookFrom(towards));
            FitView();
        }

        public bool PlanesShown
        {
            get { return planesShown; }
            // Changing the value updates the eye icon and rebuilds or removes the planes;
            // PlanesShownChanged is raised only by clicks on the eye.
            set
            {
                if (planesShown == value) return;
                planesShown = value;
                ShowEye();
                DrawPlanes();
            }
        }

        public event EventHandler PlanesShownChanged;

        /// <summary>
        /// Zero while no planes are drawn.
        /// </summary>
        internal double PlaneStep { get { return planeFills.Count > 0 ? planeStep : 0; } }

        internal int PlaneFillCount { get { return planeFills.Count; } }

        internal int PlaneLineCount { get { return planeLines.Count; } }

        internal FrameworkElement PlanesEye { get { return planesEye; } }

        private void PlanesEye_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PlanesShown = !planesShown;
            EventHandler handler = PlanesShownChanged;
            if (handler != null) handler(this, EventArgs.Empty);
            e.Handled = true;
        }

        private void ShowEye()
        {
            planesIcon.Kind = planesShown ? MaterialDesignThemes.Wpf.PackIconKind.EyeOff : MaterialDesignThemes.Wpf.PackIconKind.Eye;
            planesEye.ToolTip = planesShown ? "Hide the X, Y and Z planes" : "Show the X, Y and Z planes";
        }

        /// <summary>
        /// Picks a grid step of 1, 2 or 5 times a power of ten near a tenth of size. Example: size
        /// 37 gives cell 3.7 and step 5; size 100 gives step 10. Sizes that are zero, negative or
        /// NaN give 1.
        /// </summary>
        internal static double PlaneStepFor(double size)
        {
            if (!(size > 0)) return 1;
            double cell = size / 10;
            double decade = Math.Pow(10, Math.Floor(Math.Log10(cell)));
            foreach (double m in new double[] { 1, 2, 5, 10 })
            {
                // The tiny factor stops rounding in the logarithm from skipping an exact 1, 2 or
                // 5.
                if (cell <= m * decade * 1.0000001) return m * decade;
            }
            return 10 * decade;
        }

        /// <summary>
        /// Maps a chart axis index to the model axis whose colour it gets: with Z up, chart axis 1
        /// takes model axis 2 and chart axis 2 takes model axis 1; otherwise the index is kept.
        /// </summary>
        private int ModelAxisOf(int chartAxis)
        {
            if (up != ModelUp.Z || chartAxis <= 0) return chartAxis;
            return 3 - chartAxis;
        }

        /// <summary>
        /// Linear blend from a (t = 0) to b (t = 1), rounded per channel.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            return Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Removes any drawn planes and, while planes are shown and a model exists, draws three
        /// planes through the origin, each perpendicular to one chart axis, with a translucent
        /// fill, a grid, and a line along each axis.
        /// </summary>
        private void DrawPlanes()
        {
            View3D v = chart.View3D;
            chart.BeginUpdate();
            try
            {
                foreach (LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D r in planeFills)
                {
                    v.Rectangles.Remove(r);
                    r.Dispose();
                }
                foreach (PointLineSeries3D l in planeLines)
                {
                    v.PointLineSeries3D.Remove(l);
                    l.Dispose();
                }
                planeFills.Clear();
                planeLines.Clear();
                if (!planesShown || parts.Count == 0 || modelBox.IsEmpty) return;

                Rect3D box = modelBox;
                // The origin is added to the box so the planes, which pass through it, always
                // reach it.
                box.Union(new Point3D(0, 0, 0));
                planeStep = PlaneStepFor(Math.Max(box.SizeX, Math.Max(box.SizeY, box.SizeZ)));
                double[] lo = { box.X, box.Y, box.Z };
                double[] hi = { box.X + box.SizeX, box.Y + box.SizeY, box.Z + box.SizeZ };
                for (int k = 0; k < 3; k++)
                {
                    // Ranges are snapped outward to whole steps with one extra step on each side.
                    // Example: step 5, low −3 gives floor(−1.6) = −2, so −10; high 37 gives
                    // ceil(8.4) = 9, so 45.
                    lo[k] = Math.Floor(lo[k] / planeStep - 1) * planeStep;
                    hi[k] = Math.Ceiling(hi[k] / planeStep + 1) * planeStep;
                }
                Color background = BackgroundColour;
                // Grid lines are 22% of the way from the background toward black on light
                // backgrounds, or toward white on dark ones.
                Color ink = ColorAssist.IsLightColor(background) ? Colors.Black : Colors.White;
                Color grid = Mix(background, ink, 0.22);
                for (int k = 0; k < 3; k++)
                {
                    // u and w are the two axes lying in plane k.
                    int u = (k + 1) % 3;
                    int w = (k + 2) % 3;
                    Color axis = ReferenceColours[ModelAxisOf(k)];
                    LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D fill =
                        new LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D(v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
                        {
                            AllowUserInteraction = false,
                            Highlight = Highlight.None
                        };
                    // The centre's coordinate along k stays 0, which puts the plane through the
                    // origin.
                    double[] centre = new double[3];
                    centre[u] = (lo[u] + hi[u]) / 2;
                    centre[w] = (lo[w] + hi[w]) / 2;
                    fill.Center = new PointDoubleXYZ(centre[0], centre[1], centre[2]);
                    // Rectangle sizes are in scaled view units, so the millimetre ranges are
                    // multiplied by unitsPerMm.
                    PlaceRectangle(fill, k, (hi[u] - lo[u]) * unitsPerMm, (hi[w] - lo[w]) * unitsPerMm);
                    // Fill and emissive colour share the PlaneFillAlpha opacity; the emissive
                    // colour is a third of the axis colour and the specular colour is fully
                    // transparent.
                    Color tint = Color.FromArgb(PlaneFillAlpha, axis.R, axis.G, axis.B);
                    fill.Fill.Material.DiffuseColor = tint;
                    fill.Fill.Material.AmbientColor = tint;
                    fill.Fill.Material.SpecularColor = Color.FromArgb(0, 0, 0, 0);
                    fill.Fill.Material.EmissiveColor = Color.FromArgb(PlaneFillAlpha, (byte)(axis.R / 3), (byte)(axis.G / 3), (byte)(axis.B / 3));
                    v.Rectangles.Add(fill);
                    planeFills.Add(fill);
                    // Two serpentine polylines per plane draw the grid in both directions, with
                    // one series each instead of one per line.
                    AddPlaneLine(Serpentine(k, u, w, lo, hi), grid, 0);
                    AddPlaneLine(Serpentine(k, w, u, lo, hi), grid, 0);
                }
                // The three axis lines span the snapped ranges and are 85% axis colour over the
                // background.
                for (int k = 0; k < 3; k++)
                {
                    double[] from = new double[3];
                    double[] to = new double[3];
                    from[k] = lo[k];
                    to[k] = hi[k];
                    AddPlaneLine(new List<Point3D> { new Point3D(from[0], from[1], from[2]), new Point3D(to[0], to[1], to[2]) },
                        Mix(background, ReferenceColours[ModelAxisOf(k)], 0.85), AxisLineWidth);
                }
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Turns and sizes a plane rectangle for plane k: k = 0 is rotated 90° about Z, k = 1 keeps
        /// no rotation with width and height swapped, and k = 2 is rotated 90° about X.
        /// </summary>
        private static void PlaceRectangle(LightningChartLib.WPF.Charting.Views.View3D.Rectangle3D r, int k, double width, double height)
        {
            switch (k)
            {
                case 0:
                    r.Rotation = new PointDoubleXYZ(0, 0, 90);
                    r.Size = new SizeDoubleXY(width, height);
                    return;
                case 1:
                    r.Rotation = new PointDoubleXYZ(0, 0, 0);
                    r.Size = new SizeDoubleXY(height, width);
                    return;
                default:
                    r.Rotation = new PointDoubleXYZ(90, 0, 0);
                    r.Size = new SizeDoubleXY(width, height);
                    return;
            }
        }

        /// <summary>
        /// Builds one polyline that draws every grid line across u, one at each step along w,
        /// alternating direction so each line starts at the edge where the previous one ended.
        /// Connecting pieces run along the plane's edges, where they overlap the outermost grid
        /// lines.
        /// </summary>
        private List<Point3D> Serpentine(int k, int u, int w, double[] lo, double[] hi)
        {
            List<Point3D> path = new List<Point3D>();
            int steps = (int)Math.Round((hi[w] - lo[w]) / planeStep);
            bool forward = false;
            for (int i = 0; i <= steps; i++)
            {
                double along = lo[w] + i * planeStep;
                // The line at zero along w is left out; the axis line drawn separately covers it.
                if (Math.Abs(along) < planeStep * 1e-6) continue;
                forward = !forward;
                foreach (double across in forward ? new[] { lo[u], hi[u] } : new[] { hi[u], lo[u] })
                {
                    double[] c = new double[3];
                    c[k] = 0;
                    c[u] = across;
                    c[w] = along;
                    path.Add(new Point3D(c[0], c[1], c[2]));
                }
            }
            return path;
        }

        /// <summary>
        /// Adds a polyline series to the view and to planeLines so DrawPlanes can remove it next
        /// time.
        /// </summary>
        private void AddPlaneLine(IList<Point3D> points, Color colour, double width)
        {
            View3D v = chart.View3D;
            PointLineSeries3D line = new PointLineSeries3D(v, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            {
                PointsVisible = false,
                LineVisible = true,
                AllowUserInteraction = false
            };
            line.LineStyle.Color = colour;
            // A width of zero or less asks for a 1-pixel line with normal line optimisation; a
            // positive width is used as given.
            if (width <= 0)
            {
                line.LineStyle.LineOptimization = LineOptimization.Normal;
                line.LineStyle.Width = 1;
            }
            else
            {
                line.LineStyle.Width = width;
            }
            line.Title.Visible = false;
            line.Points = points.Select(p => new SeriesPoint3D(p.X, p.Y, p.Z)).ToArray();
            v.PointLineSeries3D.Add(line);
            planeLines.Add(line);
        }

        /// <summary>
        /// Chooses the predefined camera for the dominant component of c; ties go to X, then Y.
        /// Example: (0.2, −0.9, 0.1) gives Bottom.
        /// </summary>
        internal static PredefinedCamera LookFrom(Vector3D c)
        {
            if (Math.Abs(c.X) >= Math.Abs(c.Y) && Math.Abs(c.X) >= Math.Abs(c.Z))
            {
                return c.X > 0 ? PredefinedCamera.Right : PredefinedCamera.Left;
            }
            if (Math.Abs(c.Y) >= Math.Abs(c.Z))
            {
                return c.Y > 0 ? PredefinedCamera.Top : PredefinedCamera.Bottom;
            }
            // Along Z, a negative component gives Front and a positive one Back.
            return c.Z < 0 ? PredefinedCamera.Front : PredefinedCamera.Back;
        }

        private SeriesPoint3D ChartPoint(Point3D modelMm)
        {
            Point3D p = ModelFrame.ToChart(modelMm, up);
            return new SeriesPoint3D(p.X, p.Y, p.Z, AxisColour);
        }

        /// <summary>
        /// Setting the path camera applies it at once, resetting the view distance.
        /// </summary>
        public PathCamera Camera
        {
            get { return camera; }
            set
            {
                camera = value;
                ApplyCamera();
            }
        }

        public ModelSceneView SaveView()
        {
            return new ModelSceneView(chart.View3D.Camera);
        }

        /// <summary>
        /// Applies a saved camera and sets restored, so size changes don't refit this view until
        /// ApplyCamera runs again.
        /// </summary>
        public void RestoreView(ModelSceneView view)
        {
            if (view == null) return;
            chart.BeginUpdate();
            view.ApplyTo(chart.View3D.Camera);
            chart.EndUpdate();
            restored = true;
        }

        /// <summary>
        /// Sets the predefined camera for the path camera and a start distance, clearing restored
        /// and any pending fit. The default camera uses distance 115; others use the flat view
        /// distance for the view's plane and aspect, divided by 1.2. With hidden parts the view is
        /// then fitted to the visible ones.
        /// </summary>
        public void ApplyCamera()
        {
            restored = false;
            fitPasses = 0;
            View3D v = chart.View3D;
            v.Camera.SetPredefinedCamera(PathFrame.PresetFor(camera));
            if (camera == default(PathCamera))
            {
                v.Camera.ViewDistance = 115;
            }
            else
            {
                double across, high;
                PathFrame.PlaneFor(camera, v.Dimensions.Width, v.Dimensions.Height, v.Dimensions.Depth, out across, out high);
                // Before layout the chart has no height, so an aspect of 1.4 is assumed.
                double aspect = chart.ActualHeight > 0 ? chart.ActualWidth / chart.ActualHeight : 1.4;
                v.Camera.ViewDistance = PathFrame.FlatViewDistance(across, high, aspect, v.Camera.FieldOfViewAngle) / 1.2;
            }
            if (parts.Count > 0 && AnyHidden) FitView();
        }

        /// <summary>
        /// Only path cameras are refitted on resize, and not after RestoreView.
        /// </summary>
        private void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (camera != default(PathCamera) && parts.Count > 0 && !restored) FitView();
        }

        /// <summary>
        /// Fits the whole model when nothing is hidden, and otherwise the box of the visible parts.
        /// </summary>
        public void FitView()
        {
            if (parts.Count == 0 || modelBox.IsEmpty) return;
            FitTo(ShownBox());
        }

        /// <summary>
        /// Returns an empty box when nothing is hidden, which FitTo reads as the whole model;
        /// otherwise the union of the posed boxes of visible parts, also empty if none is visible.
        /// </summary>
        internal Rect3D ShownBox()
        {
            if (!AnyHidden) return Rect3D.Empty;
            Rect3D box = Rect3D.Empty;
            foreach (KeyValuePair<string, Placed> p in parts.Where(p => p.Value.Mesh.Visible))
            {
                Rect3D part = PartBox(p.Key);
                if (!part.IsEmpty) box.Union(part);
            }
            return box;
        }

        internal bool AnyHidden
        {
            get { return parts.Values.Any(p => !p.Mesh.Visible); }
        }

        /// <summary>
        /// Aims the camera at the box centre and starts four fit passes, the first one at once. The
        /// target is the box centre's offset from modelBox's centre, scaled by unitsPerMm; an empty
        /// box aims at the model box centre.
        /// </summary>
        public void FitTo(Rect3D box)
        {
            if (parts.Count == 0 || modelBox.IsEmpty) return;
            fitBox = box;
            Camera3D cam = chart.View3D.Camera;
            Point3D target = !box.IsEmpty
                ? new Point3D((box.X + box.SizeX / 2 - (modelBox.X + modelBox.SizeX / 2)) * unitsPerMm,
                    (box.Y + box.SizeY / 2 - (modelBox.Y + modelBox.SizeY / 2)) * unitsPerMm,
                    (box.Z + box.SizeZ / 2 - (modelBox.Z + modelBox.SizeZ / 2)) * unitsPerMm)
                : new Point3D();
            chart.BeginUpdate();
            cam.Target.X = target.X;
            cam.Target.Y = target.Y;
            cam.Target.Z = target.Z;
            chart.EndUpdate();
            fitPasses = 4;
            FitStep();
        }

        /// <summary>
        /// Returns the axis-aligned box around the part's eight posed bounding corners in chart
        /// millimetres, or an empty box for an unknown key or a part without bounds.
        /// </summary>
        public Rect3D PartBox(string key)
        {
            Placed p;
            if (key == null || !parts.TryGetValue(key, out p) || p.Bounds.IsEmpty) return Rect3D.Empty;
            Rect3D b = p.Bounds;
            Rect3D box = Rect3D.Empty;
            for (int i = 0; i < 8; i++)
            {
                box.Union(p.Motion.Transform(new Point3D(b.X + ((i & 1) != 0 ? b.SizeX : 0),
                    b.Y + ((i & 2) != 0 ? b.SizeY : 0), b.Z + ((i & 4) != 0 ? b.SizeZ : 0))));
            }
            return box;
        }

        /// <summary>
        /// Runs one fitting pass: projects the eight box corners, compares their screen span with
        /// the chart size in device pixels, and scales the camera distance so the larger ratio
        /// becomes FitFill. Nothing happens before a render or on a chart under 20 pixels, and the
        /// pass then isn't counted.
        /// </summary>
        private void FitStep()
        {
            if (fitPasses <= 0) return;
            double width = chart.ActualWidth;
            double height = chart.ActualHeight;
            if (!rendered || width < 20 || height < 20) return;
            fitPasses--;
            Rect3D box = fitBox.IsEmpty ? modelBox : fitBox;
            SeriesPointCompact3D[] corners = new SeriesPointCompact3D[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = new SeriesPointCompact3D((float)(box.X + ((i & 1) != 0 ? box.SizeX : 0)),
                    (float)(box.Y + ((i & 2) != 0 ? box.SizeY : 0)), (float)(box.Z + ((i & 4) != 0 ? box.SizeZ : 0)));
            }
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, corners);
            Point device = ToDevice(new Point(width, height));
            double spanX = px.Max(q => q.X) - px.Min(q => q.X);
            double spanY = px.Max(q => q.Y) - px.Min(q => q.Y);
            // A box that projects to under a pixel can't be measured, so fitting stops.
            if (spanX < 1 && spanY < 1)
            {
                fitPasses = 0;
                return;
            }
            // Example: corners spanning 400×200 device pixels in an 800×600 chart give max(0.5,
            // 0.33)/0.85 ≈ 0.59, so a distance of 100 becomes about 59.
            double scale = Math.Max(spanX / device.X, spanY / device.Y) / FitFill;
            Camera3D cam = chart.View3D.Camera;
            double distance = Math.Max(NearestView, Math.Min(FarthestView, cam.ViewDistance * scale));
            // Fitting stops once the scale is within 2% of 1, or when clamping leaves the distance
            // unchanged.
            if (Math.Abs(scale - 1) < 0.02 || Math.Abs(distance - cam.ViewDistance) < 1e-6)
            {
                fitPasses = 0;
                return;
            }
            chart.BeginUpdate();
            cam.ViewDistance = distance;
            chart.EndUpdate();
        }

        private void Chart_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Turntable.Keep(chart.View3D.Camera);
            pressedAt = e.GetPosition(chart);
            pressIsDouble = e.ClickCount > 1;
            EndHover();
            // A press on a part of the movable model starts a drag; the press is then forgotten
            // and marked handled, so no pick follows and the chart doesn't rotate.
            if (movableModel > 0 && TryStartMove(pressedAt.Value))
            {
                pressedAt = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Number of the rig model a left drag moves, compared with RigModel.NumberOf of the part
        /// key; 0 turns dragging off. Changing it during a drag resets the shift to zero and ends
        /// the drag, which raises a final ModelDragged with no movement.
        /// </summary>
        public int MovableModel
        {
            get { return movableModel; }
            set
            {
                if (movableModel == value) return;
                if (moveDragging)
                {
                    moveShift = default(Vector3D);
                    EndMove();
                }
                movableModel = value;
                moveCursorAt = new Point(double.NaN, double.NaN);
                chart.Cursor = null;
            }
        }

        public event EventHandler<ModelDragEventArgs> ModelDragged;

        internal bool IsMovingModel { get { return moveDragging; } }

        internal Point3D MoveHeld { get { return moveGrab + moveShift; } }

        /// <summary>
        /// Starts a drag if the pointer, in layout units, is over a visible part belonging to
        /// movableModel.
        /// </summary>
        private bool TryStartMove(Point at)
        {
            if (!rendered || parts.Count == 0) return false;
            int triangle;
            Point3D hit;
            Point device = ToDevice(at);
            string key = PartHit(device, out triangle, out hit);
            if (key == null || RigModel.NumberOf(key) != movableModel) return false;
            StartMove(key, triangle, device, true, hit);
            return true;
        }

        /// <summary>
        /// Starts a drag of the given part from one of its triangles: the grabbed point is the hit
        /// point when given, otherwise the triangle's posed centroid. The chart's primary button
        /// action is switched off for the drag and saved so EndMove restores it. An unknown key or
        /// out-of-range triangle does nothing.
        /// </summary>
        internal void StartMove(string key, int triangle, Point devicePx, bool capture = true, Point3D? grab = null)
        {
            Placed p;
            if (!parts.TryGetValue(key, out p) || triangle < 0 || triangle * 3 + 2 >= p.Part.Indices.Length) return;
            int[] ix = p.Part.Indices;
            SeriesPointCompact3D a = Posed(p, ix[triangle * 3]);
            SeriesPointCompact3D b = Posed(p, ix[triangle * 3 + 1]);
            SeriesPointCompact3D c = Posed(p, ix[triangle * 3 + 2]);
            moveGrab = grab ?? new Point3D((a.X + b.X + c.X) / 3d, (a.Y + b.Y + c.Y) / 3d, (a.Z + b.Z + c.Z) / 3d);
            moveShift = default(Vector3D);
            moveLastPx = devicePx;
            ZoomPanOptions3D options = chart.View3D.ZoomPanOptions;
            movePrimaryAction = options.DevicePrimaryButtonAction;
            options.DevicePrimaryButtonAction = UserInteractiveDeviceButtonAction3D.None;
            moveDragging = true;
            if (capture) chart.CaptureMouse();
        }

        /// <summary>
        /// Moves the held point under the pointer; moves under half a device pixel are ignored, and
        /// ModelDragged is raised only when the point actually moves.
        /// </summary>
        internal void MoveTo(Point devicePx)
        {
            if (!moveDragging) return;
            if ((devicePx - moveLastPx).Length < 0.5) return;
            moveLastPx = devicePx;
            // Solving starts from the current held point, so each move is a small correction from
            // where the point already is.
            Point3D? at = ToPointer(moveGrab + moveShift, devicePx, MoveSolves);
            if (at.HasValue && (at.Value - (moveGrab + moveShift)).Length > 0)
            {
                moveShift = at.Value - moveGrab;
                RaiseDrag(false);
            }
        }

        /// <summary>
        /// Finds a point in chart millimetres that projects onto the given device pixel, starting
        /// from and near to the given point, by Newton steps. Each step measures how a small move
        /// along each axis shifts the point on screen and takes the smallest 3D move that closes
        /// the gap, so the point mostly slides parallel to the screen. It stops within half a
        /// pixel.
        /// </summary>
        internal Point3D? ToPointer(Point3D from, Point devicePx, int solves = MoveSolves)
        {
            PointDouble3D eyeWorld = chart.View3D.Camera.GetLocationAs3DWorldCoord();
            Point3D eye = ChartMmOf(eyeWorld.X, eyeWorld.Y, eyeWorld.Z);
            double size = Math.Max(0.001, Math.Max(modelBox.SizeX, Math.Max(modelBox.SizeY, modelBox.SizeZ)));
            double distance = (from - eye).Length;
            if (double.IsNaN(distance) || distance < 1e-9) distance = size;
            // The probe step is 5% of the model size or 2% of the eye distance, whichever is
            // smaller, and a single step moves at most the model size or half the eye distance.
            double step = Math.Min(0.05 * size, 0.02 * distance);
            double reach = Math.Min(size, 0.5 * distance);
            Point3D at = from;
            for (int i = 0; i < solves; i++)
            {
                SeriesPointCompact3D[] probe =
                {
                    new SeriesPointCompact3D((float)at.X, (float)at.Y, (float)at.Z),
                    new SeriesPointCompact3D((float)(at.X + step), (float)at.Y, (float)at.Z),
                    new SeriesPointCompact3D((float)at.X, (float)(at.Y + step), (float)at.Z),
                    new SeriesPointCompact3D((float)at.X, (float)at.Y, (float)(at.Z + step))
                };
                PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, probe);
                // A failed projection on the first step returns null; on later steps the point
                // reached so far is returned.
                if (px == null || px.Length < 4) return i != 0 ? at : (Point3D?)null;
                double dx = devicePx.X - px[0].X;
                double dy = devicePx.Y - px[0].Y;
                if (dx * dx + dy * dy < 0.25) break;

                // jx and jy hold screen x and y change per millimetre along each axis; xx, xy and
                // yy form the 2×2 product of that Jacobian with its transpose.
                double[] jx = new double[3];
                double[] jy = new double[3];
                double xx = 0, xy = 0, yy = 0;
                for (int k = 0; k < 3; k++)
                {
                    jx[k] = (px[k + 1].X - px[0].X) / step;
                    jy[k] = (px[k + 1].Y - px[0].Y) / step;
                    xx += jx[k] * jx[k];
                    xy += jx[k] * jy[k];
                    yy += jy[k] * jy[k];
                }
                double det = xx * yy - xy * xy;
                if (Math.Abs(det) < 1e-12) return i != 0 ? at : (Point3D?)null;
                // The move is the Jacobian's transpose times the solution of the 2×2 system, the
                // least-norm move. Example: jx = (5,0,0), jy = (0,5,0) and a 10-pixel gap in x
                // give det 625, s = 0.4, t = 0 and a move of 2 mm along X, which is 10 pixels.
                double s = (yy * dx - xy * dy) / det;
                double t = (-xy * dx + xx * dy) / det;
                Vector3D move = new Vector3D(jx[0] * s + jy[0] * t, jx[1] * s + jy[1] * t, jx[2] * s + jy[2] * t);
                if (move.Length > reach) move *= reach / move.Length;
                at += move;
            }
            return at;
        }

        /// <summary>
        /// Positive wheel deltas zoom in; the event is marked handled so the chart doesn't zoom
        /// too.
        /// </summary>
        private void Chart_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 0) return;
            e.Handled = true;
            ZoomAt(ToDevice(e.GetPosition(chart)), e.Delta > 0);
        }

        /// <summary>
        /// Zooms one wheel step toward or away from the part point, or pointer-line point, under
        /// the given device pixel, keeping that point fixed on screen. Without such a point the
        /// camera distance is just divided or multiplied by WheelStep within NearestView and
        /// FarthestView. Either way, pending fit passes are cancelled.
        /// </summary>
        internal void ZoomAt(Point devicePx, bool nearer)
        {
            Camera3D cam = chart.View3D.Camera;
            Point3D? under = !rendered || parts.Count <= 0 || modelBox.IsEmpty ? (Point3D?)null : PointUnder(devicePx);
            if (!under.HasValue)
            {
                double distance = cam.ViewDistance;
                double next = Math.Max(NearestView, Math.Min(FarthestView, nearer ? distance / WheelStep : distance * WheelStep));
                if (Math.Abs(next - distance) < 1e-12) return;
                fitPasses = 0;
                chart.BeginUpdate();
                cam.ViewDistance = next;
                chart.EndUpdate();
                return;
            }
            PointDouble3D eye = cam.GetLocationAs3DWorldCoord();
            PointDoubleXYZ target = cam.Target;
            Point3D newTarget;
            double newDistance;
            if (!WheelCamera(new Point3D(eye.X, eye.Y, eye.Z), new Point3D(target.X, target.Y, target.Z), cam.ViewDistance,
                WorldOf(under.Value), cam.Projection == ProjectionType.Perspective, nearer, out newTarget, out newDistance))
            {
                return;
            }
            fitPasses = 0;
            chart.BeginUpdate();
            cam.Target.X = newTarget.X;
            cam.Target.Y = newTarget.Y;
            cam.Target.Z = newTarget.Z;
            cam.ViewDistance = newDistance;
            chart.EndUpdate();
        }

        /// <summary>
        /// Computes a wheel step as a scaling of target and distance about the point at, all in
        /// world coordinates. Scaling about a point keeps it at the same screen spot. Returns false
        /// when the step would change nothing. Example: eye (0,0,100), target at the origin, at =
        /// (10,0,0) and zooming in give scale 1/1.1, a new target (0.91,0,0) and distance 90.9.
        /// </summary>
        internal static bool WheelCamera(Point3D eye, Point3D target, double distance, Point3D at, bool perspective, bool nearer,
            out Point3D newTarget, out double newDistance)
        {
            newTarget = target;
            newDistance = distance;
            Vector3D look = target - eye;
            if (look.Length < 1e-12 || distance <= 0) return false;
            look.Normalize();
            double depth = Vector3D.DotProduct(at - eye, look);
            // In perspective, the target is first moved onto the line of sight at the point's
            // depth, so the distance measures how far away the point is, as long as that depth
            // lies between NearestView and FarthestView.
            if (perspective && depth >= NearestView && depth <= FarthestView)
            {
                target = eye + look * depth;
                distance = depth;
            }
            double scale = Math.Max(NearestView, Math.Min(FarthestView, nearer ? distance / WheelStep : distance * WheelStep)) / distance;
            // When zooming in would bring the point nearer than NearestView, the scale is raised
            // to NearestView/depth; a point at or behind the eye gives scale 1, which the check
            // below turns into no zoom.
            if (perspective && nearer && depth * scale < NearestView)
            {
                scale = depth > 0 ? Math.Max(scale, NearestView / depth) : 1;
            }
            // An unchanged scale, for instance when already clamped, returns false so the caller
            // leaves the camera alone.
            if (nearer ? scale >= 0.999999999999 : scale <= 1.000000000001) return false;
            newTarget = at + (target - at) * scale;
            newDistance = distance * scale;
            // Without perspective, the target is pushed back along the look direction when the
            // point would end up nearer than NearestView ahead of the eye.
            if (!perspective)
            {
                double ahead = depth * scale;
                if (ahead < NearestView) newTarget = newTarget - look * (NearestView - ahead);
            }
            return true;
        }

        /// <summary>
        /// The nearest part hit under the pixel, or else a point on the pointer line near the
        /// camera target; null when neither can be found.
        /// </summary>
        internal Point3D? PointUnder(Point devicePx)
        {
            int triangle;
            Point3D hit;
            if (PartHit(devicePx, out triangle, out hit) != null) return hit;
            return PointerLinePoint(devicePx);
        }

        private Point3D? PointerLinePoint(Point devicePx)
        {
            PointDoubleXYZ target = chart.View3D.Camera.Target;
            return ToPointer(ChartMmOf(target.X, target.Y, target.Z), devicePx, MoveSolves);
        }

        /// <summary>
        /// Scales the camera's target and distance about a world point with no clamping.
        /// </summary>
        internal void ScaleCameraAbout(Point3D at, double scale)
        {
            Camera3D cam = chart.View3D.Camera;
            cam.Target.X = at.X + (cam.Target.X - at.X) * scale;
            cam.Target.Y = at.Y + (cam.Target.Y - at.Y) * scale;
            cam.Target.Z = at.Z + (cam.Target.Z - at.Z) * scale;
            cam.ViewDistance = cam.ViewDistance * scale;
        }

        /// <summary>
        /// Converts chart millimetres, as axis values, into 3D world coordinates.
        /// </summary>
        internal Point3D WorldOf(Point3D mm)
        {
            PointDouble3D w = chart.View3D.ConvertSeriesValueTo3DWorldCoord(axisLine, mm.X, mm.Y, mm.Z);
            return new Point3D(w.X, w.Y, w.Z);
        }

        /// <summary>
        /// Inverts WorldOf per axis from where axis values 0 and 1000 land, relying on a linear
        /// axis mapping. Example: if 0 maps to world X −50 and 1000 to 283.3, world X 0 gives
        /// 50·1000/333.3 = 150 mm.
        /// </summary>
        internal Point3D ChartMmOf(double x, double y, double z)
        {
            PointDouble3D zero = chart.View3D.ConvertSeriesValueTo3DWorldCoord(axisLine, 0, 0, 0);
            PointDouble3D far = chart.View3D.ConvertSeriesValueTo3DWorldCoord(axisLine, 1000, 1000, 1000);
            return new Point3D((x - zero.X) * 1000 / (far.X - zero.X),
                (y - zero.Y) * 1000 / (far.Y - zero.Y),
                (z - zero.Z) * 1000 / (far.Z - zero.Z));
        }

        /// <summary>
        /// Ends a drag: the flag is cleared before capture is released, so the LostMouseCapture
        /// this raises finds no drag and returns. The primary button action is restored and a final
        /// ModelDragged with done set is raised.
        /// </summary>
        internal void EndMove()
        {
            if (!moveDragging) return;
            moveDragging = false;
            chart.View3D.ZoomPanOptions.DevicePrimaryButtonAction = movePrimaryAction;
            if (chart.IsMouseCaptured) chart.ReleaseMouseCapture();
            RaiseDrag(true);
        }

        /// <summary>
        /// Reports the total shift since the drag started, passed through ModelFrame.ToChart with
        /// the up axis, not the step since the last move.
        /// </summary>
        private void RaiseDrag(bool done)
        {
            EventHandler<ModelDragEventArgs> handler = ModelDragged;
            if (handler != null) handler(this, new ModelDragEventArgs(movableModel, ModelFrame.ToChart(moveShift, up), done));
        }

        private void Chart_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            EndMove();
        }

        /// <summary>
        /// The cursor is decided again only after the pointer moves 2 layout units; it shows
        /// SizeAll over parts of the movable model.
        /// </summary>
        private void ShowMoveCursor(Point at)
        {
            if ((at - moveCursorAt).Length < 2) return;
            moveCursorAt = at;
            int triangle;
            string key = rendered && parts.Count > 0 ? PartAt(at, out triangle) : null;
            chart.Cursor = key != null && RigModel.NumberOf(key) == movableModel ? Cursors.SizeAll : null;
        }

        private void Chart_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            rightPressedAt = e.GetPosition(chart);
            EndHover();
        }

        /// <summary>
        /// A right release within ClickSlop of its press, while picking, raises RightClicked with
        /// the part under the pointer, or a null key over empty space. The event is marked handled
        /// only when someone listens.
        /// </summary>
        private void Chart_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point? pressed = rightPressedAt;
            rightPressedAt = null;
            if (!picking || !pressed.HasValue) return;
            Point at = e.GetPosition(chart);
            if ((at - pressed.Value).Length > ClickSlop) return;
            int triangle;
            string key = PartAt(at, out triangle);
            EventHandler<ModelPickEventArgs> handler = RightClicked;
            if (handler == null) return;
            handler(this, new ModelPickEventArgs(key, triangle, false));
            e.Handled = true;
        }

        /// <summary>
        /// Gives the hover label text for a part key; a null or empty result shows no label.
        /// </summary>
        public Func<string, string> HoverName { get; set; }

        /// <summary>
        /// During a drag, moves only drive the drag. Otherwise the move cursor is updated, and
        /// hover runs only when a hover consumer exists and no mouse button is held.
        /// </summary>
        private void Chart_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (moveDragging)
            {
                MoveTo(ToDevice(e.GetPosition(chart)));
                return;
            }
            if (movableModel > 0 && e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
            {
                ShowMoveCursor(e.GetPosition(chart));
            }
            if ((HoverName == null && HoverParts == null) || e.LeftButton == MouseButtonState.Pressed
                || e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
            {
                EndHover();
                return;
            }
            PointerMoved(e.GetPosition(chart));
        }

        /// <summary>
        /// Records a pointer move for hover: a shown label is hidden once the pointer leaves its
        /// spot by more than ClickSlop, an outline hit test is queued, and the label timer restarts
        /// when names are wanted.
        /// </summary>
        internal void PointerMoved(Point at)
        {
            pointerInside = true;
            if (hoverBox.Visibility == Visibility.Visible && (at - hoverAt).Length > ClickSlop) HideHover();
            hoverAt = at;
            QueueOutline();
            if (HoverName == null) return;
            hoverTimer.Stop();
            hoverTimer.Start();
        }

        private void Chart_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PointerLeft();
        }

        /// <summary>
        /// Leaving the chart removes the label and outline; queued outline work then finds
        /// pointerInside false and returns.
        /// </summary>
        internal void PointerLeft()
        {
            pointerInside = false;
            EndHover();
        }

        /// <summary>
        /// When set, replaces the pick used for hover outlines, so outlines can be chosen without
        /// rendering.
        /// </summary>
        internal Func<Point, string> PickForTests { get; set; }

        internal bool OutlinePending { get { return outlineQueued; } }

        internal bool LabelWaiting { get { return hoverTimer.IsEnabled; } }

        /// <summary>
        /// Queues at most one outline hit test, at Loaded priority, which the dispatcher runs after
        /// pending render work; a burst of moves therefore costs one hit test.
        /// </summary>
        private void QueueOutline()
        {
            if (HoverParts == null || outlineQueued) return;
            outlineQueued = true;
            chart.Dispatcher.BeginInvoke(new Action(OutlineUnderPointer), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Runs the queued hit test if the pointer is still inside, parts exist, no drag is under
        /// way and no button is held. A hit passes its point on so the outline width is measured
        /// where the pointer is.
        /// </summary>
        private void OutlineUnderPointer()
        {
            outlineQueued = false;
            if (!pointerInside || HoverParts == null || parts.Count == 0 || moveDragging
                || Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed
                || Mouse.MiddleButton == MouseButtonState.Pressed)
            {
                return;
            }
            string key;
            Point3D? at = null;
            Func<Point, string> pick = PickForTests;
            if (pick != null)
            {
                key = pick(hoverAt);
            }
            else
            {
                if (!rendered) return;
                int triangle;
                Point3D hit;
                key = PartHit(ToDevice(hoverAt), out triangle, out hit);
                if (key != null) at = hit;
            }
            // A miss passes a null key, which clears the outline.
            ShowHoverOutline(key, at);
        }

        private void HideHover()
        {
            hoverTimer.Stop();
            hoverBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the label and removes the outline; presses, right presses and button-held moves
        /// call this.
        /// </summary>
        private void EndHover()
        {
            HideHover();
            ClearHoverOutline();
        }

        /// <summary>
        /// Shows the hover label 14 and 18 layout units right of and below the resting pointer, if
        /// it rests over a part with a non-empty name; otherwise the label is hidden.
        /// </summary>
        private void HoverTimer_Tick(object sender, EventArgs e)
        {
            hoverTimer.Stop();
            if (!rendered || parts.Count == 0 || !chart.IsMouseOver || HoverName == null) return;
            int triangle;
            string key = PartAt(hoverAt, out triangle);
            Func<string, string> name = HoverName;
            string text = key != null && name != null ? name(key) : null;
            if (string.IsNullOrEmpty(text))
            {
                hoverBox.Visibility = Visibility.Collapsed;
                return;
            }
            hoverText.Text = text;
            TranslateTransform shift = (TranslateTransform)hoverBox.RenderTransform;
            shift.X = hoverAt.X + 14;
            shift.Y = hoverAt.Y + 18;
            hoverBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Given a hovered key and whether Ctrl is held, returns which parts to outline and whether
        /// as a target; a null choice clears the outline.
        /// </summary>
        public Func<string, bool, HoverChoice> HoverParts { get; set; }

        internal ICollection<string> Outlined { get { return hoverOutlines.Keys; } }

        internal Color? OutlineColourOf(string key)
        {
            HoverOutline outline;
            if (!hoverOutlines.TryGetValue(key, out outline)) return null;
            return outline.Colour;
        }

        /// <summary>
        /// The outward vertex directions MakeOutlineShape computes for the part, or null for an
        /// unknown key.
        /// </summary>
        internal Vector3D[] OutlineNormalsOf(string key)
        {
            Placed p;
            if (!parts.TryGetValue(key, out p)) return null;
            return OutlineShapeOf(p).Out;
        }

        internal void HoverOn(string key)
        {
            ShowHoverOutline(key, null);
        }

        /// <summary>
        /// Asks HoverParts which parts the hovered key stands for and outlines them, measuring the
        /// width at the given point.
        /// </summary>
        private void ShowHoverOutline(string key, Point3D? at = null)
        {
            Func<string, bool, HoverChoice> choose = HoverParts;
            HoverChoice choice = key != null && choose != null
                ? choose(key, (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                : null;
            SetHoverOutline(choice != null ? choice.Parts : null, choice != null && choice.AsTarget, at);
        }

        /// <summary>
        /// Shows the outline on the given parts, keeping only visible ones with at least three
        /// vertices. The same set as now, unless marked stale, is kept and only recoloured if its
        /// target flag changed; an empty set clears the outline. Otherwise every outline is rebuilt
        /// with one width, measured at measureAt or at the centre of the parts' posed centres.
        /// </summary>
        internal void SetHoverOutline(IEnumerable<string> keys, bool asTarget = false, Point3D? measureAt = null)
        {
            HashSet<string> shown = new HashSet<string>();
            foreach (string key in keys ?? Enumerable.Empty<string>())
            {
                Placed p;
                if (parts.TryGetValue(key, out p) && p.Mesh.Visible && p.Positions.Length >= 9) shown.Add(key);
            }
            if (shown.Count > 0 && shown.SetEquals(hoverOutlines.Keys) && !outlineStale)
            {
                if (asTarget != hoverAsTarget)
                {
                    hoverAsTarget = asTarget;
                    RecolourHover();
                }
                return;
            }
            if (shown.Count == 0)
            {
                ClearHoverOutline();
                return;
            }
            hoverAsTarget = asTarget;
            Rect3D centres = Rect3D.Empty;
            foreach (string key in shown)
            {
                Placed p = parts[key];
                if (!p.Bounds.IsEmpty)
                {
                    centres.Union(p.Motion.Transform(new Point3D(p.Bounds.X + p.Bounds.SizeX / 2,
                        p.Bounds.Y + p.Bounds.SizeY / 2, p.Bounds.Z + p.Bounds.SizeZ / 2)));
                }
            }
            Point3D at = measureAt ?? (!centres.IsEmpty
                ? new Point3D(centres.X + centres.SizeX / 2, centres.Y + centres.SizeY / 2, centres.Z + centres.SizeZ / 2)
                : new Point3D());
            Vector3D sight;
            double width = OutlineWidth(at, out sight);
            chart.BeginUpdate();
            try
            {
                // The old outline is removed inside the same update as the new one is added, so no
                // frame shows both or neither.
                ClearHoverOutline();
                foreach (string key in shown)
                {
                    HoverOutline outline = MakeOutline(parts[key], width, sight);
                    if (outline != null) hoverOutlines[key] = outline;
                }
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Clearing also resets the stale flag, since there is nothing left to rebuild.
        /// </summary>
        internal void ClearHoverOutline()
        {
            outlineStale = false;
            if (hoverOutlines.Count == 0) return;
            chart.BeginUpdate();
            foreach (HoverOutline outline in hoverOutlines.Values)
            {
                chart.View3D.MeshModels.Remove(outline.Mesh);
                outline.Mesh.Dispose();
            }
            hoverOutlines.Clear();
            chart.EndUpdate();
        }

        /// <summary>
        /// Works out the outline width in millimetres that appears HoverOutlinePx wide at the given
        /// point, like GizmoRadius, and the sight direction at that point. Before a render, or when
        /// projection fails, the width is 0.4% of the model's largest side and the sight is the Z
        /// axis.
        /// </summary>
        private double OutlineWidth(Point3D at, out Vector3D sight)
        {
            double fallback = 0.004 * (modelBox.IsEmpty ? 100 : Math.Max(modelBox.SizeX, Math.Max(modelBox.SizeY, modelBox.SizeZ)));
            sight = new Vector3D(0, 0, 1);
            if (!rendered || chart.ActualWidth <= 0) return fallback;
            SeriesPointCompact3D[] probe =
            {
                new SeriesPointCompact3D((float)at.X, (float)at.Y, (float)at.Z),
                new SeriesPointCompact3D((float)at.X + 10f, (float)at.Y, (float)at.Z),
                new SeriesPointCompact3D((float)at.X, (float)at.Y + 10f, (float)at.Z),
                new SeriesPointCompact3D((float)at.X, (float)at.Y, (float)at.Z + 10f)
            };
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, probe);
            if (px == null || px.Length < 4) return fallback;
            // sx and sy hold how screen x and y change per millimetre along each chart axis.
            Vector3D sx = new Vector3D((px[1].X - px[0].X) / 10f, (px[2].X - px[0].X) / 10f, (px[3].X - px[0].X) / 10f);
            Vector3D sy = new Vector3D((px[1].Y - px[0].Y) / 10f, (px[2].Y - px[0].Y) / 10f, (px[3].Y - px[0].Y) / 10f);
            // Their cross product points along the direction in which the screen position doesn't
            // change, that is along the line of sight; it is used as the normal of every outline
            // vertex.
            Vector3D normal = Vector3D.CrossProduct(sx, sy);
            if (normal.Length > 1e-12)
            {
                normal.Normalize();
                sight = normal;
            }
            // Pixels per millimetre is the larger of the two gradients; dividing the target width
            // by it gives millimetres.
            double pxPerMm = Math.Max(sx.Length, sy.Length);
            double wanted = HoverOutlinePx * ToDevice(new Point(1, 0)).X;
            if (!(pxPerMm > 1e-6)) return fallback;
            return wanted / pxPerMm;
        }

        /// <summary>
        /// Builds the outline shell of one part: each vertex is pushed out along its outward
        /// direction by width. It uses the part's unposed positions and is placed by the part's
        /// motion like the part itself. The shell uses back-face culling with the winding
        /// MakeOutlineShape prepared, so changing either changes which faces of the shell are
        /// drawn.
        /// </summary>
        private HoverOutline MakeOutline(Placed p, double width, Vector3D sight)
        {
            OutlineShape shape = OutlineShapeOf(p);
            int count = p.Positions.Length / 3;
            if (shape.Indices.Length < 3) return null;
            // The sight direction is in the chart frame, so it is turned back by the inverse of
            // the motion's rotation into the part's own frame; a motion with no inverse leaves it
            // unturned.
            Matrix3D turn = p.Motion;
            turn.OffsetX = 0;
            turn.OffsetY = 0;
            turn.OffsetZ = 0;
            if (turn.HasInverse) turn.Invert();
            Vector3D local = turn.Transform(sight);
            PointFloat3D normal = new PointFloat3D((float)local.X, (float)local.Y, (float)local.Z);
            Color colour = OutlineColour();
            int argb = Argb(colour);
            PointFloat3D[] corners = new PointFloat3D[count];
            PointFloat3D[] normals = new PointFloat3D[count];
            int[] colours = new int[count];
            for (int i = 0; i < count; i++)
            {
                Vector3D lift = shape.Out[i] * width;
                corners[i] = new PointFloat3D((float)(p.Positions[i * 3] + lift.X),
                    (float)(p.Positions[i * 3 + 1] + lift.Y), (float)(p.Positions[i * 3 + 2] + lift.Z));
                normals[i] = normal;
                colours[i] = argb;
            }
            // All vertices share one normal and one colour, so the shell lights as a flat, even
            // band.
            MeshModel mesh = new MeshModel(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            {
                Cull = Cull.Back,
                Fill = true,
                Wireframe = false,
                Highlight = Highlight.None,
                AllowUserInteraction = false
            };
            mesh.Size.SetValues(unitsPerMm, unitsPerMm, unitsPerMm);
            PlaceLike(mesh, p.Motion);
            mesh.Create(corners, colours, normals, shape.Indices);
            chart.View3D.MeshModels.Add(mesh);
            return new HoverOutline { Mesh = mesh, Count = count, Colour = colour };
        }

        /// <summary>
        /// Sets a mesh's rotation and position from a chart-frame matrix, as Pose does for parts.
        /// </summary>
        private static void PlaceLike(MeshModel mesh, Matrix3D m)
        {
            double yaw, pitch, roll;
            ModelFrame.YawPitchRoll(m, out yaw, out pitch, out roll);
            mesh.Rotation.SetValues(yaw, pitch, roll);
            mesh.Position.SetValues(m.OffsetX, m.OffsetY, m.OffsetZ);
        }

        /// <summary>
        /// Returns the cached shape when it was built from this same positions array, compared by
        /// reference; a part placed again with a new array gets a shape built here on the calling
        /// thread.
        /// </summary>
        private OutlineShape OutlineShapeOf(Placed p)
        {
            OutlineShape shape;
            if (outlineShapes.TryGetValue(p.Part.Key, out shape) && shape.Source == p.Positions) return shape;
            shape = MakeOutlineShape(p.Positions, p.Part.Indices);
            outlineShapes[p.Part.Key] = shape;
            return shape;
        }

        /// <summary>
        /// Builds outline shapes for all parts on a low-priority background thread, largest meshes
        /// first, so hover rarely has to build one while the pointer waits.
        /// </summary>
        private void PrepareOutlineShapes()
        {
            int generation = System.Threading.Volatile.Read(ref shapesGeneration);
            // The work list copies key, positions and indices on this thread, so the worker
            // doesn't read the parts dictionary.
            List<Tuple<string, float[], int[]>> work = parts.Values
                .Where(q => q.Positions.Length >= 9 && q.Part.Indices.Length >= 3)
                .OrderByDescending(q => q.Part.Indices.Length)
                .Select(q => Tuple.Create(q.Part.Key, q.Positions, q.Part.Indices))
                .ToList();
            if (work.Count == 0) return;
            new System.Threading.Thread(() =>
            {
                foreach (Tuple<string, float[], int[]> w in work)
                {
                    // A Clear since the thread started makes it stop at the next part.
                    if (System.Threading.Volatile.Read(ref shapesGeneration) != generation) return;
                    OutlineShape known;
                    if (outlineShapes.TryGetValue(w.Item1, out known) && known.Source == w.Item2) continue;
                    OutlineShape made;
                    try
                    {
                        made = MakeOutlineShape(w.Item2, w.Item3);
                    }
                    catch (Exception)
                    {
                        // A part whose shape fails here is skipped; OutlineShapeOf builds it on
                        // demand later.
                        continue;
                    }
                    // An entry already built from the same positions array, for example on demand
                    // meanwhile, is kept; otherwise the new shape wins.
                    outlineShapes.AddOrUpdate(w.Item1, made, (key, old) => old.Source == w.Item2 ? old : made);
                }
            })
            {
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.BelowNormal,
                Name = "Model outline shapes"
            }.Start();
        }

        internal int OutlineShapesMade { get { return outlineShapes.Count; } }

        /// <summary>
        /// Computes, for each vertex, a direction pointing out of the solid it belongs to, and
        /// triangle indices with a winding to match. Vertices at the same position are welded,
        /// triangles are grouped into solids joined by shared edges, each solid's winding is judged
        /// outward or inward, and face normals are summed per welded vertex with that sign.
        /// </summary>
        private static OutlineShape MakeOutlineShape(float[] pos, int[] ix)
        {
            int vertices = pos.Length / 3;
            int triangles = ix.Length / 3;
            Dictionary<ValueTuple<long, long, long>, int> welded =
                new Dictionary<ValueTuple<long, long, long>, int>(vertices, WeldKeys.Instance);
            int[] weldOf = new int[vertices];
            for (int v = 0; v < vertices; v++)
            {
                // Positions rounded to a thousandth of a unit are treated as one vertex, so seams
                // with duplicated vertices share one outward direction.
                ValueTuple<long, long, long> key = new ValueTuple<long, long, long>(
                    (long)Math.Round(pos[v * 3] * 1000d),
                    (long)Math.Round(pos[v * 3 + 1] * 1000d),
                    (long)Math.Round(pos[v * 3 + 2] * 1000d));
                int id;
                if (!welded.TryGetValue(key, out id))
                {
                    id = welded.Count;
                    welded[key] = id;
                }
                weldOf[v] = id;
            }

            // solidOf gives each triangle the number of its solid; the largest number plus one is
            // the solid count.
            int[] solidOf = Solids(weldOf, ix);
            int solids = triangles == 0 ? 0 : solidOf.Max() + 1;
            double[] extent = new double[solids * 6];
            // extent holds six maxima per solid: +X, −X, +Y, −Y, +Z, −Z, each as the largest
            // coordinate along that signed direction, so the minima appear negated.
            for (int s = 0; s < extent.Length; s++) extent[s] = double.MinValue;
            for (int t = 0; t < triangles; t++)
            {
                for (int c = 0; c < 3; c++)
                {
                    int v = ix[t * 3 + c];
                    for (int k = 0; k < 6; k++)
                    {
                        double x = Along(pos, v, k);
                        if (x > extent[solidOf[t] * 6 + k]) extent[solidOf[t] * 6 + k] = x;
                    }
                }
            }

            double[] facing = new double[solids * 6];
            double[] volume = new double[solids];
            Vector3D[] faceNormals = new Vector3D[triangles];
            for (int t = 0; t < triangles; t++)
            {
                int e = solidOf[t] * 6;
                // The box centre is (max + min)/2, which with the negated minima is (extent[e] −
                // extent[e+1])/2; the span adds them, giving max − min.
                Point3D middle = new Point3D((extent[e] - extent[e + 1]) / 2, (extent[e + 2] - extent[e + 3]) / 2, (extent[e + 4] - extent[e + 5]) / 2);
                double span = Math.Max(extent[e] + extent[e + 1], Math.Max(extent[e + 2] + extent[e + 3], extent[e + 4] + extent[e + 5]));
                double tolerance = 0.0001 * span + 1e-9;
                Point3D a = Corner(pos, ix[t * 3]);
                Point3D b = Corner(pos, ix[t * 3 + 1]);
                Point3D c = Corner(pos, ix[t * 3 + 2]);
                faceNormals[t] = Vector3D.CrossProduct(b - a, c - a);
                // The signed volume of the solid measured from its box centre; for a closed mesh
                // it is positive when the winding points outward and negative when inward.
                volume[solidOf[t]] += Vector3D.DotProduct(a - middle, Vector3D.CrossProduct(b - middle, c - middle)) / 6;
                for (int k = 0; k < 6; k++)
                {
                    double limit = extent[e + k] - tolerance;
                    // A triangle with any corner within tolerance of the extreme in direction k
                    // adds its normal's component along k. On an outward-wound solid, triangles at
                    // the +X extreme point toward +X, so these sums come out positive.
                    if (!(Along(pos, ix[t * 3], k) < limit) || !(Along(pos, ix[t * 3 + 1], k) < limit) || !(Along(pos, ix[t * 3 + 2], k) < limit))
                    {
                        facing[e + k] += Along(faceNormals[t], k);
                    }
                }
            }

            bool[] outward = new bool[solids];
            for (int s = 0; s < solids; s++)
            {
                int plus = 0;
                int minus = 0;
                for (int k = 0; k < 6; k++)
                {
                    if (facing[s * 6 + k] > 0) plus++;
                    else if (facing[s * 6 + k] < 0) minus++;
                }
                double boxVolume = (extent[s * 6] + extent[s * 6 + 1]) * (extent[s * 6 + 2] + extent[s * 6 + 3]) * (extent[s * 6 + 4] + extent[s * 6 + 5]);
                // Directions with positive sums outvoting negative ones mean outward winding, and
                // fewer mean inward. On a tie the volume decides, counting only if it is positive
                // and more than 0.1% of the box volume. Example: an outward cube gives six
                // positive sums.
                outward[s] = plus != minus ? plus > minus : volume[s] > 0.001 * boxVolume && volume[s] > 0;
            }

            // Face normals are summed unnormalised, so larger triangles weigh more in a vertex's
            // direction.
            Vector3D[] sums = new Vector3D[welded.Count];
            for (int t = 0; t < triangles; t++)
            {
                Vector3D n = outward[solidOf[t]] ? faceNormals[t] : -faceNormals[t];
                sums[weldOf[ix[t * 3]]] += n;
                sums[weldOf[ix[t * 3 + 1]]] += n;
                sums[weldOf[ix[t * 3 + 2]]] += n;
            }
            Vector3D[] outs = new Vector3D[vertices];
            for (int v = 0; v < vertices; v++)
            {
                Vector3D n = sums[weldOf[v]];
                if (n.Length > 1e-12) n.Normalize();
                outs[v] = n;
            }

            // Triangles of outward solids get their second and third corners swapped for the
            // shell; with no outward solid the original index array is reused.
            int[] indices = ix;
            if (outward.Any(r => r))
            {
                indices = new int[ix.Length];
                for (int t = 0; t < triangles; t++)
                {
                    bool flip = outward[solidOf[t]];
                    indices[t * 3] = ix[t * 3];
                    indices[t * 3 + 1] = flip ? ix[t * 3 + 2] : ix[t * 3 + 1];
                    indices[t * 3 + 2] = flip ? ix[t * 3 + 1] : ix[t * 3 + 2];
                }
            }
            return new OutlineShape { Out = outs, Indices = indices, Source = pos };
        }

        /// <summary>
        /// Coordinate k/2 of vertex v, negated for odd k, giving the six signed directions used by
        /// extent.
        /// </summary>
        private static double Along(float[] pos, int v, int k)
        {
            double x = pos[v * 3 + k / 2];
            return k % 2 != 0 ? -x : x;
        }

        private static double Along(Vector3D d, int k)
        {
            double x = k / 2 == 0 ? d.X : k / 2 == 1 ? d.Y : d.Z;
            return k % 2 != 0 ? -x : x;
        }

        /// <summary>
        /// Groups triangles into solids with union-find: two triangles join only through an edge,
        /// between welded vertex ids, that exactly two triangles use, so open borders and edges
        /// shared by three or more triangles don't join. Solids are numbered in order of their
        /// first triangle.
        /// </summary>
        private static int[] Solids(int[] ids, int[] ix)
        {
            int triangles = ix.Length / 3;
            Dictionary<long, int> uses = new Dictionary<long, int>(ix.Length, PartAxis.EdgeKeys.Instance);
            for (int t = 0; t < triangles; t++)
            {
                for (int i = 0; i < 3; i++)
                {
                    long edge = EdgeKey(ids[ix[t * 3 + i]], ids[ix[t * 3 + (i + 1) % 3]]);
                    int n;
                    uses.TryGetValue(edge, out n);
                    uses[edge] = n + 1;
                }
            }
            int[] parent = new int[triangles];
            for (int t = 0; t < triangles; t++) parent[t] = t;
            // Finds a set's root, pointing each visited entry at its grandparent on the way to
            // keep later lookups short.
            Func<int, int> root = x =>
            {
                for (; parent[x] != x; x = parent[x])
                {
                    parent[x] = parent[parent[x]];
                }
                return x;
            };
            Dictionary<long, int> firstOf = new Dictionary<long, int>(ix.Length / 2, PartAxis.EdgeKeys.Instance);
            for (int t = 0; t < triangles; t++)
            {
                for (int i = 0; i < 3; i++)
                {
                    long edge = EdgeKey(ids[ix[t * 3 + i]], ids[ix[t * 3 + (i + 1) % 3]]);
                    if (uses[edge] != 2) continue;
                    int first;
                    if (!firstOf.TryGetValue(edge, out first))
                    {
                        firstOf[edge] = t;
                    }
                    else
                    {
                        int a = root(first);
                        int b = root(t);
                        if (a != b) parent[b] = a;
                    }
                }
            }
            Dictionary<int, int> numbers = new Dictionary<int, int>();
            int[] solidOf = new int[triangles];
            for (int t = 0; t < triangles; t++)
            {
                int r = root(t);
                int n;
                if (!numbers.TryGetValue(r, out n))
                {
                    n = numbers.Count;
                    numbers[r] = n;
                }
                solidOf[t] = n;
            }
            return solidOf;
        }

        /// <summary>
        /// Packs an edge's two vertex ids with the smaller in the high 32 bits, so both directions
        /// of an edge give one key.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            if (a >= b) return (long)b << 32 | (uint)a;
            return (long)a << 32 | (uint)b;
        }

        private static Point3D Corner(float[] pos, int v)
        {
            return new Point3D(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
        }

        /// <summary>
        /// On a light background the outline uses the theme's primary colour, or the secondary
        /// colour for it when shown as a target; on a dark one, a brightened highlight or target
        /// colour.
        /// </summary>
        private Color OutlineColour()
        {
            if (ColorAssist.IsLightColor(BackgroundColour))
            {
                return hoverAsTarget ? AppTheme.SecondaryFor(AppTheme.PrimaryColor) : AppTheme.PrimaryColor;
            }
            return Brighter(hoverAsTarget ? TargetColour : HighlightColour);
        }

        /// <summary>
        /// Moves a colour's HSL lightness 40% of the way toward white, keeping hue and saturation.
        /// Example: (0, 0, 255) has lightness 0.5, which becomes 0.7, giving (102, 102, 255).
        /// </summary>
        internal static Color Brighter(Color c)
        {
            double r = c.R / 255d;
            double g = c.G / 255d;
            double b = c.B / 255d;
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double light = (max + min) / 2;
            double saturation = 0;
            double hue = 0;
            if (max > min)
            {
                double delta = max - min;
                saturation = light > 0.5 ? delta / (2 - max - min) : delta / (max + min);
                hue = max == r ? (g - b) / delta + (g < b ? 6 : 0) : max == g ? (b - r) / delta + 2 : (r - g) / delta + 4;
                hue /= 6;
            }
            light += (1 - light) * 0.4;
            if (saturation == 0)
            {
                byte grey = (byte)Math.Round(light * 255);
                return Color.FromRgb(grey, grey, grey);
            }
            double q = light < 0.5 ? light * (1 + saturation) : light + saturation - light * saturation;
            double p = 2 * light - q;
            return Color.FromRgb(Channel(p, q, hue + 1d / 3), Channel(p, q, hue), Channel(p, q, hue - 1d / 3));
        }

        /// <summary>
        /// Standard hue-to-channel step of HSL-to-RGB, wrapping t into 0..1 and clamping the
        /// result.
        /// </summary>
        private static byte Channel(double p, double q, double t)
        {
            if (t < 0) t++;
            if (t > 1) t--;
            double v = t < 1d / 6 ? p + (q - p) * 6 * t
                : t < 0.5 ? q
                : t < 2d / 3 ? p + (q - p) * (2d / 3 - t) * 6
                : p;
            return (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
        }

        /// <summary>
        /// Packs a colour as the opaque ARGB integer the meshes take.
        /// </summary>
        private static int Argb(Color c)
        {
            return unchecked((int)0xFF000000) | c.R << 16 | c.G << 8 | c.B;
        }

        /// <summary>
        /// Refills an outline mesh's vertex colours only where the colour has changed.
        /// </summary>
        private void RecolourHover()
        {
            if (hoverOutlines.Count == 0) return;
            chart.BeginUpdate();
            foreach (KeyValuePair<string, HoverOutline> outline in hoverOutlines)
            {
                Color colour = OutlineColour();
                if (colour == outline.Value.Colour) continue;
                outline.Value.Colour = colour;
                int[] colours = new int[outline.Value.Count];
                int argb = Argb(colour);
                for (int i = 0; i < colours.Length; i++) colours[i] = argb;
                outline.Value.Mesh.UpdateFillColors(colours);
            }
            chart.EndUpdate();
        }

        internal string HoverShown
        {
            get { return hoverBox.Visibility != Visibility.Visible ? null : hoverText.Text; }
        }

        /// <summary>
        /// Runs hover for a point at once, without the timer: outline if rendered, then the label.
        /// </summary>
        internal void HoverAt(Point at)
        {
            hoverAt = at;
            if (rendered)
            {
                int triangle;
                ShowHoverOutline(PartAt(at, out triangle), null);
            }
            HoverTimer_Tick(this, EventArgs.Empty);
        }

        /// <summary>
        /// A left double-click on a part fits the view to that part, and on empty space fits the
        /// whole shown model; on the movable model it does nothing, since that press starts a drag.
        /// </summary>
        private void Chart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || parts.Count == 0) return;
            int triangle;
            string key = PartAt(e.GetPosition(chart), out triangle);
            if (key != null && movableModel > 0 && RigModel.NumberOf(key) == movableModel) return;
            if (key != null)
            {
                FitTo(PartBox(key));
                return;
            }
            FitView();
        }

        /// <summary>
        /// A release first queues an outline for the new pointer position. It ends a drag and marks
        /// it handled, and otherwise raises Picked when picking is on, the press wasn't part of a
        /// double-click and the pointer moved at most ClickSlop. Ctrl adds to the pick.
        /// </summary>
        private void Chart_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            QueueOutline();
            if (moveDragging)
            {
                MoveTo(ToDevice(e.GetPosition(chart)));
                EndMove();
                pressedAt = null;
                e.Handled = true;
                return;
            }
            Point? pressed = pressedAt;
            pressedAt = null;
            if (pressIsDouble) return;
            if (!picking || !pressed.HasValue) return;
            Point at = e.GetPosition(chart);
            if ((at - pressed.Value).Length > ClickSlop) return;
            int triangle;
            string key = PartAt(at, out triangle);
            EventHandler<ModelPickEventArgs> handler = Picked;
            if (handler != null)
            {
                handler(this, new ModelPickEventArgs(key, triangle, (Keyboard.Modifiers & ModifierKeys.Control) != 0));
            }
        }

        /// <summary>
        /// Hit tests at a point in layout units; returns the part key and triangle index, or null
        /// and −1.
        /// </summary>
        public string PartAt(Point at, out int triangle)
        {
            Point3D hit;
            return PartHit(ToDevice(at), out triangle, out hit);
        }

        /// <summary>
        /// Finds the nearest visible part triangle under a device pixel along the pointer line.
        /// Each part is tested in its own unposed frame, first its bounding box and then its
        /// triangles, nearer than the best hit found so far. The hit point is returned in chart
        /// millimetres.
        /// </summary>
        internal string PartHit(Point devicePx, out int triangle, out Point3D at)
        {
            triangle = -1;
            at = default(Point3D);
            PointerLine line;
            if (parts.Count == 0 || !TryPointerLine(devicePx, out line)) return null;
            // The line parameter where camera depth reaches NearClip; hits before it are ignored.
            // Example: a near point at depth 50 and far point at 100 give (0.5 − 50)/50 = −0.99,
            // so hits slightly behind the near point still count.
            double from = (NearClip - line.Depth0) / line.DepthPerT;
            double nearest = double.MaxValue;
            string hit = null;
            foreach (Placed p in parts.Values)
            {
                if (!p.Mesh.Visible || p.Bounds.IsEmpty) continue;
                // Origin and direction go through the same affine inverse, so a parameter means
                // the same point in both frames and hits from different parts compare directly.
                Matrix3D back = p.Motion;
                if (!back.HasInverse) continue;
                back.Invert();
                Point3D origin = back.Transform(line.Origin);
                Vector3D way = back.Transform(line.Way);
                double near, far;
                // The part is skipped when the line misses its box, the box lies wholly before the
                // near limit, or starts beyond the best hit so far.
                if (!LineMeetsBox(origin, way, p.Bounds, out near, out far) || far <= from || near >= nearest) continue;
                double t;
                int found = FirstTriangle(origin, way, from, nearest, p.Positions, p.Part.Indices, out t);
                if (found >= 0)
                {
                    nearest = t;
                    hit = p.Part.Key;
                    triangle = found;
                }
            }
            if (hit != null) at = line.Origin + nearest * line.Way;
            return hit;
        }

        /// <summary>
        /// Builds the line in chart millimetres through the pixel by solving for two points under
        /// it: one starting at the camera target, one halfway between eye and target. Both must
        /// land within 1.5 pixels, and the second must be nearer the eye than the first; the line's
        /// depth is kept as a start value and change per unit parameter.
        /// </summary>
        private bool TryPointerLine(Point devicePx, out PointerLine line)
        {
            line = default(PointerLine);
            Camera3D cam = chart.View3D.Camera;
            PointDouble3D eyeWorld = cam.GetLocationAs3DWorldCoord();
            PointDoubleXYZ targetWorld = cam.Target;
            Point3D eye = new Point3D(eyeWorld.X, eyeWorld.Y, eyeWorld.Z);
            Vector3D view = new Point3D(targetWorld.X, targetWorld.Y, targetWorld.Z) - eye;
            if (view.Length < 1e-12) return false;
            view.Normalize();
            Point3D eyeMm = ChartMmOf(eyeWorld.X, eyeWorld.Y, eyeWorld.Z);
            Point3D targetMm = ChartMmOf(targetWorld.X, targetWorld.Y, targetWorld.Z);
            Point3D? far = ToPointer(targetMm, devicePx, PointerLineSolves);
            Point3D? near = ToPointer(eyeMm + 0.5 * (targetMm - eyeMm), devicePx, PointerLineSolves);
            if (!far.HasValue || !near.HasValue || !Lands(far.Value, devicePx) || !Lands(near.Value, devicePx)) return false;
            double nearDepth = Vector3D.DotProduct(WorldOf(near.Value) - eye, view);
            double farDepth = Vector3D.DotProduct(WorldOf(far.Value) - eye, view);
            if (farDepth - nearDepth < 1e-9) return false;
            line = new PointerLine
            {
                Origin = near.Value,
                Way = far.Value - near.Value,
                Depth0 = nearDepth,
                DepthPerT = farDepth - nearDepth
            };
            return true;
        }

        /// <summary>
        /// Whether a chart-millimetre point projects within 1.5 device pixels of the pixel on each
        /// axis.
        /// </summary>
        private bool Lands(Point3D mm, Point devicePx)
        {
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine,
                new[] { new SeriesPointCompact3D((float)mm.X, (float)mm.Y, (float)mm.Z) });
            return px != null && px.Length == 1 && Math.Abs(px[0].X - devicePx.X) <= 1.5 && Math.Abs(px[0].Y - devicePx.Y) <= 1.5;
        }

        /// <summary>
        /// Returns the index of the nearest triangle hit strictly between from and before, with its
        /// parameter in t, or −1 with t left at before.
        /// </summary>
        internal static int FirstTriangle(Point3D o, Vector3D d, double from, double before, float[] positions, int[] indices, out double t)
        {
            t = before;
            int found = -1;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                double hit;
                if (LineMeetsTriangle(o, d, positions, indices[i], indices[i + 1], indices[i + 2], out hit) && !(hit <= from) && !(hit >= t))
                {
                    t = hit;
                    found = i / 3;
                }
            }
            return found;
        }

        /// <summary>
        /// Line-triangle intersection by the Möller-Trumbore method; t is the line parameter, which
        /// may be negative since the line isn't limited to one side. Triangles seen edge-on are
        /// rejected by a determinant test relative to edge and direction lengths.
        /// </summary>
        internal static bool LineMeetsTriangle(Point3D o, Vector3D d, float[] p, int a, int b, int c, out double t)
        {
            t = 0;
            double ax = p[a * 3];
            double ay = p[a * 3 + 1];
            double az = p[a * 3 + 2];
            double e1x = p[b * 3] - ax;
            double e1y = p[b * 3 + 1] - ay;
            double e1z = p[b * 3 + 2] - az;
            double e2x = p[c * 3] - ax;
            double e2y = p[c * 3 + 1] - ay;
            double e2z = p[c * 3 + 2] - az;
            double px = d.Y * e2z - d.Z * e2y;
            double py = d.Z * e2x - d.X * e2z;
            double pz = d.X * e2y - d.Y * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            double scale = Math.Sqrt((e1x * e1x + e1y * e1y + e1z * e1z) * (e2x * e2x + e2y * e2y + e2z * e2z)) * d.Length;
            if (!(Math.Abs(det) > 1e-12 * scale)) return false;
            double inv = 1 / det;
            double tx = o.X - ax;
            double ty = o.Y - ay;
            double tz = o.Z - az;
            double u = (tx * px + ty * py + tz * pz) * inv;
            // Barycentric limits have a tolerance of about 1e-9, so hits on shared edges aren't
            // lost between two triangles.
            if (u < -1e-9 || u > 1.000000001) return false;
            double qx = ty * e1z - tz * e1y;
            double qy = tz * e1x - tx * e1z;
            double qz = tx * e1y - ty * e1x;
            double v = (d.X * qx + d.Y * qy + d.Z * qz) * inv;
            if (v < -1e-9 || u + v > 1.000000001) return false;
            t = (e2x * qx + e2y * qy + e2z * qz) * inv;
            return true;
        }

        /// <summary>
        /// Slab test of a line against a box padded by a millionth of its largest side; near and
        /// far return the parameter interval inside the box.
        /// </summary>
        internal static bool LineMeetsBox(Point3D o, Vector3D d, Rect3D box, out double near, out double far)
        {
            near = double.NegativeInfinity;
            far = double.PositiveInfinity;
            double pad = 1e-6 * Math.Max(box.SizeX, Math.Max(box.SizeY, box.SizeZ)) + 1e-9;
            return Slab(o.X, d.X, box.X - pad, box.X + box.SizeX + pad, ref near, ref far)
                && Slab(o.Y, d.Y, box.Y - pad, box.Y + box.SizeY + pad, ref near, ref far)
                && Slab(o.Z, d.Z, box.Z - pad, box.Z + box.SizeZ + pad, ref near, ref far);
        }

        private static bool Slab(double o, double d, double low, double high, ref double near, ref double far)
        {
            // A direction component of about zero can't cross this slab, so the line is inside for
            // all parameters or none.
            if (Math.Abs(d) < 1e-300) return o >= low && o <= high;
            double a = (low - o) / d;
            double b = (high - o) / d;
            if (a > b)
            {
                double swap = a;
                a = b;
                b = swap;
            }
            if (a > near) near = a;
            if (b < far) far = b;
            return near <= far;
        }

        /// <summary>
        /// The screen position, in layout units, of a triangle's posed centroid, or null for an
        /// unknown key or index.
        /// </summary>
        internal Point? ScreenPointOf(string key, int triangle)
        {
            Placed p;
            if (!parts.TryGetValue(key, out p) || triangle < 0 || triangle * 3 + 2 >= p.Part.Indices.Length) return null;
            int[] ix = p.Part.Indices;
            SeriesPointCompact3D[] corners = { Posed(p, ix[triangle * 3]), Posed(p, ix[triangle * 3 + 1]), Posed(p, ix[triangle * 3 + 2]) };
            PointInt[] px = chart.View3D.ConvertSeriesPointsToScreenCoords(axisLine, corners);
            return FromDevice(new Point((px[0].X + px[1].X + px[2].X) / 3d, (px[0].Y + px[1].Y + px[2].Y) / 3d));
        }

        private static SeriesPointCompact3D Posed(Placed p, int i)
        {
            Point3D at = p.Motion.Transform(new Point3D(p.Positions[i * 3], p.Positions[i * 3 + 1], p.Positions[i * 3 + 2]));
            return new SeriesPointCompact3D((float)at.X, (float)at.Y, (float)at.Z);
        }

        /// <summary>
        /// Converts layout units to device pixels for the window's DPI; before the chart is in a
        /// window the point is returned unchanged.
        /// </summary>
        private Point ToDevice(Point dip)
        {
            PresentationSource source = PresentationSource.FromVisual(chart);
            if (source == null || source.CompositionTarget == null) return dip;
            return source.CompositionTarget.TransformToDevice.Transform(dip);
        }

        private Point FromDevice(Point device)
        {
            PresentationSource source = PresentationSource.FromVisual(chart);
            if (source == null || source.CompositionTarget == null) return device;
            return source.CompositionTarget.TransformFromDevice.Transform(device);
        }

        /// <summary>
        /// Detaches the events added with += and the timer, clears the model, gizmo and overlay,
        /// and disposes the chart; the object isn't usable afterwards.
        /// </summary>
        public void Dispose()
        {
            AppTheme.Changed -= AppTheme_Changed;
            chart.SizeChanged -= Chart_SizeChanged;
            chart.AfterRendering -= Chart_AfterRendering;
            chart.View3D.CameraViewChanged -= View3D_CameraViewChanged;
            hoverTimer.Stop();
            hoverTimer.Tick -= HoverTimer_Tick;
            chart.MouseLeave -= Chart_MouseLeave;
            pointerInside = false;
            HoverParts = null;
            Clear();
            RemoveGizmo();
            overlay.Children.Clear();
            host.Children.Clear();
            chart.Dispose();
        }

        /// <summary>
        /// One colour per axis index 0 to 2, used for reference arrows, plane fills and plane axis
        /// lines.
        /// </summary>
        private static readonly Color[] ReferenceColours =
        {
            Color.FromRgb(229, 57, 53),
            Color.FromRgb(67, 160, 71),
            Color.FromRgb(30, 136, 229)
        };

        private static readonly string[] ReferenceLetters = { "X", "Y", "Z" };

        /// <summary>
        /// One glyph stroke: points in model millimetres, colour, and whether its end gets an
        /// arrowhead.
        /// </summary>
        private sealed class GlyphStroke
        {
            public List<Point3D> Points;
            public Color Colour;
            public bool Head;
        }

        /// <summary>
        /// A part as placed: its vertices in scaled chart-frame millimetres, its mesh and vertex
        /// colours in mesh order, its motion in the chart frame, and its unposed bounds.
        /// </summary>
        private sealed class Placed
        {
            public ModelPart Part;
            public MeshModel Mesh;
            public float[] Positions;
            /// <summary>
            /// One packed colour per mesh vertex; for flat-shaded parts, one per triangle corner.
            /// </summary>
            public int[] Colors;
            public Matrix3D Motion = Matrix3D.Identity;
            public Rect3D Bounds = Rect3D.Empty;
        }

        /// <summary>
        /// One cable: points in model millimetres, tube radius in millimetres, and a packed ARGB
        /// colour.
        /// </summary>
        public sealed class CableShape
        {
            public CableShape(IList<Point3D> points, double radius, int colour)
            {
                Points = points;
                Radius = radius;
                Colour = colour;
            }

            public IList<Point3D> Points { get; private set; }

            public double Radius { get; private set; }

            public int Colour { get; private set; }
        }

        /// <summary>
        /// A shown outline mesh, its vertex count for refilling colours, and its current colour.
        /// </summary>
        private sealed class HoverOutline
        {
            public MeshModel Mesh;
            public int Count;
            public Color Colour;
        }

        /// <summary>
        /// Outward vertex directions and shell indices for a part; Source is the positions array
        /// they came from, used as the cache's validity check.
        /// </summary>
        private sealed class OutlineShape
        {
            public Vector3D[] Out;
            public int[] Indices;
            public float[] Source;
        }

        /// <summary>
        /// Equality for welded position keys compares all three rounded coordinates; the hash mixes
        /// them by multiply, xor and shift and folds the high half onto the low half.
        /// </summary>
        private sealed class WeldKeys : IEqualityComparer<ValueTuple<long, long, long>>
        {
            public static readonly WeldKeys Instance = new WeldKeys();

            public bool Equals(ValueTuple<long, long, long> a, ValueTuple<long, long, long> b)
            {
                return a.Item1 == b.Item1 && a.Item2 == b.Item2 && a.Item3 == b.Item3;
            }

            public int GetHashCode(ValueTuple<long, long, long> key)
            {
                unchecked
                {
                    ulong h = (ulong)(key.Item1 * -7046029254386353131L);
                    h = (h ^ h >> 29 ^ (ulong)key.Item2) * 13787848793156543929UL;
                    h = (h ^ h >> 31 ^ (ulong)key.Item3) * 10723151780598845931UL;
                    return (int)(h >> 32) ^ (int)h;
                }
            }
        }

        /// <summary>
        /// Collects tubes and cones as flat vertex, normal, colour and index lists for one
        /// MeshModel.
        /// </summary>
        private sealed class GizmoMesh
        {
            private const int TubeSides = 12;
            private const int ConeSides = 16;

            public readonly List<PointFloat3D> Positions = new List<PointFloat3D>();
            public readonly List<PointFloat3D> Normals = new List<PointFloat3D>();
            public readonly List<int> Colours = new List<int>();
            public readonly List<int> Indices = new List<int>();

            /// <summary>
            /// Draws a polyline as tubes of the given radius, one per segment; with a positive cone
            /// length the last coneLength of the line becomes a cone of coneRadius ending at the
            /// tip. Lines with fewer than two points add nothing.
            /// </summary>
            public void Stroke(List<Point3D> points, int colour, double radius, double coneLength, double coneRadius)
            {
                if (points.Count < 2) return;
                if (coneLength > 0)
                {
                    Point3D tip = points[points.Count - 1];
                    Vector3D along = tip - points[points.Count - 2];
                    if (along.Length > 1e-9)
                    {
                        along.Normalize();
                        Point3D foot = tip - along * coneLength;
                        // The last point is replaced by the cone's foot, so the tube ends where
                        // the cone begins.
                        points = points.Take(points.Count - 1).Concat(new[] { foot }).ToList();
                        Cone(foot, tip, coneRadius, colour);
                    }
                }
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    Tube(points[i], points[i + 1], radius, colour);
                }
            }

            /// <summary>
            /// Builds a frame perpendicular to d, crossing with X unless d is close to X, so the
            /// result is never near zero.
            /// </summary>
            private static void Frame(Vector3D d, out Vector3D u, out Vector3D w)
            {
                u = Vector3D.CrossProduct(d, Math.Abs(d.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
                u.Normalize();
                w = Vector3D.CrossProduct(d, u);
            }

            private void Add(Point3D p, Vector3D n, int colour)
            {
                Positions.Add(new PointFloat3D((float)p.X, (float)p.Y, (float)p.Z));
                Normals.Add(new PointFloat3D((float)n.X, (float)n.Y, (float)n.Z));
                Colours.Add(colour);
            }

            /// <summary>
            /// Adds an open cylinder with TubeSides sides between a and b; normals point straight
            /// out, and a zero-length segment adds nothing.
            /// </summary>
            private void Tube(Point3D a, Point3D b, double r, int colour)
            {
                Vector3D along = b - a;
                if (along.Length < 1e-9) return;
                along.Normalize();
                Vector3D u, w;
                Frame(along, out u, out w);
                int first = Positions.Count;
                for (int i = 0; i < TubeSides; i++)
                {
                    double angle = 2 * Math.PI * i / TubeSides;
                    Vector3D n = u * Math.Cos(angle) + w * Math.Sin(angle);
                    Add(a + n * r, n, colour);
                    Add(b + n * r, n, colour);
                }
                for (int i = 0; i < TubeSides; i++)
                {
                    int k = first + 2 * i;
                    int l = first + 2 * ((i + 1) % TubeSides);
                    // Each side is a quad of two triangles between ring vertices k, l and their
                    // copies at b, wrapping around to the first side.
                    Indices.AddRange(new[] { k, l, k + 1, k + 1, l, l + 1 });
                }
            }

            /// <summary>
            /// Adds a cone with ConeSides sides and a flat base cap facing back along the axis.
            /// </summary>
            private void Cone(Point3D foot, Point3D tip, double r, int colour)
            {
                Vector3D along = tip - foot;
                double length = along.Length;
                if (length < 1e-9) return;
                along.Normalize();
                Vector3D u, w;
                Frame(along, out u, out w);
                int first = Positions.Count;
                for (int i = 0; i < ConeSides; i++)
                {
                    double angle = 2 * Math.PI * i / ConeSides;
                    Vector3D radial = u * Math.Cos(angle) + w * Math.Sin(angle);
                    // The side normal radial·length + along·r is perpendicular to the slant line,
                    // which runs along·length − radial·r, so the sides light as a smooth cone.
                    Vector3D n = radial * length + along * r;
                    n.Normalize();
                    Add(foot + radial * r, n, colour);
                    Add(tip, n, colour);
                }
                for (int i = 0; i < ConeSides; i++)
                {
                    Indices.AddRange(new[] { first + 2 * i, first + 2 * ((i + 1) % ConeSides), first + 2 * i + 1 });
                }
                // The base cap has its own vertices with normals facing back, so it lights as a
                // flat disc.
                int baseCentre = Positions.Count;
                Add(foot, -along, colour);
                for (int i = 0; i < ConeSides; i++)
                {
                    double angle = 2 * Math.PI * i / ConeSides;
                    Add(foot + (u * Math.Cos(angle) + w * Math.Sin(angle)) * r, -along, colour);
                }
                for (int i = 0; i < ConeSides; i++)
                {
                    Indices.AddRange(new[] { baseCentre, baseCentre + 1 + i, baseCentre + 1 + (i + 1) % ConeSides });
                }
            }
        }

        /// <summary>
        /// A line through chart-millimetre space: Origin + t·Way, with the camera depth at t = 0
        /// and the change in depth per unit t.
        /// </summary>
        private struct PointerLine
        {
            public Point3D Origin;
            public Vector3D Way;
            public double Depth0;
            public double DepthPerT;
        }
    }
}
