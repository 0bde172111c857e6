/*
 * Draws a preview on a canvas from whatever IPreviewCardSource is its DataContext: either a time
 * plot of every series, or a path seen from the chosen camera. A change of DataContext, a relevant
 * source property or the canvas size clears the canvas and redraws it in full. DrawTime reduces
 * each series to a low and high per pixel column on one shared value range. DrawPath places each
 * axis with Turned, projects the points and fits them into the canvas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CyreNia.Import;
using CyreNia.ViewModel;
using CyreNia.ViewModel.Import;

namespace CyreNia.View.Import
{
    /// <summary>
    /// The preview card: the time plot of the tracks, or the path they make, or the picture a version was
    /// traced from, with the choice between them. Its DataContext is the IPreviewCardSource that fills it.
    /// </summary>
    public partial class PreviewCard : UserControl
    {
        private IPreviewCardSource source;

        public PreviewCard()
        {
            InitializeComponent();
            DataContextChanged += PreviewCard_DataContextChanged;
        }

        private void PreviewCard_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old source is let go first, so it stops redrawing this card; a source without
            // change notification is drawn once, then only on resizes.
            if (source is INotifyPropertyChanged before)
            {
                before.PropertyChanged -= Source_PropertyChanged;
            }
            source = e.NewValue as IPreviewCardSource;
            if (source is INotifyPropertyChanged after)
            {
                after.PropertyChanged += Source_PropertyChanged;
            }
            DrawPreview();
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these properties alter what is drawn; any other change leaves the canvas as it
            // is.
            switch (e.PropertyName)
            {
                case nameof(IPreviewCardSource.Preview):
                case nameof(IPreviewCardSource.PreviewEndMs):
                case nameof(IPreviewCardSource.PreviewPath):
                case nameof(IPreviewCardSource.ShowsPath):
                case nameof(IPreviewCardSource.PreviewCamera):
                    DrawPreview();
                    break;
            }
        }

        /// <summary>
        /// Every coordinate comes from the canvas's actual pixel size, so a resize needs a full
        /// redraw.
        /// </summary>
        private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawPreview();
        }

        /// <summary>Draws the time plot of the tracks, or the path they make, across the canvas.</summary>
        private void DrawPreview()
        {
            // Clearing comes before the checks, so a card with no source or no room is left blank
            // rather than showing an old drawing.
            PreviewCanvas.Children.Clear();
            double width = PreviewCanvas.ActualWidth;
            double height = PreviewCanvas.ActualHeight;
            if (source == null || width < 2 || height < 2)
            {
                return;
            }
            if (source.ShowsPath)
            {
                DrawPath(source.PreviewPath, source.PreviewCamera.Camera, width, height);
            }
            else
            {
                DrawTime(source.Preview, source.PreviewEndMs, width, height);
            }
        }

        /// <summary>Every series over one time axis and one value axis, its low and high per screen column.</summary>
        private void DrawTime(IList<PreviewSeries> series, double endMs, double width, double height)
        {
            if (series == null || series.Count == 0 || endMs <= 0)
            {
                return;
            }
            // One column per whole pixel, at least one, so a 300.7 px canvas gets 300 columns.
            int columns = Math.Max(1, (int)width);
            var drawn = new List<Tuple<PreviewSeries, double[], double[]>>();
            foreach (var one in series)
            {
                double[] min;
                double[] max;
                PreviewDecimation.MinMax(one.Values, one.IntervalMs, endMs, columns, out min, out max);
                drawn.Add(Tuple.Create(one, min, max));
            }
            // The lows and highs of all series together set one value axis, so the series can be
            // compared; NaN columns hold nothing and are skipped here and when drawing.
            var all = drawn.SelectMany(d => d.Item2.Concat(d.Item3)).Where(v => !double.IsNaN(v)).ToList();
            if (all.Count == 0)
            {
                return;
            }
            double low = all.Min();
            double high = all.Max();
            // A flat plot would make Scale divide by zero; widening it by one each way, e.g. all
            // values 3 giving 2 to 4, draws the line across the middle.
            if (high - low < 1e-9)
            {
                low -= 1;
                high += 1;
            }

            foreach (var one in drawn)
            {
                var line = new Polyline { Stroke = one.Item1.Brush, StrokeThickness = 1 };
                for (int c = 0; c < columns; c++)
                {
                    if (double.IsNaN(one.Item2[c]))
                    {
                        continue;
                    }
                    // Each column adds its low then its high at the column's centre, so the
                    // polyline draws a vertical stroke for the spread within that pixel and joins
                    // it to the next column.
                    double x = c + 0.5;
                    line.Points.Add(new Point(x, Scale(one.Item2[c], low, high, height)));
                    line.Points.Add(new Point(x, Scale(one.Item3[c], low, high, height)));
                }
                PreviewCanvas.Children.Add(line);
            }
        }

        /// <summary>The path seen from the camera: across and up as the path view shows them.</summary>
        private void DrawPath(PreviewPath path, PathCamera camera, double width, double height)
        {
            if (path == null || path.Data == null || path.Data.Count == 0)
            {
                return;
            }
            var data = path.Data;
            var points = new Point[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                double x = Turned(data.X[i], data.MinX, data.MaxX, path.XReversed, path.SameScale);
                double y = Turned(data.Y[i], data.MinY, data.MaxY, path.YReversed, path.SameScale);
                // Z is read only for 3-D data; 2-D data is drawn as x across and y up, whatever
                // the camera.
                double z = data.Is3D ? Turned(data.Z[i], data.MinZ, data.MaxZ, path.ZReversed, path.SameScale) : 0;
                if (!data.Is3D)
                {
                    points[i] = new Point(x, y);
                    continue;
                }
                switch (camera)
                {
                    case PathCamera.Top:
                        points[i] = new Point(x, y);
                        break;
                    case PathCamera.Front:
                        points[i] = new Point(x, z);
                        break;
                    case PathCamera.Side:
                        points[i] = new Point(y, z);
                        break;
                    default:
                        // Depth drawn back at a slant, half its length.
                        points[i] = new Point(x + 0.5 * y * Math.Cos(Math.PI / 6), z + 0.5 * y * Math.Sin(Math.PI / 6));
                        break;
                }
            }

            double minU = points.Min(p => p.X);
            double maxU = points.Max(p => p.X);
            double minV = points.Min(p => p.Y);
            double maxV = points.Max(p => p.Y);
            // The span is floored so that a single point, or a path flat in one direction, doesn't
            // divide by zero.
            double spanU = Math.Max(maxU - minU, 1e-9);
            double spanV = Math.Max(maxV - minV, 1e-9);
            double scaleU = (width - 8) / spanU;
            double scaleV = (height - 8) / spanV;
            if (path.SameScale)
            {
                // One scale for both directions keeps the path's proportions, leaving space beside
                // the shorter direction.
                scaleU = scaleV = Math.Min(scaleU, scaleV);
            }
            var line = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 1 };
            foreach (var p in points)
            {
                // Four pixels of margin on each side, with the vertical flipped so larger values
                // go up; e.g. width 208 and spanU 2 give scaleU 100, placing minU at 4 and maxU at
                // 204.
                line.Points.Add(new Point(4 + (p.X - minU) * scaleU, height - 4 - (p.Y - minV) * scaleV));
            }
            PreviewCanvas.Children.Add(line);
        }

        /// <summary>A value from its axis's low end, reversed when its axis is; 0 to 1 unless held to one scale.</summary>
        private static double Turned(double value, double min, double max, bool reversed, bool sameScale)
        {
            // With min 0, max 10 and value 2: apart this gives 0.2, or 0.8 reversed; held to one
            // scale it gives 2, or 8 reversed, keeping real distances; an axis of no span gives
            // 0.5.
            double span = max - min;
            double at = sameScale ? value - min : (span > 0 ? (value - min) / span : 0.5);
            double top = sameScale ? span : 1;
            return reversed ? top - at : at;
        }

        private static double Scale(double value, double low, double high, double height)
        {
            // Maps low to height - 2 and high to 2, so higher values go up inside a 2 px margin;
            // e.g. height 100, low 0, high 10, value 5 gives 50.
            return height - 2 - (value - low) / (high - low) * (height - 4);
        }
    }
}
