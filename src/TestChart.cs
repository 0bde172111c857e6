using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.ChartManager;
using LightningChartLib.WPF.Charting.SeriesXY;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using log4net;
using Color = System.Windows.Media.Color;

namespace CyreNia.ViewModel;

/// <summary>
///     Test of LightningChart that refreshes itself
/// </summary>
/// <seealso cref="GalaSoft.MvvmLight.ObservableObject" />
/// <seealso cref="System.IDisposable" />
public class TestChart : ObservableObject, IDisposable
{
    private LightningChart chart;
    private Color darkPage;
    private Color darkPageTo;
    private Color darkGraph;
    private Color darkGraphTo;
    private GradientFill darkPageFill;
    private GradientFill darkGraphFill;

    private static readonly ILog Log = LogManager.GetLogger(typeof(TestChart));

    /// <summary>
    ///     Initializes a new instance of the <see cref="TestChart" /> class.
    /// </summary>
    public TestChart(ChartManager cm)
    {
        Chart = new LightningChart { ChartManager = cm };
        CreateChart();

        // AppTheme.Changed is static and holds a reference to this instance until Dispose
        // unsubscribes.
        AppTheme.Changed += AppTheme_Changed;
    }

    /// <summary>
    ///     Paints the page and graph backgrounds to match the palette.
    /// </summary>
    /// <param name="palette">The palette to use.</param>
    private void PaintBackground(ChartPalette palette)
    {
        ViewXY view = chart.ViewXY;
        chart.ChartBackground.Color = palette.IsLight ? palette.Page : darkPage;
        chart.ChartBackground.GradientColor = palette.IsLight ? palette.Page : darkPageTo;
        chart.ChartBackground.GradientFill = palette.IsLight ? GradientFill.Solid : darkPageFill;
        view.GraphBackground.Color = palette.IsLight ? palette.Graph : darkGraph;
        view.GraphBackground.GradientColor = palette.IsLight ? palette.Graph : darkGraphTo;
        view.GraphBackground.GradientFill = palette.IsLight ? GradientFill.Solid : darkGraphFill;
    }

    /// <summary>
    ///     Updates the colors of the chart to match the theme.
    /// </summary>
    private void AppTheme_Changed(object sender, EventArgs e)
    {
        // Dispose sets chart to null, so a theme change that arrives after disposal does nothing.
        if (chart == null)
        {
            return;
        }

        ChartPalette previous = ChartPalette.Previous;
        ChartPalette current = ChartPalette.Current;

        chart.BeginUpdate();
        PaintBackground(current);
        // Restyle and Swap are given both palettes so that only colors from the previous palette
        // are replaced.
        ChartPalette.Restyle(chart.ViewXY, previous, current);
        foreach (AxisX x in chart.ViewXY.XAxes)
        {
            ChartPalette.Restyle(x, previous, current);
        }

        foreach (AxisY y in chart.ViewXY.YAxes)
        {
            ChartPalette.Restyle(y, previous, current);
        }
        chart.Title.Color = ChartPalette.Swap(chart.Title.Color, previous.Titles, current.Titles);

        chart.EndUpdate();
    }

    /// <summary>
    ///     Logs chart errors.
    /// </summary>
    /// <param name="info">The <see cref="ChartMessageInfo"/>.</param>
    private void Chart_ChartMessage(ChartMessageInfo info)
    {
        Log.Error($"ChartError Type: {info.MessageType.ToString()}, Description: {info.Description}, Details: {info.Details} ");
    }

    #region Properties
    /// <summary>
    ///     Gets or sets the chart.
    /// </summary>
    public LightningChart Chart
    {
        get => chart;
        private set => Set(ref chart, value);
    }

    /// <summary>
    ///     Gets the view for the chart.
    /// </summary>
    /// <value>The view.</value>
    /// <remarks>This may be used for updating with the supplied method or handling events for mouse, etc.</remarks>
    public ViewXY View => chart.ViewXY;

    public void BeginUpdates()
    {
        // Each call must be paired with EndUpdates.
        chart.BeginUpdate();
    }

    public void EndUpdates()
    {
        chart.EndUpdate();
    }

    /// <summary>
    ///     Gets or sets a value indicating whether this Pane is visible.
    /// </summary>
    /// <value><c>true</c> if this object is visible; otherwise, <c>false</c>.</value>
    public bool IsVisible
    {
        get => chart.Visibility == System.Windows.Visibility.Visible;
        set
        {
            if (value != IsVisible)
            {
                chart.BeginUpdate();

                // Hidden keeps the chart's layout space, so hiding it does not reflow the
                // surrounding WPF layout.
                chart.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                chart.EndUpdate();
            }
        }
    }
    #endregion

    /// <summary>
    ///     Creates the chart.
    /// </summary>
    private void CreateChart()
    {
        chart.BeginUpdate();

        chart.ChartRenderOptions.AntiAliasLevel = 4;

        chart.Visibility = System.Windows.Visibility.Visible;
        chart.Title.AllowUserInteraction = false;
        // The title takes the X axis title color before the axis is restyled, so the swap below
        // starts from the library's default color.
        chart.Title.Color = chart.ViewXY.XAxes[0].Title.Color;

        ViewXY g = chart.ViewXY;

        g.ZoomPanOptions.AutoYFit.MarginPercents = 5.0;
        g.ZoomPanOptions.ViewFitYMarginPixels = 20;
        g.LegendBoxes[0].Visible = false;
        g.BeforeZooming += View_BeforeZooming;
        g.BeforePanning += View_BeforePanning;

        // Keep the original dark colors so they can be restored when the theme changes back.
        darkPage = chart.ChartBackground.Color;
        // These reads must come before PaintBackground, which overwrites the chart's background
        // with the current palette.
        darkPageTo = chart.ChartBackground.GradientColor;
        darkPageFill = chart.ChartBackground.GradientFill;
        darkGraph = g.GraphBackground.Color;
        darkGraphTo = g.GraphBackground.GradientColor;
        darkGraphFill = g.GraphBackground.GradientFill;
        ChartPalette palette = ChartPalette.Current;
        PaintBackground(palette);
        palette.StyleView(g);
        palette.StyleAxis(g.XAxes[0]);
        // The color is swapped only if it matches the library default palette's title color.
        chart.Title.Color = ChartPalette.Swap(chart.Title.Color, ChartPalette.LightningChart.Titles, palette.Titles);

        g.XAxes[0].ValueType = AxisValueType.Time;
        g.XAxes[0].Title.Visible = false;
        ((AxisBase)g.XAxes[0]).AllowUserInteraction = false;

        // The default segments and Y axes are disposed and cleared so that the first AddSegment
        // gets segment and axis index 0.
        foreach (YAxisSegment x in g.AxisLayout.Segments)
        {
            x.Dispose();
        }
        g.AxisLayout.Segments.Clear();
        foreach (AxisY x in g.YAxes)
        {
            x.Dispose();
        }
        g.YAxes.Clear();

        g.AxisLayout.YAxesLayout = YAxesLayout.Segmented;
        g.AxisLayout.SegmentsGap = 10;
        g.AxisLayout.YAxisAutoPlacement = YAxisAutoPlacement.LeftThenRight;
        g.AxisLayout.AutoAdjustMargins = true;
        g.AxisLayout.YAxisTitleAutoPlacement = true;

        chart.EndUpdate();
    }

    /// <summary>
    ///     Handles the BeforeZooming event of the chart.
    /// </summary>
    /// <remarks>
    ///     Insures the chart doesn't try to view the negative time range.
    /// </remarks>
    private void View_BeforeZooming(object sender, BeforeZoomingXYEventArgs e)
    {
        // A true result from TimeFromZero.Apply cancels the zoom.
        if (TimeFromZero.Apply(e.XRanges, e.YRanges))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    ///     Handles the BeforePanning event of the chart.
    /// </summary>
    /// <remarks>
    ///     Insures the chart doesn't pan to the negative time range.
    /// </remarks>
    private void View_BeforePanning(object sender, BeforePanningXYEventArgs e)
    {
        // A true result from TimeFromZero.Apply cancels the pan.
        if (TimeFromZero.Apply(e.XRanges, e.YRanges))
        {
            e.Cancel = true;
        }
    }


    #region Logchart stuff

    /// <summary>
    ///     Sets the title.
    /// </summary>
    public string Title
    {
        set
        {
            // Assigns only when the text actually changes.
            if (!Equals(chart.Title.Text, value))
            {
                chart.Title.Text = value;
            }
        }
    }

    /// <summary>
    ///     Adds a vertical segment to chart this is linked to
    /// </summary>
    /// <param name="ay">The ay.</param>
    public void AddSegment(AxisY ay)
    {
        chart.BeginUpdate();
        View.AxisLayout.Segments.Add(new YAxisSegment(View.AxisLayout)
        {
            Height = 1.0
        });
        // The new segment is appended, so its index is the last one. AddSegment and RemoveSegment
        // depend on each axis owning exactly one segment in matching order.
        ay.SegmentIndex = View.AxisLayout.Segments.Count - 1;
        ay.AllowUserInteraction = false;
        ChartPalette.Current.StyleAxis(ay);

        View.YAxes.Add(ay);
        chart.EndUpdate();
    }

    /// <summary>
    ///     Removes a vertical segment from chart this is linked to
    /// </summary>
    /// <param name="ay">The ay.</param>
    public void RemoveSegment(AxisY ay)
    {
        chart.BeginUpdate();
        int index = View.YAxes.IndexOf(ay);
        if (index != -1)
        {
#pragma warning disable IDE0045, IDE0046
            // ToList snapshots the matches first, because removing from the collection while
            // enumerating the live query would fail. Series must go while their index still equals
            // the removed axis index, before the later indices are shifted.
            foreach (SampleDataSeries x in View.SampleDataSeries.Where(x => x.AssignYAxisIndex == index).ToList())
            {
                View.SampleDataSeries.Remove(x);
            }
            foreach (PointLineSeries x in View.PointLineSeries.Where(x => x.AssignYAxisIndex == index).ToList())
            {
                View.PointLineSeries.Remove(x);
            }
#pragma warning restore IDE0045, IDE0046

            // The segment is removed by the axis's own SegmentIndex before the renumbering below,
            // while that index still points at this axis's segment.
            View.AxisLayout.Segments[ay.SegmentIndex].Dispose();
            View.AxisLayout.Segments.RemoveAt(ay.SegmentIndex);

            View.YAxes[index].Dispose();
            View.YAxes.RemoveAt(index);
            // Shift series on later axes down to follow their axis.
            foreach (SampleDataSeries x in View.SampleDataSeries)
            {
                if (x.AssignYAxisIndex > index)
                {
                    x.AssignYAxisIndex--;
                }
            }
            foreach (PointLineSeries x in View.PointLineSeries)
            {
                if (x.AssignYAxisIndex > index)
                {
                    x.AssignYAxisIndex--;
                }
            }
            // Re-index all YAxes based on their order in the view.
            for (int i = 0; i < View.YAxes.Count; i++)
            {
                // Segments and Y axes are kept one-to-one in the same order. After removing axis 1
                // of three, the remaining axes get segments 0 and 1, matching the shortened
                // segment list.
                View.YAxes[i].SegmentIndex = i;
            }
        }

        chart.EndUpdate();
    }
    #endregion

    #region IDisposable Support
    /// <summary>
    ///     Releases the resources used by the chart.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">
    ///     <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only
    ///     unmanaged resources.
    /// </param>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            AppTheme.Changed -= AppTheme_Changed;

            if (chart != null)
            {
                chart.BeginUpdate();
                // Series, axes and segments are disposed before their collections are cleared,
                // since Clear alone does not dispose them.
                foreach (SampleDataSeries x in chart.ViewXY.SampleDataSeries)
                {
                    x.Dispose();
                }
                foreach (PointLineSeries x in chart.ViewXY.PointLineSeries)
                {
                    x.Dispose();
                }
                foreach (AxisY x in chart.ViewXY.YAxes)
                {
                    x.Dispose();
                }
                foreach (var x in chart.ViewXY.AxisLayout.Segments)
                {
                    x.Dispose();
                }
                chart.ViewXY.YAxes.Clear();
                chart.ViewXY.AxisLayout.Segments.Clear();
                chart.ViewXY.SampleDataSeries.Clear();
                chart.ViewXY.PointLineSeries.Clear();

                // The chart is detached from its ChartManager before it is disposed.
                chart.ChartManager = null;
                chart.EndUpdate();
                chart.Dispose();
                // Setting chart to null makes a second Dispose call do nothing and stops the theme
                // handler from acting on the chart.
                chart = null;
            }
        }
    }
    #endregion
}
