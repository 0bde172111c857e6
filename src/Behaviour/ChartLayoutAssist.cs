using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CyreNia.ViewModel;

namespace CyreNia.Behaviour
{
    /// <summary>
    /// Rearranges the chart area into the layouts in <see cref="ChartLayout"/>.
    /// 
    /// Repositions the children's Grid.Row / Grid.Column and sizes the grid's
    /// rows and columns. No chart is rebuilt; the children are only moved.
    /// </summary>
    public static class ChartLayoutAssist
    {
        /// <summary>
        /// Every property here except Pane re-runs OnChanged, which only acts when the owner is a
        /// Grid; set on anything else, they are stored but change nothing.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty =
            DependencyProperty.RegisterAttached(
                "Layout",
                typeof(ChartLayout),
                typeof(ChartLayoutAssist),
                new PropertyMetadata(ChartLayout.Time, OnChanged));

        /// <summary>
        /// When true, the trace and path panes trade places; the trace chart still keeps the
        /// ratio's share.
        /// </summary>
        public static readonly DependencyProperty SwappedProperty =
            DependencyProperty.RegisterAttached(
                "Swapped",
                typeof(bool),
                typeof(ChartLayoutAssist),
                new PropertyMetadata(false, OnChanged));

        /// <summary>
        /// How much of the width the trace chart keeps when it sits beside the
        /// path, 0..1; the rest goes to the path. A GridSplitter between the two
        /// lets the worker change it.
        /// </summary>
        public static readonly DependencyProperty SplitRatioProperty =
            DependencyProperty.RegisterAttached(
                "SplitRatio",
                typeof(double),
                typeof(ChartLayoutAssist),
                new FrameworkPropertyMetadata(DefaultSplitRatio,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnChanged));

        /// <summary>
        /// How much of the height the trace panel keeps in Stacked, 0..1; the rest
        /// goes to the path, as <see cref="SplitRatioProperty"/> above.
        /// </summary>
        public static readonly DependencyProperty StackedSplitRatioProperty =
            DependencyProperty.RegisterAttached(
                "StackedSplitRatio",
                typeof(double),
                typeof(ChartLayoutAssist),
                new FrameworkPropertyMetadata(DefaultStackedSplitRatio,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnChanged));

        /// <summary>
        /// What a child of the chart area is - see <see cref="ChartPane"/>.
        /// </summary>
        public static readonly DependencyProperty PaneProperty =
            DependencyProperty.RegisterAttached(
                "Pane",
                typeof(ChartPane),
                typeof(ChartLayoutAssist),
                new PropertyMetadata(ChartPane.None, OnPaneChanged));

        public static ChartLayout GetLayout(DependencyObject d) =>
            (ChartLayout)d.GetValue(LayoutProperty);

        public static void SetLayout(DependencyObject d, ChartLayout value) =>
            d.SetValue(LayoutProperty, value);

        public static bool GetSwapped(DependencyObject d) =>
            (bool)d.GetValue(SwappedProperty);

        public static void SetSwapped(DependencyObject d, bool value) =>
            d.SetValue(SwappedProperty, value);

        public static double GetSplitRatio(DependencyObject d) =>
            (double)d.GetValue(SplitRatioProperty);

        public static void SetSplitRatio(DependencyObject d, double value) =>
            d.SetValue(SplitRatioProperty, value);

        public static double GetStackedSplitRatio(DependencyObject d) =>
            (double)d.GetValue(StackedSplitRatioProperty);

        public static void SetStackedSplitRatio(DependencyObject d, double value) =>
            d.SetValue(StackedSplitRatioProperty, value);

        public static ChartPane GetPane(DependencyObject d) =>
            (ChartPane)d.GetValue(PaneProperty);

        public static void SetPane(DependencyObject d, ChartPane value) =>
            d.SetValue(PaneProperty, value);

        /// <summary>
        /// The layout named in a saved value, falling back to side by side when
        /// the value is missing or unknown rather than rejecting it.
        /// </summary>
        public static ChartLayout ParseLayout(string saved)
        {
            // Enum.TryParse also accepts a bare number such as "42", giving a value with no name;
            // IsDefined sends that to SideBySide too. Matching is case-sensitive, so "stacked"
            // also falls back.
            return !string.IsNullOrWhiteSpace(saved)
                   && Enum.TryParse(saved.Trim(), out ChartLayout layout)
                   && Enum.IsDefined(typeof(ChartLayout), layout)
                ? layout
                : ChartLayout.SideBySide;
        }

        /// <summary>
        /// The rows, columns and pane places of the chart area for one layout.
        /// The trace chart keeps the ratio's share whichever side it sits on.
        /// </summary>
        public static ChartArrangement Arrange(ChartLayout layout, bool swapped, double splitRatio, double stackedSplitRatio)
        {
            // A fixed zero length, so a row or column given it takes no space while its children
            // stay in the grid.
            GridLength star = new GridLength(1.0, GridUnitType.Star);
            GridLength none = new GridLength(0.0);

            // Any layout not named below, Time included, takes the default arrangement.
            switch (layout)
            {
                case ChartLayout.SideBySide:
                {
                    // When swapped, the path sits in column 0, so column 0 gets the rest: a ratio
                    // of 0.7 swapped gives 0.3 to column 0 (path) and 0.7 to column 2 (trace). The
                    // two star weights always sum to 1.
                    double first = swapped ? 1.0 - ClampRatio(splitRatio) : ClampRatio(splitRatio);
                    return new ChartArrangement
                    {
                        Columns = new[]
                        {
                            new GridLength(first, GridUnitType.Star),
                            GridLength.Auto,
                            new GridLength(1.0 - first, GridUnitType.Star)
                        },
                        Rows = new[] { star, none, none },
                        TimeColumn = swapped ? 2 : 0,
                        PathColumn = swapped ? 0 : 2,
                        ShowsSplitter = true,
                        ShowsTime = true,
                        ShowsPath = true
                    };
                }

                case ChartLayout.Stacked:
                {
                    // Same rule on rows, but from the separate stacked ratio, so switching layouts
                    // keeps each ratio as it was.
                    double first = swapped ? 1.0 - ClampRatio(stackedSplitRatio) : ClampRatio(stackedSplitRatio);
                    return new ChartArrangement
                    {
                        Columns = new[] { star, none, none },
                        Rows = new[]
                        {
                            new GridLength(first, GridUnitType.Star),
                            GridLength.Auto,
                            new GridLength(1.0 - first, GridUnitType.Star)
                        },
                        TimeRow = swapped ? 2 : 0,
                        PathRow = swapped ? 0 : 2,
                        ShowsSplitter = true,
                        SplitsRows = true,
                        ShowsTime = true,
                        ShowsPath = true
                    };
                }

                case ChartLayout.Path:
                {
                    // TimeColumn stays 0, a zero-width column, so the trace chart gets no space
                    // without being moved; ShowsSplitter is false, so the splitter collapses.
                    return new ChartArrangement
                    {
                        Columns = new[] { none, none, star },
                        Rows = new[] { star, none, none },
                        PathColumn = 2,
                        ShowsPath = true
                    };
                }

                default:
                {
                    // PathColumn is 2, a zero-width column, and ShowsPath is false, so SizePane
                    // also shrinks the path pane to 0 by 0.
                    return new ChartArrangement
                    {
                        Columns = new[] { star, none, none },
                        Rows = new[] { star, none, none },
                        PathColumn = 2,
                        ShowsTime = true
                    };
                }
            }
        }

        /// <summary>
        /// The default share of the chart area the trace chart takes.
        /// </summary>
        public const double DefaultSplitRatio = 0.6;

        /// <summary>
        /// The default share the trace chart takes in Stacked.
        /// </summary>
        public const double DefaultStackedSplitRatio = 0.5;

        /// <summary>
        /// How wide the splitter between the two panes is, in device-independent
        /// pixels.
        /// </summary>
        public const double SplitterThickness = 5.0;

        /// <summary>
        /// Confines a share to 0.15..0.85; a value that is not a finite number
        /// gets the default.
        /// </summary>
        public static double ClampRatio(double ratio)
        {
            // Checked first because Math.Min and Math.Max pass NaN through, and infinity would
            // otherwise clamp to an edge. The fallback is 0.6 for either ratio, the stacked one
            // included.
            if (double.IsNaN(ratio) || double.IsInfinity(ratio))
                return DefaultSplitRatio;

            // Keeps each pane at least 15% of the area: 0.9 becomes 0.85, 0.05 becomes 0.15.
            return Math.Max(0.15, Math.Min(0.85, ratio));
        }

        /// <summary>
        /// The trace chart's share out of the size the two panes share, which is
        /// what gets stored.
        /// </summary>
        public static double RatioOf(double timeSize, double pathSize)
        {
            double total = timeSize + pathSize;
            // Before layout both sizes are 0; the default avoids 0/0. Example: 300 and 200 give
            // 0.6; 450 and 50 give 0.9, stored as 0.85.
            return total > 0.0 ? ClampRatio(timeSize / total) : DefaultSplitRatio;
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a Grid is arranged; other owners are ignored.
            Grid grid = d as Grid;
            if (grid == null)
                return;

            // Removed first because this fires on each property change and
            // would otherwise add another copy.
            grid.RemoveHandler(
                Thumb.DragCompletedEvent,
                new DragCompletedEventHandler(Splitter_DragCompleted));
            // Registered on the grid so DragCompleted bubbling up from the splitter's thumb
            // reaches it; the handler ignores drags from other thumbs.
            grid.AddHandler(
                Thumb.DragCompletedEvent,
                new DragCompletedEventHandler(Splitter_DragCompleted));

            // Same remove-then-add, so the grid holds one Loaded subscription however many
            // properties change.
            grid.Loaded -= Grid_Loaded;
            grid.Loaded += Grid_Loaded;

            // Applied now as well, since a change made after Loaded would otherwise not show until
            // the next load.
            Apply(grid);
        }

        /// <summary>
        /// Re-applies the arrangement once the grid is loaded.
        /// </summary>
        private static void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Grid grid = sender as Grid;
            if (grid != null)
                Apply(grid);
        }

        /// <summary>
        /// Re-places the panes when one is loaded, in case the grid's own Loaded
        /// fired before the whole visual tree was put together.
        /// </summary>
        private static void OnPaneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = d as FrameworkElement;
            if (element == null)
                return;

            // Removed first so a pane whose Pane value changes again keeps a single handler.
            element.Loaded -= Pane_Loaded;
            element.Loaded += Pane_Loaded;
        }

        private static void Pane_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the direct visual parent is tried, so a pane must be a child of the chart grid
            // itself; one wrapped in another element does not trigger a re-apply.
            Grid grid = VisualTreeHelper.GetParent(sender as DependencyObject) as Grid;
            if (grid != null)
                Apply(grid);
        }

        /// <summary>
        /// The chart area's arrangement for one grid, from its own attached
        /// properties. A grid that has never been told its layout gets Time, and
        /// a ratio never bound gets the default.
        /// </summary>
        private static ChartArrangement ArrangementOf(Grid grid) =>
            Arrange(GetLayout(grid), GetSwapped(grid), GetSplitRatio(grid),
                    GetStackedSplitRatio(grid));

        private static void Apply(Grid grid)
        {
            // A grid without three rows and three columns is left alone.
            if (grid.ColumnDefinitions.Count < 3 || grid.RowDefinitions.Count < 3)
                return;

            ChartArrangement arrangement = ArrangementOf(grid);

            // Arrange always returns three lengths per axis; only the first three definitions are
            // written, and any further ones keep their size.
            for (int i = 0; i < 3; i++)
            {
                grid.ColumnDefinitions[i].Width = arrangement.Columns[i];
                grid.RowDefinitions[i].Height = arrangement.Rows[i];
            }

            // Children whose Pane is None are not touched. The Time pane is never shrunk by
            // SizePane, only hidden by a zero-width column.
            foreach (UIElement child in grid.Children)
            {
                switch (GetPane(child))
                {
                    case ChartPane.Time:
                    {
                        Grid.SetRow(child, arrangement.TimeRow);
                        Grid.SetColumn(child, arrangement.TimeColumn);
                        break;
                    }

                    case ChartPane.Path:
                    {
                        Grid.SetRow(child, arrangement.PathRow);
                        Grid.SetColumn(child, arrangement.PathColumn);
                        SizePane(child, arrangement.ShowsPath);
                        break;
                    }

                    case ChartPane.Splitter:
                    {
                        PlaceSplitter(child, arrangement);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears a shown pane's size so the grid sets it, and shrinks a hidden
        /// one to nothing.
        /// </summary>
        private static void SizePane(UIElement child, bool shown)
        {
            FrameworkElement known = child as FrameworkElement;
            if (known == null)
                return;

            if (shown)
            {
                // ClearValue, rather than setting a size, drops the 0 written when the pane was
                // hidden and lets any style or the default size apply again.
                known.ClearValue(FrameworkElement.WidthProperty);
                known.ClearValue(FrameworkElement.HeightProperty);
            }
            else
            {
                known.Width = 0.0;
                known.Height = 0.0;
            }
        }

        /// <summary>
        /// Places the splitter between the two panes for the arrangement in force,
        /// and fits it to its axis - a 5px column in a side-by-side row, a 5px row
        /// in the stacked column.
        /// </summary>
        private static void PlaceSplitter(UIElement child, ChartArrangement arrangement)
        {
            // Collapsed in Path and Time, where there is nothing to split.
            child.Visibility = arrangement.ShowsSplitter
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The middle row or column always holds the splitter; it is sized Auto, so its width
            // is the splitter's own thickness.
            Grid.SetRow(child, arrangement.SplitsRows ? 1 : 0);
            Grid.SetColumn(child, arrangement.SplitsRows ? 0 : 1);

            GridSplitter splitter = child as GridSplitter;
            if (splitter == null)
                return;

            // Resizes the definitions on either side, indices 0 and 2, which hold the two panes.
            splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;

            if (arrangement.SplitsRows)
            {
                splitter.ResizeDirection = GridResizeDirection.Rows;
                // NaN is auto, so the splitter stretches across the column; a width left over from
                // side by side would otherwise stay at 5.
                splitter.Width = double.NaN;
                splitter.Height = SplitterThickness;
                splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                splitter.VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                splitter.ResizeDirection = GridResizeDirection.Columns;
                splitter.Width = SplitterThickness;
                splitter.Height = double.NaN;
                splitter.HorizontalAlignment = HorizontalAlignment.Center;
                splitter.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Writes the dragged ratio back to the grid's own attached property once
        /// the drag ends.
        /// </summary>
        private static void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            Grid grid = sender as Grid;
            // Other thumbs in the grid, such as those of scroll bars, raise the same event and
            // must not change the ratio.
            if (grid == null || !(e.OriginalSource is GridSplitter))
                return;

            // The same guard as Apply; the definitions below are indexed by pane position.
            if (grid.ColumnDefinitions.Count < 3 || grid.RowDefinitions.Count < 3)
                return;

            ChartArrangement arrangement = ArrangementOf(grid);
            if (!arrangement.ShowsSplitter)
                return;

            if (arrangement.SplitsRows)
            {
                // SetCurrentValue keeps the two-way binding rather than replacing it with a local
                // value. The sizes read are those of the trace and path rows as the splitter left
                // them, wherever Swapped puts them.
                grid.SetCurrentValue(
                    StackedSplitRatioProperty,
                    RatioOf(grid.RowDefinitions[arrangement.TimeRow].ActualHeight,
                            grid.RowDefinitions[arrangement.PathRow].ActualHeight));
            }
            else
            {
                grid.SetCurrentValue(
                    SplitRatioProperty,
                    RatioOf(grid.ColumnDefinitions[arrangement.TimeColumn].ActualWidth,
                            grid.ColumnDefinitions[arrangement.PathColumn].ActualWidth));
            }

            // Re-applied so the stored, confined ratio is what is drawn.
            Apply(grid);
        }
    }
}
