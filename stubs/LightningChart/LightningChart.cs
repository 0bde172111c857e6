// Stand-in for LightningChart (LightningChartLib.WPF.Charting.LightningChart, Arction's chart renderer); not the
// real library. Written from how Contours calls it. The chart is a WPF Control the code hosts, handles and measures.
// It keeps what the code sets on it and on its views, holds the series data, and raises the events the program
// follows; it draws nothing (it paints a transparent ground only so the mouse reaches it), and SaveToFile reports
// false. After each batch of changes it raises AfterRendering, as the library does after it has drawn a frame.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LightningChartLib.WPF.Charting.Extensions;

namespace LightningChartLib.WPF.Charting
{
    public class LightningChart : System.Windows.Controls.Control, IDisposable
    {
        private readonly Views.ViewXY.ViewXY viewXY;
        private readonly Views.View3D.View3D view3D;
        private ChartManager.ChartManager chartManager;
        private int updateDepth;
        private bool cameraChangedInUpdate;
        private bool afterRenderingQueued;
        private bool disposed;
        private MouseButton? pressed;

        public LightningChart()
            : this(null)
        {
        }

        public LightningChart(RenderingSettings settings)
        {
            // Kept but never read here; the library sets up its renderer from these settings.
            Settings = settings;
            Title = new ChartTitle();
            ChartBackground = new Fill(Color.FromRgb(0x10, 0x10, 0x20), Color.FromRgb(0x28, 0x28, 0x48), GradientFill.Linear);
            ChartRenderOptions = new ChartRenderOptions();
            ChartName = string.Empty;
            viewXY = new Views.ViewXY.ViewXY(this);
            view3D = new Views.View3D.View3D(this);
            ViewXY = viewXY;
            View3D = view3D;
            SnapsToDevicePixels = true;
        }

        /// <summary>The library's licence key for the application. The stand-in takes it and checks nothing.</summary>
        public static void SetDeploymentKey(string key)
        {
            DeploymentKey = key;
        }

        internal static string DeploymentKey { get; private set; }

        /// <summary>Raised after the chart has (not) drawn a batch of changes.</summary>
        public event AfterRenderingHandler AfterRendering;

        /// <summary>A press and release of a mouse button on the chart.</summary>
        public event MouseButtonEventHandler MouseClick;

        public string ChartName { get; set; }

        public ChartTitle Title { get; private set; }

        public Fill ChartBackground { get; private set; }

        public ChartRenderOptions ChartRenderOptions { get; private set; }

        public ActiveView ActiveView { get; set; } = ActiveView.ViewXY;

        /// <summary>The 2D view; null once the chart is disposed.</summary>
        public Views.ViewXY.ViewXY ViewXY { get; private set; }

        /// <summary>The 3D view; null once the chart is disposed.</summary>
        public Views.View3D.View3D View3D { get; private set; }

        /// <summary>The manager the chart is listed in; setting it lists the chart there and off the old one.</summary>
        public ChartManager.ChartManager ChartManager
        {
            get { return chartManager; }
            set
            {
                if (ReferenceEquals(chartManager, value))
                {
                    return;
                }
                if (chartManager != null)
                {
                    chartManager.Charts.Remove(this);
                }
                chartManager = value;
                if (chartManager != null && !chartManager.Charts.Contains(this))
                {
                    chartManager.Charts.Add(this);
                }
            }
        }

        internal RenderingSettings Settings { get; private set; }

        /// <summary>Starts a batch of changes; the chart follows them at the matching EndUpdate.</summary>
        /// <returns>How many batches are open.</returns>
        public int BeginUpdate()
        {
            return ++updateDepth;
        }

        /// <summary>Ends a batch of changes; the last one lets the chart follow them.</summary>
        /// <returns>How many batches are still open.</returns>
        public int EndUpdate()
        {
            if (updateDepth > 0)
            {
                updateDepth--;
            }
            if (updateDepth == 0)
            {
                if (cameraChangedInUpdate)
                {
                    cameraChangedInUpdate = false;
                    view3D.RaiseCameraViewChanged();
                }
                Invalidate();
            }
            return updateDepth;
        }

        /// <summary>Writes a picture of the chart. The stand-in draws nothing, so it has none to write.</summary>
        public bool SaveToFile(string path)
        {
            return false;
        }

        /// <summary>The size of a text in the font, in pixels: the stand-in measures by character count.</summary>
        public PointInt MeasureText(string text, WpfFont font)
        {
            double size = font != null && font.Size > 0 ? font.Size : 12;
            double perChar = size * (font != null && font.Bold ? 0.6 : 0.55);
            double width = (text ?? string.Empty).Length * perChar;
            return new PointInt((int)Math.Ceiling(width * DpiScale), (int)Math.Ceiling(size * 1.33 * DpiScale));
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            ChartManager = null;
            AfterRendering = null;
            MouseClick = null;
            viewXY.Dispose();
            view3D.Dispose();
            ViewXY = null;
            View3D = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>Pixels per device-independent unit, as the screen the chart is on has it.</summary>
        internal double DpiScale
        {
            get
            {
                double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
                return scale > 0 ? scale : 1;
            }
        }

        /// <summary>Something the chart shows changed: it follows once no batch is open.</summary>
        internal void Invalidate()
        {
            if (disposed || updateDepth > 0)
            {
                return;
            }
            InvalidateVisual();
        }

        /// <summary>The 3D camera moved: CameraViewChanged is raised now, or at the end of the open batch.</summary>
        internal void CameraChanged()
        {
            if (disposed)
            {
                return;
            }
            if (updateDepth > 0)
            {
                cameraChangedInUpdate = true;
                return;
            }
            view3D.RaiseCameraViewChanged();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Transparent, so the chart is hit by the mouse; the stand-in draws nothing more.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            DpiExtensions.Scale = DpiScale;
            if (!afterRenderingQueued && !disposed)
            {
                afterRenderingQueued = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Rendered));
            }
        }

        private void Rendered()
        {
            afterRenderingQueued = false;
            if (disposed)
            {
                return;
            }
            if (ActiveView == ActiveView.ViewXY)
            {
                viewXY.ColourPoints();
            }
            AfterRendering?.Invoke(this, new AfterRenderingEventArgs());
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            pressed = e.ChangedButton;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (pressed == e.ChangedButton)
            {
                pressed = null;
                MouseClick?.Invoke(this, e);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (!IsMouseCaptured)
            {
                pressed = null;
            }
        }
    }
}
