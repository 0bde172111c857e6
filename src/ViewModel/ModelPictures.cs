using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using log4net;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Series3D;

namespace CyreNia.ViewModel
{
    /// <summary>Pictures of a model, for the AI to look at once it's parsed.
    /// The scene is drawn on a chart in an off-screen window and photographed
    /// from several views, tinting each part differently and labelling the
    /// biggest ones.</summary>
    internal static class ModelPictures
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModelPictures));
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The chart is set up the moment it's shown; rendering it is a separate,
        // later event, and a picture taken too soon is of an empty chart.
        private const int SettleMs = 900;

        /// <summary>Four pictures of the scene: one untinted 3D view, then the
        /// 3D, front and top views with each part tinted by its id and the
        /// biggest parts labelled. <paramref name="idOf"/> is the model's part
        /// id for each part key; a part without one keeps the default tint and
        /// no label.</summary>
        /// <param name="cables">The rig's cables, drawn on the chart when given.</param>
        public static async Task<IList<byte[]>> MakeAsync(ModelScene scene, double mm, ModelUp up, IDictionary<string, int> idOf, CancellationToken token, IList<ModelSceneChart.CableShape> cables = null)
        {
            var started = DateTime.UtcNow;
            var shots = new List<byte[]>();
            var chart = new ModelSceneChart();
            // At Left -20000 the window is off every screen. It still has to be shown, because the
            // chart renders and projects only in a shown window.
            var host = new Window
            {
                Left = -20000,
                Top = 0,
                Width = 1000,
                Height = 800,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Content = chart.Element,
                Title = "Model pictures",
            };
            // The window handle exists only from SourceInitialized, so the tool-window style is
            // applied there, before the window first appears.
            host.SourceInitialized += (s, e) => HideFromAltTab(host);
            // The name is unique per call, so concurrent calls don't share a file. Within one
            // call, each view overwrites the same file.
            var temp = Path.Combine(Path.GetTempPath(),
                "contours-model-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
            try
            {
                host.Show();
                chart.Show(scene, mm, null, up);
                if (cables != null && cables.Count > 0)
                    chart.SetCables(cables);
                // Cancelling during a delay throws. The finally block still closes the window,
                // disposes the chart and deletes the file.
                await Task.Delay(SettleMs, token);
                // A part without an id gets Palette(0), the same tint as a real id 0.
                var tints = scene.Parts.ToDictionary(p => p.Key, p =>
                    Palette(idOf.TryGetValue(p.Key, out int ident) ? ident : 0));
                // Item2 means tinted and labelled. The order here is the order of the returned
                // pictures.
                var views = new Tuple<PathCamera, bool>[]
                {
                    Tuple.Create(PathCamera.ThreeD, false),
                    Tuple.Create(PathCamera.ThreeD, true),
                    Tuple.Create(PathCamera.Front, true),
                    Tuple.Create(PathCamera.Top, true),
                };
                // An invisible series for ConvertSeriesPointsToScreenCoords to
                // project the labels through.
                var probe = ProjectionSeries(chart.Chart);
                foreach (var shot in views)
                {
                    token.ThrowIfCancellationRequested();
                    // The empty dictionary clears tints left by a previous view.
                    chart.SetTints(shot.Item2 ? tints : new Dictionary<string, System.Windows.Media.Color>());
                    chart.Camera = shot.Item1;
                    chart.ApplyCamera();
                    chart.FitView();
                    // The chart settles after every camera change as well. With the first wait,
                    // one call spends at least 4.5 s in delays.
                    await Task.Delay(SettleMs, token);
                    if (!chart.Chart.SaveToFile(temp))
                        throw new InvalidOperationException("the chart couldn't save its picture");
                    // Labels only on the tinted views. Projecting them needs the
                    // window up, so it happens while the window is still shown.
                    var png = File.ReadAllBytes(temp);
                    // Label projects through the current camera, so it must run before the next
                    // view moves it.
                    shots.Add(shot.Item2 ? Label(png, chart, probe, host, scene, mm, up, idOf) : png);
                }
                Log.Info(string.Format(Inv, "Model AI: made {0} pictures of {1} parts in {2:0.0} s",
                    shots.Count, scene.Parts.Count, (DateTime.UtcNow - started).TotalSeconds));
                return shots;
            }
            finally
            {
                host.Content = null;
                host.Close();
                chart.Dispose();
                try
                {
                    // Only IOException is swallowed, which leaves the file behind. Other
                    // exceptions propagate.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch (IOException) { }
            }
        }

        // A point series added to the chart but kept invisible, as a place to
        // project points from.
        private static PointLineSeries3D ProjectionSeries(LightningChart chart)
        {
            var view = chart.View3D;
            var probe = new PointLineSeries3D(view, Axis3DBinding.Primary, Axis3DBinding.Primary,
                Axis3DBinding.Primary) { PointsVisible = false, LineVisible = false, Visible = false };
            probe.Title.Visible = false;
            view.PointLineSeries3D.Add(probe);
            return probe;
        }

        /// <summary>Evenly spaced hues, the same saturation and value: every
        /// colour equally bright on white, so a piece's number is equally
        /// legible whatever colour it's painted.</summary>
        internal static System.Windows.Media.Color Palette(int id)
        {
            // For id 1 the hue is 0.618, which gives hi 3 and roughly (84, 130, 242). Id 2 gives
            // hue 0.236, hi 1 and roughly (176, 242, 84).
            double hue = (id * 0.6180339887) % 1.0;   // golden-ratio spacing: neighbours differ
            const double s = 0.65, v = 0.95;
            // For a hue in [0, 1), hi is 0 to 5, one case per sixth of the wheel.
            int hi = (int)(hue * 6);
            double f = hue * 6 - hi;
            double p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
            double r, g, b;
            switch (hi % 6)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
            // The casts truncate. With v at 0.95, no channel goes above 242.
            return System.Windows.Media.Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }

        /// <summary>Labels the biggest parts on screen with their ids: only parts
        /// whose projected box is at least 60 square pixels, and at most 160 of
        /// them, biggest first.</summary>
        private static byte[] Label(byte[] png, ModelSceneChart chart, PointLineSeries3D series,
            Window host, ModelScene scene, double mm, ModelUp up, IDictionary<string, int> idOf)
        {
            var marks = new List<Tuple<double, System.Drawing.PointF, int>>();
            foreach (var part in scene.Parts)
            {
                // Parts without an id are never labelled.
                if (!idOf.TryGetValue(part.Key, out int ident)) continue;
                var bounds = part.Bounds;
                if (bounds.IsEmpty) continue;
                // The bits of i choose min or max on each axis. i = 5 (binary 101) is max X, min
                // Y, max Z.
                var points = new SeriesPointCompact3D[9];
                for (int i = 0; i < 8; i++)
                {
                    // Bounds are scaled by mm and turned by up the same way the chart is, so the
                    // corners land on the drawn part.
                    var c = ModelFrame.ToChart(new Point3D(
                        (bounds.X + ((i & 1) != 0 ? bounds.SizeX : 0)) * mm,
                        (bounds.Y + ((i & 2) != 0 ? bounds.SizeY : 0)) * mm,
                        (bounds.Z + ((i & 4) != 0 ? bounds.SizeZ : 0)) * mm), up);
                    points[i] = new SeriesPointCompact3D((float)c.X, (float)c.Y, (float)c.Z);
                }
                // The part's own centre too, as the ninth point.
                var middle = ModelFrame.ToChart(new Point3D(
                    (bounds.X + bounds.SizeX / 2) * mm,
                    (bounds.Y + bounds.SizeY / 2) * mm,
                    (bounds.Z + bounds.SizeZ / 2) * mm), up);
                points[8] = new SeriesPointCompact3D((float)middle.X, (float)middle.Y, (float)middle.Z);
                var screen = chart.Chart.View3D.ConvertSeriesPointsToScreenCoords(series, points);
                // The screen box of the eight corners gives the part's size on
                // screen; the label goes at the projected centre.
                double w = screen.Take(8).Max(x => x.X) - screen.Take(8).Min(x => x.X);
                double h = screen.Take(8).Max(x => x.Y) - screen.Take(8).Min(x => x.Y);
                marks.Add(Tuple.Create(w * h, new System.Drawing.PointF(screen[8].X, screen[8].Y), ident));
            }
            using (var image = new Bitmap(new MemoryStream(png)))
            using (var graphics = Graphics.FromImage(image))
            using (var font = new Font("Segoe UI", 11, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel))
            using (var backing = new SolidBrush(System.Drawing.Color.FromArgb(225, 255, 255, 255)))
            {
                // Screen coordinates are in device-independent units; the
                // picture is in pixels.
                float px = (float)(image.Width / Math.Max(1, host.ActualWidth));
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Labels are drawn biggest first, so a smaller part's label lands on top of any it
                // overlaps.
                foreach (var m in marks.Where(x => x.Item1 >= 60).OrderByDescending(x => x.Item1).Take(160))
                {
                    string text = m.Item3.ToString(Inv);
                    var size = graphics.MeasureString(text, font);
                    var at = new System.Drawing.PointF(m.Item2.X * px, m.Item2.Y * px);
                    // The box is one pixel wider on each side, matching the text's X + 1.
                    var box = new RectangleF(at.X - size.Width / 2 - 1, at.Y - size.Height / 2,
                        size.Width + 2, size.Height);
                    // Only labels wholly outside the picture are skipped. A partly visible one is
                    // drawn and clipped.
                    if (box.Right < 0 || box.Bottom < 0 || box.Left > image.Width || box.Top > image.Height)
                        continue;
                    graphics.FillRectangle(backing, box);
                    graphics.DrawRectangle(System.Drawing.Pens.Black, box.X, box.Y, box.Width, box.Height);
                    graphics.DrawString(text, font, System.Drawing.Brushes.Black, box.X + 1, box.Y);
                }
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        // The window is off screen, but a shown window still appears in
        // Alt-Tab; a tool window doesn't.
        private static void HideFromAltTab(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // Without a handle, the window keeps its style.
            if (handle != IntPtr.Zero)
                SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExToolWindow);
        }
    }
}
