/*
 * One shared instance records the item being dragged and notifies bindings when it changes. Begin
 * stores the item, End clears it, and Kind is derived from the item's type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CyreNia.Model;

namespace CyreNia.Behaviour
{
   /// <summary>The item being dragged. Null outside a drag.</summary>
   public sealed class ConnectionDrag : INotifyPropertyChanged
   {
      public static readonly ConnectionDrag Current = new ConnectionDrag();

      private object dragged;

      public event PropertyChangedEventHandler PropertyChanged;

      public object Dragged { get { return dragged; } }
      public ConnectionDragKind Kind
      {
         get
         {
            // Axis maps to Axis and Connection to Motor; anything else, null included, gives None.
            if( dragged is Axis )
               return ConnectionDragKind.Axis;
            if( dragged is Model.Connection )
               return ConnectionDragKind.Motor;

            return ConnectionDragKind.None;
         }
      }

      public void Begin( object item )
      {
         Set( item );
      }

      public void End()
      {
         Set( null );
      }

      private void Set( object item )
      {
         // Repeating the same item, or ending twice, raises nothing.
         if( dragged == item )
            return;

         dragged = item;
         PropertyChangedEventHandler handler = PropertyChanged;
         if( handler == null )
            return;

         // Kind has no field of its own, so it is announced together with Dragged.
         handler( this, new PropertyChangedEventArgs( "Dragged" ) );
         handler( this, new PropertyChangedEventArgs( "Kind" ) );
      }
   }
}
