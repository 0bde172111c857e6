/*
 * A WPF DataGrid that keeps its row selection in step with a shared collection of points, whose
 * IsSelected flags hold the model's selection. When the user changes the grid's selection, the
 * change is written straight into those flags. The model-facing methods (BeforeChange, AfterReset,
 * SelectionChangedInModel, ScrollTo) only record intent and queue one deferred ApplyModelSelection
 * on the dispatcher. That resync rebuilds SelectedItems from the flags, performs any pending
 * scroll and may hand focus back. Guard flags here and on the collection stop each direction from
 * echoing into the other. The class also adds spreadsheet-like editing of the value column: typing
 * a number, Tab/Shift+Tab, or a second click on the selected value cell starts an edit, which
 * LivePointEdit drives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using CommonServiceLocator;
using CyreNia.Behaviour;
using CyreNia.Helpers;
using CyreNia.Model;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    public class PointGrid : DataGrid, IPointGrid
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PointGrid));

        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register("ValueFormat", typeof(string), typeof(PointGrid), new PropertyMetadata(null));

        /// <summary>
        /// May be null, through the internal constructor; every method that touches it checks for
        /// null first.
        /// </summary>
        private readonly RecordedSelectedObservableCollection points;
        /// <summary>
        /// True while ApplyModelSelection rewrites SelectedItems, so OnSelectionChanged does not
        /// copy those changes back into the flags.
        /// </summary>
        private bool applyingModel;
        /// <summary>
        /// Collapses any number of schedule requests into one queued ApplyModelSelection until that
        /// call runs and clears it.
        /// </summary>
        private bool resyncScheduled;
        /// <summary>
        /// Captured by BeforeChange; only AfterReset turns it into a focus restore, and it is
        /// cleared there either way.
        /// </summary>
        private bool hadFocusBeforeChange;
        private IInputElement focusBeforeChange;
        private bool restoreFocus;
        private bool escapePressed;
        /// <summary>
        /// Only the latest ScrollTo is kept, and it is consumed or dropped by the next resync.
        /// </summary>
        private DataGridPoint pendingScroll;
        /// <summary>
        /// Remembers the single point that was already selected when the left button went down, so
        /// a release can tell a first click from a second.
        /// </summary>
        private DataGridPoint selectedAtMouseDown;

        /// <summary>
        /// The parameterless form resolves the collection from the service locator.
        /// </summary>
        public PointGrid() : this(ServiceLocator.Current.GetInstance<IDataService>().RecordedPoints)
        {
        }

        internal PointGrid(RecordedSelectedObservableCollection points)
        {
            // The grid does not follow the collection view's current item; its selection comes
            // only from the IsSelected flags through ApplyModelSelection.
            IsSynchronizedWithCurrentItem = false;
            this.points = points;
            // Registers this grid with the collection as its IPointGrid.
            if (points != null)
                points.DataGrid = this;
        }

        public string ValueFormat
        {
            get { return (string)GetValue(ValueFormatProperty); }
            set { SetValue(ValueFormatProperty, value); }
        }

        /// <summary>
        /// Counters and last scroll target, written only by the resync code below, which expose how
        /// often each step actually ran.
        /// </summary>
        internal int ResyncsScheduled { get; private set; }
        internal int SelectionRebuilds { get; private set; }
        internal int ScrollsDone { get; private set; }
        internal DataGridPoint LastScrolledTo { get; private set; }

        /// <summary>
        /// Copies user-made selection changes into the points' flags, with SelectionFromGrid raised
        /// so the collection can tell where they came from. The copy is skipped during this grid's
        /// own rebuild and while the collection is refreshing; the base handler runs in every case.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (!applyingModel && points != null && !points.IsRefreshing)
            {
                points.SelectionFromGrid = true;
                try
                {
                    foreach (var point in e.AddedItems.OfType<DataGridPoint>())
                        point.IsSelected = true;
                    foreach (var point in e.RemovedItems.OfType<DataGridPoint>())
                        point.IsSelected = false;
                }
                finally
                {
                    points.SelectionFromGrid = false;
                }
            }

            base.OnSelectionChanged(e);
        }

        /// <summary>
        /// Must be called before the collection changes: it records whether keyboard focus was
        /// inside the grid and on which element, then commits any open row edit.
        /// </summary>
        public void BeforeChange()
        {
            hadFocusBeforeChange = IsKeyboardFocusWithin;
            focusBeforeChange = hadFocusBeforeChange ? Keyboard.FocusedElement : null;
            CommitOpenEdit();
        }

        /// <summary>
        /// Focus is restored only after a reset, and only if it was inside the grid at
        /// BeforeChange.
        /// </summary>
        public void AfterReset()
        {
            if (hadFocusBeforeChange)
                restoreFocus = true;
            hadFocusBeforeChange = false;
            ScheduleResync();
        }

        public void SelectionChangedInModel()
        {
            ScheduleResync();
        }

        /// <summary>
        /// A null point is ignored; otherwise the scroll waits for the resync, so it is checked
        /// against the up-to-date selection.
        /// </summary>
        public void ScrollTo(DataGridPoint point)
        {
            if (point == null)
                return;
            pendingScroll = point;
            ScheduleResync();
        }

        /// <summary>
        /// Example: SelectionChangedInModel, ScrollTo and AfterReset all called before the
        /// dispatcher runs give one ApplyModelSelection and raise ResyncsScheduled by one.
        /// </summary>
        private void ScheduleResync(System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.DataBind)
        {
            if (resyncScheduled)
                return;

            resyncScheduled = true;
            ResyncsScheduled++;
            Dispatcher.BeginInvoke(priority, (Action)ApplyModelSelection);
        }

        internal void ApplyModelSelection()
        {
            // Cleared first so that a reschedule from inside this call, as in the catch below, can
            // queue another pass.
            resyncScheduled = false;
            if (points == null)
                return;
            // During a refresh the pending scroll is dropped, but restoreFocus is left set for a
            // later pass.
            if (points.IsRefreshing)
            {
                // The reset owns the view: the grid will be rebuilt from the selection then.
                pendingScroll = null;
                return;
            }

            var selected = new HashSet<DataGridPoint>();
            foreach (var point in points)
            {
                if (point.IsSelected)
                    selected.Add(point);
            }

            // Only rewrite the grid's selection when it differs from the model's.
            if (!SelectedItemsAre(selected))
            {
                SelectionRebuilds++;
                applyingModel = true;
                points.SelectionFromModel = true;
                try
                {
                    // Batches the clear and the re-adds so the grid applies them as one selection
                    // change, which OnSelectionChanged ignores because applyingModel is set.
                    BeginUpdateSelectedItems();
                    try
                    {
                        SelectedItems.Clear();
                        foreach (var point in points)
                        {
                            if (point.IsSelected)
                                SelectedItems.Add(point);
                        }
                    }
                    finally
                    {
                        EndUpdateSelectedItems();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // The grid is still committing: flattening or an edit-commit binding re-entered
                    // the selection and left our batch open. Leave it and let the next resync catch
                    // up; throwing here would abort the whole model notification.
                    Log.Warn("PointGrid: the selection could not be brought back to the model's yet: " + ex.Message);
                    // Retries at Background priority, below the DataBind priority of a normal
                    // pass, so the grid's pending work runs first.
                    ScheduleResync(System.Windows.Threading.DispatcherPriority.Background);
                }
                finally
                {
                    applyingModel = false;
                    points.SelectionFromModel = false;
                }
            }

            // A point that was selected only briefly (shift anchored elsewhere) is gone already;
            // scrolling to it now would move the view for no reason.
            var scrollTo = pendingScroll;
            pendingScroll = null;
            // A scroll happens only if the point is still selected and is still one of the grid's
            // items.
            if (scrollTo != null && scrollTo.IsSelected && Items.Contains(scrollTo))
            {
                ScrollsDone++;
                LastScrolledTo = scrollTo;
                ScrollIntoView(scrollTo);
            }

            if (restoreFocus)
            {
                restoreFocus = false;
                // Focus is moved later, at Loaded priority, rather than inside this pass.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)RestoreFocus);
            }
        }

        /// <summary>
        /// Order-free comparison of the grid's selection with the wanted set. A size mismatch fails
        /// at once; an item that is not a DataGridPoint casts to null and is not found. Example:
        /// grid {A, C} against wanted {A, B} fails at C.
        /// </summary>
        private bool SelectedItemsAre(HashSet<DataGridPoint> wanted)
        {
            if (SelectedItems.Count != wanted.Count)
                return false;
            foreach (var item in SelectedItems)
            {
                if (!wanted.Contains(item as DataGridPoint))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing if focus is already inside the grid. It also does nothing if another
        /// visible element, other than a Window or the element focused before the change, now holds
        /// focus.
        /// </summary>
        private void RestoreFocus()
        {
            // A user who has already clicked elsewhere must not have the grid taken back.
            var element = focusBeforeChange;
            focusBeforeChange = null;
            if (IsKeyboardFocusWithin)
                return;
            var focused = Keyboard.FocusedElement as UIElement;
            if (focused != null && !(focused is Window) && focused != element && focused.IsVisible)
                return;

            FocusCurrentCell();
        }

        /// <summary>
        /// Tries the current cell first; otherwise it falls back to the selected item, or else the
        /// first row, in the first column.
        /// </summary>
        private void FocusCurrentCell()
        {
            var cell = CellAt(CurrentCell);
            if (cell != null && cell.Focus())
                return;

            var item = SelectedItem ?? (Items.Count > 0 ? Items[0] : null);
            var column = Columns.FirstOrDefault();
            if (item == null || column == null)
                return;

            cell = CellAt(new DataGridCellInfo(item, column));
            cell?.Focus();
        }

        /// <summary>
        /// Finds the cell as the parent of the column's generated content for the item; returns
        /// null if no content is available for it.
        /// </summary>
        private static DataGridCell CellAt(DataGridCellInfo info)
        {
            if (!info.IsValid || info.Column == null)
                return null;

            var content = info.Column.GetCellContent(info.Item);
            return content != null ? content.Parent as DataGridCell : null;
        }

        private void CommitOpenEdit()
        {
            try
            {
                // Commits the whole row and leaves edit mode.
                CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (InvalidOperationException ex)
            {
                // e.g. the model observer re-entered the grid and the edit cannot commit now;
                // losing that edit is the accepted trade-off over throwing in the observer.
                Log.Warn("PointGrid: an open edit could not be committed: " + ex.Message);
            }
        }

        private static bool IsValueColumn(DataGridColumn column)
        {
            // The value column is recognised only by its SortMemberPath being "Y".
            return column != null && column.SortMemberPath == "Y";
        }

        protected override void OnPreparingCellForEdit(DataGridPreparingCellForEditEventArgs e)
        {
            base.OnPreparingCellForEdit(e);

            // The editing element may be a container, so its TextBox is searched for in the visual
            // tree.
            var box = FindTextBox(e.EditingElement);
            var point = e.Row == null ? null : e.Row.Item as DataGridPoint;
            if (box == null || point == null)
                return;

            // The keystroke that began a typed edit (see OnTextInput below) is handed on to the editor.
            var args = e.EditingEventArgs as TextCompositionEventArgs;
            // Set only when the edit was started by BeginEdit(e) in OnTextInput; a click- or
            // Tab-started edit leaves it null.
            var first = args == null ? null : args.Text;

            Messenger.Default.Send(new PointTypingMessage(true));
            LivePointEdit.Begin(box, point, ValueFormat, first);

            // The box is focused only once the row is fully in.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                box.Focus();
                // Example: after a click or Tab the whole text is selected for overwrite; after
                // typing "5" the caret goes to the end of the text so typing continues.
                if (string.IsNullOrEmpty(first))
                {
                    box.SelectAll();
                }
                else
                {
                    box.CaretIndex = box.Text.Length;
                }
            }));
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            // Read and reset at once so a stale Escape cannot affect the next edit.
            var escape = escapePressed;
            escapePressed = false;

            var box = FindTextBox(e.EditingElement);
            if (box != null)
            {
                // Only a cancel caused by Escape reverts through LivePointEdit.Cancel; any other
                // ending, including other cancels, goes through End.
                if (e.EditAction == DataGridEditAction.Cancel && escape)
                    LivePointEdit.Cancel(box);
                else
                    LivePointEdit.End(box);

                Messenger.Default.Send(new PointTypingMessage(false));
            }

            base.OnCellEditEnding(e);
        }

        /// <summary>
        /// Starts a typed edit only when the key was not already handled, the grid is editable, the
        /// text starts a number, a value column exists and exactly one point is selected.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || IsReadOnly)
                return;
            if (!StartsANumber(e.Text, System.Globalization.CultureInfo.CurrentCulture))
                return;

            var column = Columns.FirstOrDefault(IsValueColumn);
            var point = SelectedItems.Count == 1 ? SelectedItem as DataGridPoint : null;
            if (column == null || point == null)
                return;

            ScrollIntoView(point, column);
            CurrentCell = new DataGridCellInfo(point, column);
            // Passing the event on makes its text available as EditingEventArgs in
            // OnPreparingCellForEdit.
            if (BeginEdit(e))
                e.Handled = true;
        }

        /// <summary>
        /// Examples: "7", "-" and "+" are true; "12" is false because it is two characters long;
        /// "," is true under a culture whose decimal separator is a comma.
        /// </summary>
        internal static bool StartsANumber(string text, System.Globalization.CultureInfo culture)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            if (text.Length == 1 && (char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+'))
                return true;
            return text == culture.NumberFormat.NumberDecimalSeparator;
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);

            // Focus may come back a moment later; commit only once it has really left the grid.
            if ((bool)e.NewValue)
                return;

            // Re-checked at Input priority, so a focus move that lands back inside the grid does
            // not commit the edit.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                if (!IsKeyboardFocusWithin)
                {
                    CommitOpenEdit();
                }
            }));
        }

        /// <summary>
        /// Depth-first search returning the first TextBox found. ApplyTemplate builds a
        /// FrameworkElement's template children before they are walked; non-Visual nodes end the
        /// search.
        /// </summary>
        private static TextBox FindTextBox(DependencyObject root)
        {
            var box = root as TextBox;
            if (box != null)
                return box;

            (root as FrameworkElement)?.ApplyTemplate();
            if (root == null || !(root is Visual))
                return null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                box = FindTextBox(VisualTreeHelper.GetChild(root, i));
                if (box != null)
                    return box;
            }

            return null;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            escapePressed = e.Key == Key.Escape;
            if (escapePressed)
            {
                // Escape cancels the edit and is handed straight on, so nothing after it is
                // guaranteed to run; the flag has to be cleared in either case.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => escapePressed = false));
            }

            // Handles only plain Tab and Shift+Tab; Ctrl or Alt combinations go to the base
            // handler.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
            {
                var back = Keyboard.Modifiers == ModifierKeys.Shift;
                // If there is no row to move to, the key falls through to the default Tab
                // handling.
                if (MoveDown(back ? -1 : 1))
                {
                    e.Handled = true;
                    return;
                }
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Moves the edit up or down one row in the value column. Example: current point at index
        /// 4, step -1 gives index 3. At index 0 with step -1 it gives -1 and returns false, but the
        /// open edit has already been committed.
        /// </summary>
        private bool MoveDown(int step)
        {
            var column = Columns.FirstOrDefault(IsValueColumn);
            var point = (CurrentItem as DataGridPoint) ?? (SelectedItem as DataGridPoint);
            if (column == null || point == null)
                return false;

            CommitOpenEdit();
            var next = Items.IndexOf(point) + step;
            if (next < 0 || next >= Items.Count)
                return false;

            var item = Items[next];
            SelectedItem = item;
            ScrollIntoView(item, column);
            CurrentCell = new DataGridCellInfo(item, column);
            if (!IsReadOnly)
                BeginEdit();
            return true;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            selectedAtMouseDown = SelectedItems.Count == 1 ? SelectedItem as DataGridPoint : null;
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (IsReadOnly || Keyboard.Modifiers != ModifierKeys.None)
                return;

            // A click on the single selected value cell starts editing, as in Excel:
            // one click selects, a second begins the edit.
            var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null || cell.IsEditing || cell.IsReadOnly || !IsValueColumn(cell.Column))
                return;
            var point = cell.DataContext as DataGridPoint;
            // The same point must have been the single selection before the press, so the click
            // that first selects a row never starts an edit.
            if (point == null || SelectedItems.Count != 1 || SelectedItem != point || selectedAtMouseDown != point)
                return;

            CurrentCell = new DataGridCellInfo(cell);
            BeginEdit();
        }

        /// <summary>
        /// Climbs visual parents, using the logical parent for non-Visual elements, and returns the
        /// element itself if it is already a T; returns null if none is found.
        /// </summary>
        private static T FindParent<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return element as T;
        }
    }
}
