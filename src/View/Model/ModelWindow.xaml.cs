/*
 * Code-behind for a window whose DataContext is a ModelViewModel: it passes file drops, splitter
 * drags, key presses and right-clicks to the view model, and turns the view model's menu, rename
 * and scroll requests into WPF actions. DataContextChanged moves three event subscriptions from
 * the old view model to the new one, so requests only arrive from the current one. Several actions
 * are posted with Dispatcher.BeginInvoke so they run after the current input event or layout pass.
 * A text edit in progress is committed when the window deactivates, when the mouse goes down
 * outside the focused box, and before Ctrl+S or Ctrl+B go to the owner window's key bindings.
 */
using CyreNia.Behaviour;
using CyreNia.Helpers;
using CyreNia.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace CyreNia.View
{
  public partial class ModelWindow : Window
  {
    public ModelWindow()
    {
      InitializeComponent();
      Deactivated += ModelWindow_Deactivated;
      PreviewMouseDown += ModelWindow_PreviewMouseDown;
      PreviewKeyDown += ModelWindow_PreviewKeyDown;
      DataContextChanged += ModelWindow_DataContextChanged;

      // Right-clicking a menu row targets that row.
      RigTree.PreviewMouseRightButtonUp += RigTree_PreviewMouseRightButtonUp;
      PartsList.PreviewMouseRightButtonUp += PartsList_PreviewMouseRightButtonUp;
    }

    /// <summary>
    /// Null whenever DataContext is anything other than a ModelViewModel; every handler checks for
    /// that and then does nothing.
    /// </summary>
    private ModelViewModel Vm => DataContext as ModelViewModel;

    private void Window_DragOver(object sender, DragEventArgs e)
    {
      string[] Paths = FileDrops.Carries(e.Data) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
      // Copy is offered only when the view model allows model changes and at least one dropped
      // path passes IsModelFile; otherwise the cursor shows no drop.
      bool Accept = Vm != null && Vm.CanChangeModels
        && Paths != null
        && Paths.Any(ModelAiViewModel.IsModelFile);
      e.Effects = Accept ? DragDropEffects.Copy : DragDropEffects.None;
      e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
      // Captured in a local, so the posted action uses the view model that was current at drop
      // time even if DataContext changes before the action runs.
      ModelViewModel Vm = this.Vm;
      string[] Paths = FileDrops.Carries(e.Data) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
      e.Handled = true;
      if (Vm == null || Paths == null || Paths.Length == 0) return;
      // The whole array, as dropped, goes to DropModels after the drop event has returned.
      Dispatcher.BeginInvoke(new Action(() => Vm.DropModels(Paths)));
    }

    private void ModelWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Unsubscribing first matters: a replaced view model that kept its handlers could still open
      // menus or move focus in this window.
      if (e.OldValue is ModelViewModel Old)
      {
        Old.ScrollToRow -= Vm_ScrollToRow;
        Old.MenuRequested -= Vm_MenuRequested;
        Old.RenameRequested -= Vm_RenameRequested;
      }
      if (e.NewValue is ModelViewModel New)
      {
        New.ScrollToRow += Vm_ScrollToRow;
        New.MenuRequested += Vm_MenuRequested;
        New.RenameRequested += Vm_RenameRequested;
      }
    }

    // -- context menus -------------------------------------------------------
    // One place that turns a description into a menu, anchored where it was
    // asked for.

    private void Vm_MenuRequested(object sender, ModelMenuEventArgs e) { Open(e.Items, this); }

    // Rename asks after the parts list rebuilds - the NameBox only exists then.
    private void Vm_RenameRequested(object sender, EventArgs e)
    {
      // Loaded priority runs after pending layout. FocusNameBox then finds the rebuilt box, or
      // returns false if none is visible.
      Dispatcher.BeginInvoke(new Action(() => FocusNameBox()), DispatcherPriority.Loaded);
    }

    private void RigTree_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      // Clicking empty tree space gives a null Node, and the tree still asks MenuFor(null) for a
      // menu. The parts list instead ignores such clicks.
      RigTreeNode Node = RowAt<TreeViewItem>(e.OriginalSource as DependencyObject);
      if (Node is { }) Node.IsSelected = true;
      Open(Vm.MenuFor(Node, inParts: false), RigTree);
      e.Handled = true;
    }

    private void PartsList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      RigTreeNode Node = RowAt<ListBoxItem>(e.OriginalSource as DependencyObject);
      // No row under the pointer leaves the event unhandled, so it routes on as usual.
      if (Node is null) return;
      Vm.SelectedListRow = Node;
      IList<ModelMenuItem> Items = Vm.MenuFor(Node, inParts: true);
      // The event is marked handled even when MenuFor returns no items and no menu opens.
      if (Items.Count > 0) Open(Items, PartsList);
      e.Handled = true;
    }

    // The row's data - whatever row class the tree uses.
    private static RigTreeNode RowAt<T>(DependencyObject from) where T : FrameworkElement
    {
      // Walks up from the clicked element to the nearest T and returns its DataContext, or null if
      // that is not a RigTreeNode. Reaching a TreeView or ListBox first also gives null. For
      // example, a TextBlock inside a TreeViewItem resolves to that item's node. Content elements
      // are not visuals, so they are walked through the logical tree instead.
      for (DependencyObject current = from; current is not null; )
      {
        if (current is T Row) return Row.DataContext as RigTreeNode;
        if (current is TreeView or ListBox) return null;

        // The template tree runs through visuals; the rest through the
        // logical tree.
        current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
      }
      return null;
    }

    // MenuItem would read an underscore in the label as an accelerator.
    // Doubling escapes it.
    internal static string MenuText(string header) => header?.Replace("_", "__");

    /// <summary>
    /// A new ContextMenu is built for every request and opened at the mouse position relative to
    /// target. A null or empty list opens nothing.
    /// </summary>
    private static void Open(IList<ModelMenuItem> items, UIElement target)
    {
      if (items == null || items.Count == 0) return;

      ContextMenu Menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.MousePoint };
      foreach (ModelMenuItem Item in items) Menu.Items.Add(Make(Item, Menu));
      Menu.IsOpen = true;
    }

    /// <summary>
    /// Recursive: each submenu is built the same way. The root menu is passed down so a leaf at any
    /// depth can close the whole popup.
    /// </summary>
    private static object Make(ModelMenuItem item, ContextMenu menu)
    {
      if (item.IsSeparator) return new Separator();

      MenuItem Menu = new MenuItem { Header = MenuText(item.Header), IsEnabled = item.IsEnabled };
      // A colour dot takes precedence over Icon. An icon name that does not parse as a
      // PackIconKind leaves the item without an icon.
      if (item.Dot is { } Dot)
      {
        Menu.Icon = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = Dot };
      }
      else if (item.Icon is { } Icon && Enum.TryParse(Icon, out MaterialDesignThemes.Wpf.PackIconKind Kind))
      {
        // The rest of the app's Material Design icons, not a flat bitmap.
        Menu.Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = Kind };
      }

      foreach (ModelMenuItem Child in item.Items) Menu.Items.Add(Make(Child, menu));
      // Run is attached only to leaves, so an item with children just opens its submenu. The menu
      // closes before Run starts.
      if (item.Items.Count == 0 && item.Run is { } Run)
      {
        Menu.Click += (s, _) => { menu.IsOpen = false; Run(); };
      }
      return Menu;
    }

    /// <summary>
    /// Loaded priority lets the rebuilt list lay out first, so the row the view model just selected
    /// can be scrolled to.
    /// </summary>
    private void Vm_ScrollToRow(object s, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
    {
      if (Vm?.SelectedListRow is { }) PartsList.ScrollIntoView(Vm.SelectedListRow);
    }), DispatcherPriority.Loaded);

    /// <summary>
    /// Splitter drags pass only the horizontal change. Widths are saved in Edge_DragCompleted, not
    /// at every step.
    /// </summary>
    private void TreeEdge_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.TreeEdgeDragged(e.HorizontalChange);
    }

    private void CardEdge_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.CardEdgeDragged(e.HorizontalChange);
    }

    private void TreeEdge_DragStarted(object sender, DragStartedEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.EdgeDragStarted(tree: true);
    }

    private void CardEdge_DragStarted(object sender, DragStartedEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.EdgeDragStarted(tree: false);
    }

    private void TreeRail_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.RailDragged(tree: true, e.HorizontalChange);
    }

    private void CardRail_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.RailDragged(tree: false, e.HorizontalChange);
    }

    /// <summary>
    /// Shared by both edges; one save after each drag.
    /// </summary>
    private void Edge_DragCompleted(object sender, DragCompletedEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      Vm.SaveColumnWidths();
    }

    // Back to the default width.
    private void TreeEdge_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      // A double-click is not a drag, so no DragCompleted saves the width; it is saved here.
      Vm.TreeWidth = 330;
      Vm.SaveColumnWidths();
    }

    // Back to the default width.
    private void CardEdge_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (this.Vm is not { } Vm) return;
      // Saved here for the same reason as the tree edge.
      Vm.CardWidth = 450;
      Vm.SaveColumnWidths();
    }

    // Keys the text boxes don't take: Escape steps out a level, and Delete clears
    // what was chosen without a menu.
    private void ModelWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (this.Vm is not { } Vm) return;

      // Alt+key arrives as SystemKey.
      Key Key = e.Key == Key.System ? e.SystemKey : e.Key;

      bool Control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

      // Ctrl+S and Ctrl+B commit the focused edit first, then run the owner
      // window's binding for the gesture.
      if (Control && (Key == Key.S || Key == Key.B))
      {
        // Commits the typed text first, so the owner's command sees the value still being edited.
        EnterKeyUpdatesSource.CommitFocused(this);
        // When no owner binding matches, the event stays unhandled but the remaining keys below
        // are still skipped.
        if (RunOwnersBinding(e)) e.Handled = true;
        return;
      }

      DependencyObject Focused = Keyboard.FocusedElement as DependencyObject;
      // Text boxes and open or editable combo boxes keep Escape, Delete, F2, Z and Y for their own
      // editing.
      if (Focused is TextBox or PasswordBox || InOpenList(Focused)) return;

      switch (Key)
      {
        case Key.Escape:
          Vm.Escape();
          e.Handled = true;
          break;
        case Key.Delete:
          // Delete is handled only when DeleteChosen reports that something was removed; otherwise
          // it routes on.
          if (Vm.DeleteChosen()) e.Handled = true;
          break;
        case Key.F2:
          if (FocusNameBox()) e.Handled = true;
          break;
        case Key.Z:
          // Plain Z and Y fall through; only Ctrl with an executable command triggers undo or
          // redo.
          if (Control && Vm.UndoCommand.CanExecute(null)) { Vm.UndoCommand.Execute(null); e.Handled = true; }
          break;
        case Key.Y:
          if (Control && Vm.RedoCommand.CanExecute(null)) { Vm.RedoCommand.Execute(null); e.Handled = true; }
          break;
      }
    }

    // Gestures are matched rather than string-compared, and the command's
    // CanExecute stays the authority as to whether it means anything here.
    private bool RunOwnersBinding(KeyEventArgs e)
    {
      // Only the first matching binding counts. It is reported as handled even when CanExecute is
      // false, so the key goes no further.
      if (Owner is null) return false;
      foreach (KeyBinding Binding in Owner.InputBindings.OfType<KeyBinding>())
      {
        if (Binding.Command is null || !Binding.Gesture.Matches(Owner, e)) continue;
        if (Binding.Command.CanExecute(Binding.CommandParameter)) Binding.Command.Execute(Binding.CommandParameter);
        return true; // ours, even when it does nothing here
      }
      return false;
    }

    // An open or editable combobox takes the keyboard itself.
    private static bool InOpenList(DependencyObject focused)
    {
      // Stops at the nearest ComboBox. An editable combo counts even while its drop-down is
      // closed.
      for (DependencyObject current = focused; current is not null; )
      {
        if (current is ComboBox Box) return Box.IsDropDownOpen || Box.IsEditable;
        current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
      }
      return false;
    }

    // Focuses the first visible text box tagged as the NameBox.
    private bool FocusNameBox()
    {
      // SelectAll means typing replaces the whole name.
      TextBox Name = FindVisible(this);
      if (Name is null) return false;
      Name.Focus();
      Name.SelectAll();
      return true;
    }

    /// <summary>
    /// Depth-first, checking each child before its descendants, so the first tagged visible box in
    /// visual order wins. The whole tree is walked on each call.
    /// </summary>
    private static TextBox FindVisible(DependencyObject root)
    {
      int Count = VisualTreeHelper.GetChildrenCount(root);
      for (int Index = 0; Index < Count; Index++)
      {
        DependencyObject Child = VisualTreeHelper.GetChild(root, Index);
        if (Child is TextBox Box && Box.Tag is "NameBox" && Box.IsVisible) return Box;

        if (FindVisible(Child) is { } Found) return Found;
      }
      return null;
    }

    /// <summary>
    /// Switching to another window keeps a pending edit instead of losing it.
    /// </summary>
    private void ModelWindow_Deactivated(object sender, EventArgs e) =>
      EnterKeyUpdatesSource.CommitFocused(this);

    private void ModelWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // Clicks inside the focused box keep editing; any click elsewhere in the window commits it.
      if (FocusManager.GetFocusedElement(this) is TextBox Typed && !Typed.IsMouseOver)
        EnterKeyUpdatesSource.CommitFocused(this);
    }

    // Heading click selects a choosable group, otherwise it toggles the group.
    // Chevron-only clicks already consume the event, so this only fires on
    // heading clicks.
    private void PartGroupHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if ((sender as FrameworkElement)?.DataContext is not PartGroupNode Group) return;
      // A choosable group is selected only when the DataContext is a ModelViewModel; in every
      // other case the group toggles.
      if (Group.IsChoosable && DataContext is ModelViewModel Vm)
        Vm.SelectedListRow = Group;
      else
        Group.IsExpanded = !Group.IsExpanded;
      e.Handled = true;
    }

    private void PartGroupChevron_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if ((sender as FrameworkElement)?.DataContext is not PartGroupNode Group) return;
      Group.IsExpanded = !Group.IsExpanded;
      e.Handled = true;
    }

    private void GroupName_Loaded(object sender, RoutedEventArgs e)
    {
      TextBox Box = (TextBox)sender;
      // The flag is cleared first, so a later Loaded on the same box, for example when it is
      // re-templated, does not take focus again.
      if (Box.DataContext is not PartGroupNode Group || !Group.TakesNameFocus) return;
      Group.TakesNameFocus = false;
      Box.Focus();
      Box.SelectAll();
    }

    // Clicking the camera that is already chosen resets it.
    private void CameraList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // ContainerFromElement finds the clicked ComboBoxItem. The camera is reset only when that
      // choice is the current camera; any other choice changes selection as usual.
      if (ItemsControl.ContainerFromElement((ComboBox)sender, e.OriginalSource as DependencyObject) is ComboBoxItem { DataContext: PathCameraChoice Choice }
          && DataContext is ModelViewModel Vm && Choice.Camera == Vm.Camera)
        Vm.ResetCamera();
    }
  }
}
