using System;
using System.Windows;
using System.Windows.Controls;
using CyreNia.Model;

namespace CyreNia.Behaviour
{
   /// <summary>
   /// Attached state for grid rows: the row last pressed, and the row a
   /// dragged connection would be dropped on.
   /// </summary>
   public static class RowPressAssist
   {
      /// <summary>
      /// Set by Press and cleared by ClearPressed, so at most one row holds it at a time.
      /// </summary>
      public static readonly DependencyProperty IsPressedProperty =
         DependencyProperty.RegisterAttached( "IsPressed", typeof( bool ), typeof( RowPressAssist ), new PropertyMetadata( false ) );

      public static bool GetIsPressed( DependencyObject element )
      {
         // A null element is refused rather than passed to GetValue.
         if( element == null ) throw new ArgumentNullException( "element" );
         return ( bool ) element.GetValue( IsPressedProperty );
      }
      public static void SetIsPressed( DependencyObject element, bool value )
      {
         if( element == null ) throw new ArgumentNullException( "element" );
         element.SetValue( IsPressedProperty, value );
      }

      /// <summary>
      /// Whether a connection being dragged would go on this row.
      /// </summary>
      public static readonly DependencyProperty IsDropTargetProperty =
         DependencyProperty.RegisterAttached( "IsDropTarget", typeof( bool ), typeof( RowPressAssist ), new PropertyMetadata( false ) );

      public static bool GetIsDropTarget( DependencyObject element )
      {
         if( element == null ) throw new ArgumentNullException( "element" );
         return ( bool ) element.GetValue( IsDropTargetProperty );
      }
      public static void SetIsDropTarget( DependencyObject element, bool value )
      {
         if( element == null ) throw new ArgumentNullException( "element" );
         element.SetValue( IsDropTargetProperty, value );
      }

      /// <summary>
      /// Weak references, so a marked row is not kept alive by them.
      /// </summary>
      private static WeakReference pressed;
      private static WeakReference dropTarget;

      /// <summary>
      /// Moves the pressed state to the row just pressed.
      /// </summary>
      public static void Press( DataGridRow row )
      {
         // Cleared first, so at most one row is marked; a null row only clears.
         ClearPressed();
         if( row == null )
            return;

         SetIsPressed( row, true );
         pressed = new WeakReference( row );
      }

      public static void ClearPressed()
      {
         if( pressed == null )
            return;

         // Null once the row has been collected; there is then nothing to reset.
         DataGridRow old = pressed.Target as DataGridRow;
         if( old != null )
            SetIsPressed( old, false );
         pressed = null;
      }

      public static void MarkDropTarget( DataGridRow row )
      {
         // The same row again changes nothing, so the mark is not cleared and set anew while the
         // pointer stays on one row.
         if( dropTarget != null && dropTarget.Target == row )
            return;

         ClearDropTarget();
         if( row == null )
            return;

         SetIsDropTarget( row, true );
         dropTarget = new WeakReference( row );
      }

      public static void ClearDropTarget()
      {
         if( dropTarget == null )
            return;

         // As with the pressed row, a collected row needs no reset.
         DataGridRow old = dropTarget.Target as DataGridRow;
         if( old != null )
            SetIsDropTarget( old, false );
         dropTarget = null;
      }
   }
}
