using System;
using System.Collections.Generic;
using System.Windows;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The chart the path of an axis group is drawn on, flat or in space.
    /// </summary>
    public interface IPathChart : IDisposable
    {
        /// <summary>The control to host.</summary>
        FrameworkElement Element { get; }

        /// <summary>A click on the path, with the time of the nearest point in milliseconds.</summary>
        event EventHandler<double> PathClicked;

        /// <summary>Draws a whole path in a style, in place of the one before.</summary>
        void Show(PathData path, PathStyle style);

        /// <summary>Which way a path in space is looked at.</summary>
        void SetCamera(PathCamera camera);

        /// <summary>Marks a point of the path, or none for null.</summary>
        void ShowCursor(PathPoint? point);

        /// <summary>Takes the path being taken live off the chart.</summary>
        void ClearLive();

        /// <summary>Adds points to the path being taken live.</summary>
        void AppendLive(IList<PathPoint> points);
    }
}
