/*
 * Reapplies the theme at run time by replacing the app's merged theme dictionaries with new
 * instances built from the current settings. Afterwards, at Loaded priority, elements that inherit
 * a text foreground are made to pick up the new one. The replacement runs in list order, and
 * AppPalette's constructor reads AppMaterialTheme.Current. As a result, a palette placed after the
 * theme in the list takes its shades from the new theme.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreNia.Skins
{
    public static class ThemeSwitch
    {
        public static void SwapIn(Application app)
        {
            if (app == null) return;

            var merged = app.Resources.MergedDictionaries;
            for (int i = 0; i < merged.Count; i++)
            {
                if (merged[i] is AppMaterialTheme)
                    merged[i] = new AppMaterialTheme();
                else if (merged[i] is AppPalette)
                    merged[i] = new AppPalette();
            }

            // Deferred so the walk runs after the dispatcher's pending layout and render work for
            // the swapped resources.
            app.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => RefreshInheritedForegrounds(app)));
        }

        internal static void RefreshInheritedForegrounds(Application app)
        {
            var refreshed = new HashSet<DependencyObject>();
            foreach (Window window in app.Windows) Refresh(window, refreshed);
        }

        internal static void Refresh(DependencyObject d, HashSet<DependencyObject> seen)
        {
            // Nodes reachable through both the visual and the logical tree are visited only once.
            // Null is ignored, which includes logical children that are not DependencyObjects,
            // such as strings.
            if (d == null || !seen.Add(d)) return;

            // Only values inherited from a parent are invalidated, so local or styled foregrounds
            // stay as they are.
            if (d is FrameworkElement &&
                DependencyPropertyHelper.GetValueSource(d, TextElement.ForegroundProperty).BaseValueSource
                    == BaseValueSource.Inherited)
                d.InvalidateProperty(TextElement.ForegroundProperty);

            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                int n = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < n; i++) Refresh(VisualTreeHelper.GetChild(d, i), seen);
            }

            foreach (var child in LogicalTreeHelper.GetChildren(d))
                Refresh(child as DependencyObject, seen);
        }
    }
}
