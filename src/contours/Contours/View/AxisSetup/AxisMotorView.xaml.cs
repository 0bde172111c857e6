/*
 * Code-behind for the motor tab, linking two AvalonEdit editors, a command box, a line list and
 * three resizable columns to an AxisMotorViewModel. When the Columns panel's DataContext changes,
 * Watch moves the event subscriptions to the new view model and refills both editors. User edits
 * flow back into ProgramText with the header stripped, and the filling and typing flags stop each
 * direction from echoing into the other. Column widths come from saved settings through
 * MotorTabColumns.Widths, and ProgramHeader colours, shades and optionally protects the leading
 * header lines.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using CyreNia.Properties;
using CyreNia.ViewModel;

namespace CyreNia.View.AxisSetup
{
	public partial class AxisMotorView : UserControl
	{
		/// <summary>
		/// Kept so Watch can unsubscribe from the previous view model before attaching to a new
		/// one.
		/// </summary>
		AxisMotorViewModel watched;
		/// <summary>
		/// True while FillCode writes the editor, so ProgramEditor_TextChanged does not push that
		/// refill back into the view model.
		/// </summary>
		bool filling;
		/// <summary>
		/// True while a user edit is written to ProgramText, so the resulting PropertyChanged does
		/// not refill the editor and reset its caret and undo history.
		/// </summary>
		bool typing;
		/// <summary>
		/// Created on first use in SayCmlIsReadOnly and reused afterwards.
		/// </summary>
		DispatcherTimer noteTimer;
		/// <summary>
		/// Only codeHeader becomes a read-only section provider; cmlHeader just colours the CML
		/// header lines.
		/// </summary>
		readonly ProgramHeader codeHeader = new ProgramHeader();
		readonly ProgramHeader cmlHeader = new ProgramHeader();
		public AxisMotorView()
		{
			InitializeComponent();
			// The view model's TerminalOpen follows this view's visibility.
			IsVisibleChanged += (s, e) => TellOpen(Columns.DataContext as AxisMotorViewModel);
			codeHeader.Attach(ProgramEditor, readOnly: true);
			cmlHeader.Attach(CmlEditor, readOnly: false);
			ProgramEditor.TextChanged += ProgramEditor_TextChanged;
			Paint();
			// Detaching before attaching keeps repeated Loaded events from adding the handler
			// twice; Unloaded detaches so the static event stops calling this view.
			Loaded += (s, e) => { AppTheme.Changed -= AppTheme_Changed; AppTheme.Changed += AppTheme_Changed; Paint(); };
			Unloaded += (s, e) => AppTheme.Changed -= AppTheme_Changed;
		}
		void TellOpen(AxisMotorViewModel vm)
		{
			if (vm != null) vm.TerminalOpen = IsVisible;
		}

		void Columns_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The old view model is told the terminal is closed before the new one learns the
			// current visibility.
			if (e.OldValue is AxisMotorViewModel old) old.TerminalOpen = false;
			TellOpen(e.NewValue as AxisMotorViewModel);
			Watch(e.NewValue as AxisMotorViewModel);
		}
		void Watch(AxisMotorViewModel vm)
		{
			if (watched != null)
			{
				watched.PropertyChanged -= ViewModel_PropertyChanged;
				watched.ProgramLineChosen -= ViewModel_ProgramLineChosen;
			}
			watched = vm;
			if (watched != null)
			{
				watched.PropertyChanged += ViewModel_PropertyChanged;
				watched.ProgramLineChosen += ViewModel_ProgramLineChosen;
			}
			// Both editors refill even when vm is null, which empties them and disables the
			// program editor.
			FillCode();
			FillCml();
		}
		void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(AxisMotorViewModel.ProgramText):
				case nameof(AxisMotorViewModel.ProgramHeader):
					if (!typing) FillCode();
					break;
				case nameof(AxisMotorViewModel.CmlText):
				case nameof(AxisMotorViewModel.CmlHeaderLines):
					FillCml();
					break;
			}
		}
		/// <summary>
		/// Header and program share one document, and codeHeader.Length marks where the program
		/// starts: with a 40-character header, offsets 0–39 are protected and ProgramText begins at
		/// offset 40. Clearing the undo stack keeps undo from restoring another view model's text.
		/// </summary>
		void FillCode()
		{
			string header = watched == null ? string.Empty : watched.ProgramHeader;
			string program = watched == null ? string.Empty : watched.ProgramText;
			filling = true;
			try
			{
				codeHeader.Length = header.Length;
				codeHeader.Lines = watched == null ? 0 : watched.ProgramHeaderLines;
				ProgramEditor.Document.Text = header + program;
				ProgramEditor.Document.UndoStack.ClearAll();
				ProgramEditor.CaretOffset = ProgramEditor.Document.TextLength;
				ProgramEditor.IsEnabled = watched != null;
			}
			finally { filling = false; }
			// Redraws after the flag is reset so colouring and shading use the new Lines value.
			ProgramEditor.TextArea.TextView.Redraw();
		}
		void FillCml()
		{
			// Length 0 protects nothing; Lines alone decides which CML lines are coloured.
			cmlHeader.Length = 0;
			cmlHeader.Lines = watched == null ? 0 : watched.CmlHeaderLines;
			CmlEditor.Document.Text = watched == null ? string.Empty : watched.CmlText;
			CmlEditor.Document.UndoStack.ClearAll();
			CmlEditor.TextArea.TextView.Redraw();
		}
		void ProgramEditor_TextChanged(object sender, EventArgs e)
		{
			if (filling || watched == null) return;
			string all = ProgramEditor.Document.Text;
			typing = true;
			try
			{
				// Drops the header prefix; a document no longer than the header yields an empty
				// program.
				watched.ProgramText = all.Length > codeHeader.Length ? all.Substring(codeHeader.Length) : string.Empty;
			}
			finally { typing = false; }
		}
		void ViewModel_ProgramLineChosen(object sender, int line)
		{
			TextDocument document = ProgramEditor.Document;
			if (document.LineCount == 0) return;
			// Clamps the requested line into range: 0 becomes 1, and 500 in a 120-line document
			// becomes 120.
			var number = Math.Max(1, Math.Min(line, document.LineCount));
			DocumentLine atLine = document.GetLineByNumber(number);
			ProgramEditor.Select(atLine.Offset, atLine.Length);
			ProgramEditor.ScrollToLine(atLine.LineNumber);
			ProgramEditor.TextArea.Focus();
		}
		void AppTheme_Changed(object sender, EventArgs e)
		{
			Paint();
		}
		void Paint()
		{
			// Runs from the constructor, on every Loaded and on each theme change.
			bool light = AppTheme.IsLight;
			foreach (var editor in new[] { ProgramEditor, CmlEditor })
			{
				editor.SyntaxHighlighting = CmpHighlighting.Load(light);
				Brush foreground = TryFindResource("MaterialDesign.Brush.Foreground") as Brush ?? Brushes.White;
				editor.TextArea.Caret.CaretBrush = foreground;
				Color primary = AppTheme.PrimaryColor;
				// Alpha 102 of 255 gives a selection about 40% as strong as the primary colour.
				editor.TextArea.SelectionBrush = Frozen(new SolidColorBrush(Color.FromArgb(102, primary.R, primary.G, primary.B)));
				editor.TextArea.SelectionBorder = null;
				editor.TextArea.SelectionForeground = null;
			}
			// The light theme darkens with 15/255 black, and the dark theme lightens with 20/255
			// white.
			Brush shade = Frozen(new SolidColorBrush(light
				? Color.FromArgb(15, 0, 0, 0)
				: Color.FromArgb(20, 255, 255, 255)));
			foreach (var header in new[] { codeHeader, cmlHeader })
			{
				header.Foreground = Frozen(new SolidColorBrush(light
					? Color.FromRgb(138, 138, 138)
					: Color.FromRgb(140, 140, 140)));
			}
			codeHeader.Shade = shade;
			// The CML header gets no per-line shade because the whole CmlPanel background carries
			// it.
			cmlHeader.Shade = null;
			CmlPanel.Background = shade;
			CmlEditor.TextArea.Caret.CaretBrush = Brushes.Transparent;
			ProgramEditor.TextArea.TextView.Redraw();
			CmlEditor.TextArea.TextView.Redraw();
		}
		/// <summary>
		/// Freezing makes the brush immutable, so WPF need not track changes to it.
		/// </summary>
		static Brush Frozen(Brush brush)
		{
			brush.Freeze();
			return brush;
		}
		void CmlEditor_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Reacts only to printable input; control characters are left alone.
			if (!string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]))
				SayCmlIsReadOnly();
		}
		void CmlEditor_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// With Alt held, WPF reports Key.System and puts the real key in SystemKey.
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
			switch (key)
			{
				case Key.Back:
				case Key.Delete:
				case Key.Return:
					SayCmlIsReadOnly();
					break;
				default:
					// Ctrl+V, X, Z and Y are paste, cut, undo and redo, all of which would change
					// the text.
					if (ctrl && (key == Key.V || key == Key.X || key == Key.Z || key == Key.Y))
						SayCmlIsReadOnly();
					break;
			}
		}
		void SayCmlIsReadOnly()
		{
			// Resource references follow theme changes while the note is lit; NoteTimer_Tick
			// clears them again.
			CmlLock.SetResourceReference(Control.ForegroundProperty, "MaterialDesign.Brush.Primary");
			CmlNoteText.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesign.Brush.Primary");
			CmlLock.Opacity = 1;
			CmlNoteText.Opacity = 1;
			if (noteTimer == null)
			{
				noteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
				noteTimer.Tick += NoteTimer_Tick;
			}
			// Stopping before starting restarts the countdown, so repeated keys keep the note lit
			// until 1.5 s after the last one.
			noteTimer.Stop();
			noteTimer.Start();
		}
		void NoteTimer_Tick(object sender, EventArgs e)
		{
			noteTimer.Stop();
			CmlLock.ClearValue(Control.ForegroundProperty);
			CmlNoteText.ClearValue(TextBlock.ForegroundProperty);
			CmlLock.Opacity = 0.8;
			CmlNoteText.Opacity = 0.8;
		}

		// The side columns take their saved widths and are only squeezed when the
		// window cannot give all three columns their minimum, so restoring the last
		// session puts every panel back where it was left.
		bool dragging;
		protected override Size MeasureOverride(Size constraint)
		{
			// Skipped while a splitter drags so saved widths do not fight the user, and skipped
			// for unbounded widths that cannot be shared out.
			if (!dragging && !double.IsInfinity(constraint.Width) && !double.IsNaN(constraint.Width))
			{
				// Settings are stored rounded, so a difference of under half a pixel
				// leaves the columns as they are.
				MotorTabWidths wanted = MotorTabColumns.Widths(
					Settings.Default.MotorTabTerminalWidth,
					Settings.Default.MotorTabCardsWidth,
					Math.Max(0, constraint.Width - Columns.Margin.Left - Columns.Margin.Right));
				// Writing only on a real change avoids setting a new GridLength on every measure
				// pass.
				if (!TerminalColumn.Width.IsAbsolute || Math.Abs(TerminalColumn.Width.Value - wanted.Terminal) > 0.5)
					TerminalColumn.Width = new GridLength(wanted.Terminal);
				if (!CardsColumn.Width.IsAbsolute || Math.Abs(CardsColumn.Width.Value - wanted.Cards) > 0.5)
					CardsColumn.Width = new GridLength(wanted.Cards);
			}
			return base.MeasureOverride(constraint);
		}
		void Splitter_DragStarted(object sender, DragStartedEventArgs e) => dragging = true;
		/// <summary>
		/// Widths are saved rounded once the drag ends, which the half-pixel tolerance in
		/// MeasureOverride allows for.
		/// </summary>
		void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			dragging = false;
			Settings.Default.MotorTabCardsWidth = Math.Round(CardsColumn.ActualWidth);
			Settings.Default.MotorTabTerminalWidth = Math.Round(TerminalColumn.ActualWidth);
			Settings.Default.Save();
		}
		/// <summary>
		/// Reads the command box's DataContext, which may differ from the one Watch tracks.
		/// </summary>
		AxisMotorViewModel ViewModel => CommandBox.DataContext as AxisMotorViewModel;
		void CommandBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var vm = ViewModel;
			if (vm == null) return;
			switch (e.Key)
			{
				case Key.Return: vm.Send(); break;
				case Key.Up: vm.HistoryUp(); break;
				case Key.Down: vm.HistoryDown(); break;
				default: return;
			}
			e.Handled = true;
			// After a send or a history step, the caret moves to the end of the recalled text.
			CommandBox.CaretIndex = CommandBox.Text.Length;
		}
		// Keeps the list at its end when new lines arrive while it was already
		// scrolled to the bottom.
		void LinesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Only growth of the content matters; shrinking or plain scrolling is ignored.
			if (e.ExtentHeightChange <= 0) return;
			// Example: the extent grows by 50 to 1050, so it was 1000; an offset of 600 plus a
			// viewport of 400 reaches 1000 ≥ 999, so the list was at the bottom and follows the
			// new lines.
			if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - e.ExtentHeightChange - 1)
				(e.OriginalSource as ScrollViewer ?? FindScroller()).ScrollToEnd();
		}
		ScrollViewer FindScroller()
		{
			DependencyObject node = LinesList;
			// Walks down through first children until a ScrollViewer appears, or returns null if
			// none is found.
			while (node != null && !(node is ScrollViewer))
				node = VisualTreeHelper.GetChildrenCount(node) > 0 ? VisualTreeHelper.GetChild(node, 0) : null;
			return node as ScrollViewer;
		}
		void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = LinesList.SelectedItems.Count > 0;
			e.Handled = true;
		}
		void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Looks up selected items in a set but walks Items, so lines are copied in list order,
			// not click order.
			var selected = new HashSet<object>(LinesList.SelectedItems.Cast<object>());
			IEnumerable<string> ordered = LinesList.Items.OfType<TerminalLine>()
				.Where(selected.Contains).Select(line => line.Text);
			// Clipboard.SetText throws COMException when the clipboard cannot be opened; the copy
			// is then dropped.
			try { Clipboard.SetText(string.Join("\r\n", ordered)); }
			catch (System.Runtime.InteropServices.COMException) { }
			e.Handled = true;
		}
	}

	/// <summary>
	/// The terminal and cards column widths chosen by MotorTabColumns.Widths.
	/// </summary>
	struct MotorTabWidths
	{
		internal MotorTabWidths(double terminal, double cards)
		{
			Terminal = terminal;
			Cards = cards;
		}
		internal double Terminal { get; }
		internal double Cards { get; }
	}

	static class MotorTabColumns
	{
		internal const double DefaultCardsWidth = 420;
		internal const double DefaultTerminalWidth = 320;
		internal const double CardsMinWidth = 280;
		internal const double TerminalMinWidth = 220;
		internal const double ProgramMinWidth = 300;
		internal const double SplitterWidth = 16;
		/// <summary>
		/// Example with 1000 available: 320 + 420 exceeds 1000 − 300 − 32 = 668 by 72, so the
		/// terminal drops to 248. With 800 available the shortage is 272: the terminal gives 100 to
		/// reach 220, and the cards give 140 to reach 280.
		/// </summary>
		internal static MotorTabWidths Widths(double wantedTerminal, double wantedCards, double available)
		{
			// A first start has no size saved yet (0), so such a width takes the default.
			double terminal = Math.Max(TerminalMinWidth, Usable(wantedTerminal, DefaultTerminalWidth));
			double cards = Math.Max(CardsMinWidth, Usable(wantedCards, DefaultCardsWidth));
			if (available > 0)
			{
				// The room left for the side columns once the program minimum and both splitters
				// are set aside.
				double shortage = terminal + cards - (available - ProgramMinWidth - 2 * SplitterWidth);
				if (shortage > 0)
				{
					// The terminal squeezes first to its minimum, then the cards.
					// The program text always keeps the room that is left.
					double fromTerminal = Math.Min(shortage, terminal - TerminalMinWidth);
					terminal -= fromTerminal;
					shortage -= fromTerminal;
				}
				if (shortage > 0)
					cards -= Math.Min(shortage, cards - CardsMinWidth);
			}
			return new MotorTabWidths(terminal, cards);
		}
		/// <summary>
		/// NaN, infinite, zero or negative widths fall back to the default.
		/// </summary>
		static double Usable(double width, double otherwise)
			=> double.IsNaN(width) || double.IsInfinity(width) || width <= 0 ? otherwise : width;
	}

	// A header shown above the program text: coloured, shaded and, where asked,
	// kept read-only. AvalonEdit has no read-only region, so the section provider
	// only lets text be inserted or deleted after the header.
	sealed class ProgramHeader : DocumentColorizingTransformer, IBackgroundRenderer, IReadOnlySectionProvider
	{
		/// <summary>The length of the header, in characters.</summary>
		public int Length { get; set; }
		/// <summary>Count of the lines the header occupies.</summary>
		public int Lines { get; set; }
		/// <summary>The header's foreground.</summary>
		public Brush Foreground { get; set; }
		/// <summary>The shade painted behind the header's lines.</summary>
		public Brush Shade { get; set; }
		/// <summary>
		/// Registers as line colourer and background renderer; it becomes the section provider only
		/// when readOnly is set.
		/// </summary>
		public void Attach(ICSharpCode.AvalonEdit.TextEditor editor, bool readOnly)
		{
			editor.TextArea.TextView.LineTransformers.Add(this);
			editor.TextArea.TextView.BackgroundRenderers.Add(this);
			if (readOnly) editor.TextArea.ReadOnlySectionProvider = this;
		}
		/// <summary>
		/// Typing at exactly Length is allowed: with Length 40, offset 40 is accepted and 39 is
		/// refused.
		/// </summary>
		public bool CanInsert(int offset) => offset >= Length;
		public System.Collections.Generic.IEnumerable<ISegment> GetDeletableSegments(ISegment segment)
		{
			// Trims a deletion to the part after the header: 30–50 with Length 40 becomes 40–50,
			// and a range wholly inside the header yields nothing.
			int start = Math.Max(segment.Offset, Length);
			if (segment.EndOffset > start)
				yield return new TextSegment { StartOffset = start, EndOffset = segment.EndOffset };
		}
		protected override void ColorizeLine(DocumentLine line)
		{
			if (Foreground == null || line.LineNumber > Lines || line.Length == 0) return;
			ChangeLinePart(line.Offset, line.EndOffset, element =>
				element.TextRunProperties.SetForegroundBrush(Foreground));
		}
		public KnownLayer Layer => KnownLayer.Background;
		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			// Drawing needs valid visual lines, which TextView does not always have.
			if (Shade == null || Lines <= 0 || !textView.VisualLinesValid) return;
			foreach (VisualLine visualLine in textView.VisualLines)
			{
				// Each visual line that starts in the header gets a full-width rectangle, shifted
				// by the current scroll offset.
				if (visualLine.FirstDocumentLine.LineNumber > Lines) continue;
				double top = visualLine.VisualTop - textView.ScrollOffset.Y;
				drawingContext.DrawRectangle(Shade, null,
					new Rect(0, top, textView.ActualWidth, visualLine.Height));
			}
		}
	}
}
