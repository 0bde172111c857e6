/*
 * Turns off an element's Material Design ripple for a press that starts on a button, popup box or
 * text box inside it. Setting SuppressOnControls to true hooks a preview left-button handler on
 * the element. For each press, the handler walks up from the pressed element toward the row and
 * sets RippleAssist.IsDisabled on the row. A later press on bare row space therefore turns the
 * ripple back on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace CyreNia.Behaviour
{
   /// <summary>Decides, from the element a row press started on, whether the press gets a ripple.</summary>
   public static class RowRipple
   {
      public static readonly DependencyProperty SuppressOnControlsProperty = DependencyProperty.RegisterAttached(
         "SuppressOnControls", typeof( bool ), typeof( RowRipple ), new PropertyMetadata( false, OnSuppressOnControlsChanged ) );
      public static void SetSuppressOnControls( DependencyObject element, bool value ) { element.SetValue( SuppressOnControlsProperty, value ); }
      public static bool GetSuppressOnControls( DependencyObject element ) { return ( bool ) element.GetValue( SuppressOnControlsProperty ); }

      private static void OnSuppressOnControlsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
      {
         UIElement element = d as UIElement;
         if( element == null )
            return;

         // Detaching first keeps repeated true values from attaching the handler twice; false
         // leaves it detached.
         element.PreviewMouseLeftButtonDown -= Element_PreviewMouseLeftButtonDown;
         if( true.Equals( e.NewValue ) )
            element.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
      }

      /// <summary>Turns the row's ripple off when the press starts on a control inside the row.</summary>
      private static void Element_PreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
      {
         DependencyObject row = sender as DependencyObject;
         if( row == null )
            return;

         // The value is recomputed on every press, not only set once.
         RippleAssist.SetIsDisabled( row, StartsOnAControl( e.OriginalSource as DependencyObject, row ) );
      }

      internal static bool StartsOnAControl( DependencyObject source, DependencyObject row )
      {
         // Stops at the row itself, so controls above the row are never considered.
         while( source != null && source != row )
         {
            if( source is ButtonBase || source is PopupBox || source is TextBoxBase )
               return true;

            // A tree item ends the search with no suppression, so controls above it do not count.
            if( source is TreeViewItem )
               return false;

            // Falls back to the logical parent where the visual parent is null.
            source = VisualTreeHelper.GetParent( source ) ?? LogicalTreeHelper.GetParent( source );
         }

         return false;
      }
   }
}
