/*
 * Lets a TreeView reorder shows by drag and drop and also take dropped files. A left-button press
 * records where the pointer started; a move past the system drag distance, with a show row
 * selected, starts a blocking drag that carries that row under the "Show" format. While dragging,
 * a valid target row gets a one-pixel top border, its old border is kept in one shared field, and
 * it is restored on leave or drop. A drop on a different show asks the data service to move the
 * show. Every drag handler checks for files first and hands them to FileDrops instead.
 */
using System.Linq;
using CyreNia.Helpers;
using CyreNia.Services;
using CommonServiceLocator;
using CyreNia.Helpers;

namespace CyreNia.Behaviour
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;
    using ViewModel;
    using System.Windows.Media;
    using log4net;

    public class TreeDragAndDropBehavior : Behavior<TreeView>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (TreeDragAndDropBehavior));

        /// <summary>
        /// Used only as storage: holds the hovered row's border thickness and brush, saved in
        /// DragEnter and written back in DragLeave and Drop.
        /// </summary>
        private Border itemBorder = new Border();

        private Pen linecolour => new Pen((Brush)Application.Current.Resources["TextBrush"], 1.0);

        /// <summary>
        /// Hooks the mouse events that start a drag and the drag events that make the tree a drop
        /// target.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            this.AssociatedObject.MouseMove += AssociatedObject_MouseMove;

            this.AssociatedObject.DragEnter += AssociatedObject_DragEnter;
            this.AssociatedObject.DragLeave += AssociatedObject_DragLeave;
            this.AssociatedObject.DragOver += AssociatedObject_DragOver;
            this.AssociatedObject.Drop += AssociatedObject_Drop;
        }

        /// <summary>
        /// Only rows bound to a ShowTreeItem take part in show drags, so profile and display rows
        /// refuse them.
        /// </summary>
        private bool NotValid(TreeViewItem item) => item == null || !(item.DataContext is ShowTreeItem);

        private void AssociatedObject_DragEnter(object sender, DragEventArgs e)
        {
            // Files are tested before the "Show" format, which they lack, so they are not turned
            // away as an invalid show drop.
            if (FileDrops.Carries(e.Data))
            {
                FileDragOver(e);
                return;
            }

            TreeViewItem item = GetTreeViewItemAt(e.OriginalSource as FrameworkElement, sender as TreeView);

            // Effects None gives the no-drop cursor; marking the event handled stops the default
            // handling.
            if (NotValid(item) || !e.Data.GetFormats().Contains("Show"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            
            // Auto-scrolls when the pointer is within 30 units of the tree's top or bottom edge.
            // For example, in a tree 300 high a pointer at y = 280 is past 270, so the view
            // scrolls down by 20.
            ScrollViewer scrollViewer = GetScrollViewer(e.OriginalSource as FrameworkElement, sender as TreeView);
            if (scrollViewer != null)
            {
                double mouseY = e.GetPosition(AssociatedObject).Y;
                int scrollMargin = 30;

                if (mouseY > AssociatedObject.ActualHeight - scrollMargin)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 20);
                } 
                else if (mouseY < scrollMargin)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 20);
                }
            }
            
            // Saved before the highlight overwrites it, so leave and drop can put the row back as
            // it was.
            itemBorder.BorderThickness = item.BorderThickness;
            itemBorder.BorderBrush = item.BorderBrush;

            // A top edge in the row's text colour marks the row the show will be dropped on.
            item.BorderBrush = item.Foreground;
            item.BorderThickness = new Thickness(0,1,0,0);
        }

        private void AssociatedObject_DragLeave(object sender, DragEventArgs e)
        {
            // File drags never draw a highlight, so there is nothing to restore.
            if (FileDrops.Carries(e.Data)) return;

            TreeViewItem item = GetTreeViewItemAt(e.OriginalSource as FrameworkElement, sender as TreeView);

            if (NotValid(item) || !e.Data.GetFormats().Contains("Show"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            item.BorderThickness = itemBorder.BorderThickness;
            item.BorderBrush = itemBorder.BorderBrush;

        }

        /// <summary>
        /// Only refuses invalid targets; over a valid show row the effects are left as the drag set
        /// them.
        /// </summary>
        private void AssociatedObject_DragOver(object sender, DragEventArgs e)
        {
            if (FileDrops.Carries(e.Data))
            {
                FileDragOver(e);
                return;
            }

            TreeViewItem item = GetTreeViewItemAt(e.OriginalSource as FrameworkElement, sender as TreeView);

            if (NotValid(item) || !e.Data.GetFormats().Contains("Show"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// FileDrops decides from the data itself whether the files can be taken.
        /// </summary>
        private static void FileDragOver(DragEventArgs e)
        {
            e.Effects = FileDrops.Effect(e.Data);
            e.Handled = true;
        }

        /// <summary>
        /// Finds the row under the drop height and passes its show or profile, or neither, to
        /// FileDrops.Take with the tree's dispatcher.
        /// </summary>
        private void FileDrop(DragEventArgs e)
        {
            e.Handled = true;

            Model.Show show = null;
            Model.Profile profile = null;

            // Samples by height at the tree's horizontal middle, so a drop on an indented or blank
            // part of a row still finds that row.
            TreeViewItem row = RowAtHeight(e.GetPosition(this.AssociatedObject).Y);
            if (row != null && row.DataContext is DisplayTreeItem)
            {
                // A display row stands for its parent, so the container that owns it is used in
                // its place.
                row = ItemsControl.ItemsControlFromItemContainer(row) as TreeViewItem;
            }

            if (row != null)
            {
                ShowTreeItem showRow = row.DataContext as ShowTreeItem;
                ProfileTreeItem profileRow = row.DataContext as ProfileTreeItem;

                if (showRow != null)
                {
                    show = showRow.Show;
                }
                else if (profileRow != null)
                {
                    profile = profileRow.Profile;
                }

                if (show != null || profile != null)
                {
                    // Selects the row the files land on.
                    row.IsSelected = true;
                }
            }

            FileDrops.Take(e.Data, show, profile, this.AssociatedObject.Dispatcher);
        }

        /// <summary>
        /// Hit-tests the point at the tree's middle and this height, then walks up the visual
        /// parents to the first TreeViewItem, stopping at the TreeView; returns null if nothing is
        /// hit.
        /// </summary>
        private TreeViewItem RowAtHeight(double y)
        {
            TreeView tree = this.AssociatedObject;
            Point sample = new Point(tree.ActualWidth / 2, y);

            for (DependencyObject hit = VisualTreeHelper.HitTest(tree, sample)?.VisualHit;
                 hit != null && !(hit is TreeView);
                 hit = VisualTreeHelper.GetParent(hit))
            {
                TreeViewItem item = hit as TreeViewItem;
                if (item != null) return item;
            }

            return null;
        }
        /// <summary>
        /// A show dropped onto itself, by equal Show.Id, is refused; any other drop moves the
        /// dragged show relative to the target row's show.
        /// </summary>
        private void AssociatedObject_Drop(object sender, DragEventArgs e)
        {
            if (FileDrops.Carries(e.Data))
            {
                FileDrop(e);
                return;
            }

            TreeViewItem item = GetTreeViewItemAt(e.OriginalSource as FrameworkElement, sender as TreeView);

            if (NotValid(item) || !e.Data.GetFormats().Contains("Show"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            item.BorderThickness = itemBorder.BorderThickness;
            item.BorderBrush = itemBorder.BorderBrush;

            // The dragged row arrives under the same "Show" format that MouseMove put it in.
            ShowTreeItem dragItem = e.Data.GetData("Show") as ShowTreeItem;
            ShowTreeItem dropItem = item.DataContext as ShowTreeItem;

            if (dragItem == null || dropItem == null || Equals(dragItem.Show.Id, dropItem.Show.Id))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // The target show is the first argument and the dragged show the second.
            ServiceLocator.Current.GetInstance<IDataService>().ShowMove(dropItem.Show, dragItem.Show);

            e.Handled = true;
        }
        
        // Helper method to find the parent TreeViewItem
        private TreeViewItem GetTreeViewItemAt(FrameworkElement sender, TreeView treeView)
        {
            // Hit-tests at the top-left corner of the event's source element, translated into tree
            // coordinates, rather than at the pointer position, then climbs to the enclosing
            // TreeViewItem.
            Point clickPoint = sender.TranslatePoint(new Point(0, 0), treeView);
            DependencyObject element = treeView.InputHitTest(clickPoint) as DependencyObject;

            while (element != null && !(element is TreeViewItem))
            {
                element = VisualTreeHelper.GetParent(element);
            }

            return element as TreeViewItem;
        }

        private ScrollViewer GetScrollViewer(FrameworkElement sender, TreeView treeView)
        {
            // Same hit test as GetTreeViewItemAt, but climbs to the first ScrollViewer above the
            // hit element.
            Point clickPoint = sender.TranslatePoint(new Point(0, 0), treeView);
            DependencyObject element = treeView.InputHitTest(clickPoint) as DependencyObject;

            while (element != null && !(element is ScrollViewer))
            {
                element = VisualTreeHelper.GetParent(element);
            }

            return element as ScrollViewer;
        }


        /// <summary>
        /// True only while DoDragDrop runs. That call returns once the drag ends, so the flag stops
        /// a second drag from starting inside that span.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Position relative to the window root, taken on button press; IsDragStart measures
        /// against it.
        /// </summary>
        private Point startPosition;

        private bool IsDragStart(Point position)
        {
            // A move counts once it passes either system threshold. With a horizontal threshold of
            // 4, a press at x = 100 and a move to x = 105 starts a drag.
            return Math.Abs(position.X - startPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                   Math.Abs(position.Y - startPosition.Y) > SystemParameters.MinimumVerticalDragDistance;
        }

        /// <summary>
        /// The Preview event still runs when the row handles the click itself for selection.
        /// </summary>
        private void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Track starting position on mouse down
            startPosition = e.GetPosition(null);
        }

        private void AssociatedObject_MouseMove(object sender, MouseEventArgs e)
        {
            // The dragged data is the selected item, so nothing is dragged unless a show row is
            // selected.
            if (AssociatedObject == null || !(AssociatedObject.SelectedItem is ShowTreeItem))
            {
                e.Handled = false; // Allow selection behavior in the TreeView
                return;
            }


            // Check left mouse button state and if dragging hasn't already started
            if (e.LeftButton == MouseButtonState.Pressed && !isDragging && IsDragStart(e.GetPosition(null)))
            {
            }
            else
            {
                e.Handled = false; // Allow regular TreeView mouse operations (selection)
                return;
            }

            // A row must also lie under the pointer, or the move is left to normal selection.
            TreeViewItem item = GetTreeViewItemAt(e.OriginalSource as FrameworkElement, sender as TreeView);
            if (item == null)
            {
                e.Handled = false;
                return;
            }

            isDragging = true;
            ShowTreeItem showItem = AssociatedObject.SelectedItem as ShowTreeItem;
            // The effect allowed is Move only.
            DragDrop.DoDragDrop(AssociatedObject, new DataObject("Show", showItem), DragDropEffects.Move);

            // Reset the dragging flag after the drag operation completes
            isDragging = false;
        }
    }
    
    /// <summary>
    /// Attached boolean, default false, with no change callback, so setting it only stores the
    /// value on the element.
    /// </summary>
    public static class TreeRowAssist
    {
        public static readonly DependencyProperty IsRowHoveredProperty =
            DependencyProperty.RegisterAttached("IsRowHovered", typeof(bool), typeof(TreeRowAssist),
                                                 new PropertyMetadata(false));

        public static bool GetIsRowHovered(DependencyObject d) => (bool)d.GetValue(IsRowHoveredProperty);
        public static void SetIsRowHovered(DependencyObject d, bool value) => d.SetValue(IsRowHoveredProperty, value);
    }




}
