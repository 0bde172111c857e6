/*
 * The mirror of the Axis grid for Connection rows. The operator drags a Connection row out, and
 * this grid accepts an Axis dropped onto one of its Connection rows. A left press records the
 * start point and the pressed Connection. A move past the system drag distance, with the button
 * held, starts a blocking drag that carries it under the "Connection" format. Drops go through
 * CanDrop, and the pair goes to the connection service as the Axis plus the Connection's SerialNo.
 */
using CyreNia.Helpers;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel;
using CommonServiceLocator;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace CyreNia.Behaviour
{
    public class ConnectionsGridDragAndDropBehavior : Behavior<DataGrid>
    {
        /// <summary>
        /// Set only for the length of DoDragDrop, so mouse moves during it cannot start another
        /// drag.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Press point in window coordinates, the baseline for the drag-distance test.
        /// </summary>
        Point startPosition;

        // The Connection row pressed, consumed when the mouse moves far enough to start a drag.
        Connection pressedConnection;

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewMouseMove += AssociatedObject_PreviewMouseMove;

            // One handler serves both enter and over, so the feedback shows from the first moment
            // the cursor is over the grid.
            AssociatedObject.DragEnter += AssociatedObject_DragOver;
            AssociatedObject.DragOver += AssociatedObject_DragOver;
            AssociatedObject.DragLeave += AssociatedObject_DragLeave;
            AssociatedObject.Drop += AssociatedObject_Drop;

            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp += AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.MouseLeave += AssociatedObject_MouseLeave;
        }

        /// <summary>
        /// Removes every subscription made in OnAttached before the base class detaches.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseMove -= AssociatedObject_PreviewMouseMove;

            AssociatedObject.DragEnter -= AssociatedObject_DragOver;
            AssociatedObject.DragOver -= AssociatedObject_DragOver;
            AssociatedObject.DragLeave -= AssociatedObject_DragLeave;
            AssociatedObject.Drop -= AssociatedObject_Drop;

            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp -= AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.MouseLeave -= AssociatedObject_MouseLeave;

            base.OnDetaching();
        }

        void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remember the grab point for the drag threshold, and press the Connection row. A press that
            // lands on a control is not a drag, and neither is one off a row.
            startPosition = e.GetPosition(null);

            DataGridRow row = GridRows.RowOf(e.OriginalSource);
            // A press on a control in the row, or off any row, sets no pressed Connection. So
            // clicking an editor or a button inside a cell never begins a drag.
            pressedConnection = GridRows.IsOnControl(e.OriginalSource) || row == null ? null : row.Item as Connection;
            RowPressAssist.Press(row);
        }

        void AssociatedObject_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            pressedConnection = null;
            RowPressAssist.ClearPressed();
        }

        void AssociatedObject_MouseLeave(object sender, MouseEventArgs e)
        {
            RowPressAssist.ClearPressed();
        }

        void AssociatedObject_DragOver(object sender, DragEventArgs e)
        {
            DataGridRow row = GridRows.RowOf(e.OriginalSource);

            // Rejection sets None and clears the mark. Acceptance marks the row and allows Link.
            // Both mark the event handled.
            if (!CanDrop(row, e))
            {
                RowPressAssist.ClearDropTarget();

                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
            else
            {
                RowPressAssist.MarkDropTarget(row);

                e.Effects = DragDropEffects.Link;
                e.Handled = true;
            }
        }

        void AssociatedObject_DragLeave(object sender, DragEventArgs e)
        {
            RowPressAssist.ClearDropTarget();
        }

        void AssociatedObject_Drop(object sender, DragEventArgs e)
        {
            // Cleared first, so the highlight is gone whether the drop below is accepted or
            // refused.
            RowPressAssist.ClearDropTarget();

            DataGridRow row = GridRows.RowOf(e.OriginalSource);

            if (!CanDrop(row, e))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Safe only because CanDrop has just confirmed a row and the "Axis" format for the
            // same event.
            Connection connection = (Connection)row.Item;
            Axis axis = (Axis)e.Data.GetData("Axis");

            // The service is fetched per drop and not kept in a field.
            IConnectionService connectionService = ServiceLocator.Current.GetInstance<IConnectionService>();
            connectionService.AddConnectionInfo(axis, connection.SerialNo);

            e.Handled = true;
        }

        /// <summary>
        /// False without a row or without the "Axis" format. Otherwise the as-cast values, possibly
        /// null, are left to ConnectionLinkRule.CanLink to judge.
        /// </summary>
        static bool CanDrop(DataGridRow row, DragEventArgs e)
        {
            if (row == null || !e.Data.GetFormats().Contains("Axis"))
                return false;

            Connection connection = row.Item as Connection;
            Axis axis = e.Data.GetData("Axis") as Axis;

            return ConnectionLinkRule.CanLink(axis, connection);
        }

        void AssociatedObject_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (pressedConnection == null || isDragging ||
                e.LeftButton != MouseButtonState.Pressed)
                return;

            if (!IsDragStart(e.GetPosition(null)))
                return;

            // The final gate before a drag: ConnectionLinkRule.MotorIsFree must accept the pressed
            // Connection. A refusal here, like the earlier checks, returns and keeps the press for
            // later moves.
            if (!ConnectionLinkRule.MotorIsFree(pressedConnection))
                return;

            // Let go of the press as the drag carries the Connection off.
            RowPressAssist.ClearPressed();

            // Taken and cleared together, so a single press cannot start two drags.
            Connection connection = pressedConnection;
            pressedConnection = null;

            isDragging = true;

            // This grid stops accepting drops while its own drag is in flight.
            AssociatedObject.AllowDrop = false;
            ConnectionDrag.Current.Begin(connection);
            try
            {
                DataObject data = new DataObject("Connection", connection);
                // Blocks until the drag ends, whether by a drop or a cancel.
                DragDrop.DoDragDrop(AssociatedObject, data, DragDropEffects.Link);
            }
            finally
            {
                // Runs even if the drag throws: it ends the shared drag state, turns drops back
                // on, and clears any leftover drop-target mark.
                ConnectionDrag.Current.End();
                AssociatedObject.AllowDrop = true;
                isDragging = false;
                RowPressAssist.ClearDropTarget();
            }
        }

        /// <summary>
        /// Either axis alone can trigger a drag. For example, with a vertical minimum of 4, going
        /// from Y 50 to Y 55 is a drag start.
        /// </summary>
        bool IsDragStart(Point position)
        {
            return Math.Abs(position.X - startPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                   Math.Abs(position.Y - startPosition.Y) > SystemParameters.MinimumVerticalDragDistance;
        }
    }
}
