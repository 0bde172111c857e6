using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyreNia.Behaviour
{
   /// <summary>What a click or drop landed on.</summary>
   public static class GridRows
   {
      /// <summary>The row a visual tree element is presented by, whichever column it is in.</summary>
      public static DataGridRow RowOf( object source )
      {
         DependencyObject element = source as DependencyObject;
         // Null when the source is not a DependencyObject or has no row above it.
         while( element != null && !( element is DataGridRow ) )
            element = ParentOf( element );

         return element as DataGridRow;
      }

      /// <summary>
      /// True when the press landed on a button rather than the row itself,
      /// because such clicks belong to that button.
      /// </summary>
      public static bool IsOnControl( object source )
      {
         DependencyObject element = source as DependencyObject;
         // Stops at the row, so a button that holds the whole grid does not count.
         while( element != null && !( element is DataGridRow ) )
         {
            if( element is ButtonBase )
               return true;

            element = ParentOf( element );
         }

         return false;
      }

      private static DependencyObject ParentOf( DependencyObject element )
      {
         // VisualTreeHelper only accepts visuals; other elements go up the
         // logical tree.
         if( element is Visual || element is System.Windows.Media.Media3D.Visual3D )
            return VisualTreeHelper.GetParent( element );

         // Text elements such as a Run inside a TextBlock are not visuals, but do have a logical
         // parent.
         return LogicalTreeHelper.GetParent( element );
      }
   }
}
