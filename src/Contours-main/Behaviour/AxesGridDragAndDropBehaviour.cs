/*
 * Lets the operator drag an Axis row out of a DataGrid, and accepts a Connection dropped onto one
 * of its own Axis rows, passing the pair to the connection service. A left press records the start
 * point and the pressed Axis. A later move past the system drag distance, with the button still
 * down, uses up that Axis and runs a drag that carries it under the "Axis" format. Drag-over and
 * drop both go through CanDrop. RowPressAssist marks the pressed row and the current drop target,
 * and several handlers clear those marks again.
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
    public class AxesGridDragAndDropBehaviour : Behavior<DataGrid>
    {
        /// <summary>
        /// True only while DoDragDrop runs from this grid, so PreviewMouseMove cannot start a
        /// second drag during it.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Window-relative point of the last left press, from GetPosition(null); IsDragStart
        /// measures later positions in the same space.
        /// </summary>
        Point startPosition;

        // The Axis row pressed, consumed when the mouse moves far enough to start a drag.
        Axis pressedAxis;

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewMouseMove += AssociatedObject_PreviewMouseMove;

            // DragEnter and DragOver share one handler, so the effect and the drop-target mark are
            // set as soon as the cursor enters, not only on its next move.
            AssociatedObject.DragEnter += AssociatedObject_DragOver;
            AssociatedObject.DragOver += AssociatedObject_DragOver;
            AssociatedObject.DragLeave += AssociatedObject_DragLeave;
            AssociatedObject.Drop += AssociatedObject_Drop;

            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp += AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.MouseLeave += AssociatedObject_MouseLeave;
        }

        /// <summary>
        /// Unhooks exactly what OnAttached hooked, including the shared DragEnter/DragOver handler.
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
            // Remember the grab point for the drag threshold, and press the Axis row. A press that lands
            // on a control is not a drag, and neither is one off a row.
            startPosition = e.GetPosition(null);

            DataGridRow row = GridRows.RowOf(e.OriginalSource);
            // A press on a control inside a cell, or outside any row, leaves no pressed Axis, so
            // no drag can start. A row holding something other than an Axis also gives null
            // through the as-cast. The row still goes to Press in every case.
            pressedAxis = GridRows.IsOnControl(e.OriginalSource) || row == null ? null : row.Item as Axis;
            RowPressAssist.Press(row);
        }

        void AssociatedObject_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            pressedAxis = null;
            RowPressAssist.ClearPressed();
        }

        void AssociatedObject_MouseLeave(object sender, MouseEventArgs e)
        {
            RowPressAssist.ClearPressed();
        }

        void AssociatedObject_DragOver(object sender, DragEventArgs e)
        {
            DataGridRow row = GridRows.RowOf(e.OriginalSource);

            // Both branches mark the event handled, so the effect set here is the one reported to
            // the drag source.
            if (!CanDrop(row, e))
            {
                RowPressAssist.ClearDropTarget();

                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
            else
            {
                RowPressAssist.MarkDropTarget(row);

                // Link is the only effect the Connection grid offers when it starts its drag.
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
            // Cleared before the check, so the mark goes away on accepted and rejected drops
            // alike.
            RowPressAssist.ClearDropTarget();

            DataGridRow row = GridRows.RowOf(e.OriginalSource);

            if (!CanDrop(row, e))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // These casts rely on CanDrop having just passed for the same row and data.
            Axis axis = (Axis)row.Item;
            Connection connection = (Connection)e.Data.GetData("Connection");

            IConnectionService connectionService = ServiceLocator.Current.GetInstance<IConnectionService>();
            connectionService.AddConnectionInfo(axis, connection.SerialNo);

            e.Handled = true;
        }

        /// <summary>
        /// Returns false when there is no row under the cursor or no "Connection" format. Otherwise
        /// the row item and the data are as-cast, so either can reach ConnectionLinkRule.CanLink as
        /// null.
        /// </summary>
        static bool CanDrop(DataGridRow row, DragEventArgs e)
        {
            if (row == null ||
                !e.Data.GetFormats().Contains("Connection"))
                return false;

            Axis axis = row.Item as Axis;
            Connection connection = e.Data.GetData("Connection") as Connection;

            return ConnectionLinkRule.CanLink(axis, connection);
        }

        void AssociatedObject_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (pressedAxis == null || isDragging ||
                e.LeftButton != MouseButtonState.Pressed)
                return;

            if (!IsDragStart(e.GetPosition(null)))
                return;

            // If any earlier check fails, the handler returns and the pressed Axis stays for a
            // later move. This rule check is the last gate before the drag.
            if (!ConnectionLinkRule.AxisIsFree(pressedAxis))
                return;

            // Let go of the press as the drag carries the Axis off.
            RowPressAssist.ClearPressed();

            // The pressed Axis is taken and cleared before the drag, so one press gives at most
            // one drag.
            Axis axis = pressedAxis;
            pressedAxis = null;

            isDragging = true;

            // With AllowDrop off, this grid does not act as a target for its own drag while the
            // drag runs.
            AssociatedObject.AllowDrop = false;
            ConnectionDrag.Current.Begin(axis);
            try
            {
                DataObject data = new DataObject("Axis", axis);
                // DoDragDrop blocks until the drop or cancel, so the finally block runs only after
                // the drag is over.
                DragDrop.DoDragDrop(AssociatedObject, data, DragDropEffects.Link);
            }
            finally
            {
                // Restores the state even if the drag throws, and clears any drop-target mark left
                // behind.
                ConnectionDrag.Current.End();
                AssociatedObject.AllowDrop = true;
                isDragging = false;
                RowPressAssist.ClearDropTarget();
            }
        }

        /// <summary>
        /// True when the move passes the minimum on either axis alone. For example, with a
        /// horizontal minimum of 4, moving from X 100 to X 105 starts a drag with no vertical
        /// change.
        /// </summary>
        bool IsDragStart(Point position)
        {
            return Math.Abs(position.X - startPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                   Math.Abs(position.Y - startPosition.Y) > SystemParameters.MinimumVerticalDragDistance;
        }
    }
}
