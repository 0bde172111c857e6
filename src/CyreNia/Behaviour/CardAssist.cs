/*
 * Keeps each card's open or closed state across runs by storing the keys of collapsed cards in one
 * separator-joined application setting. Giving a card a PersistKey looks that key up and sets
 * IsExpanded from it. Any later change of IsExpanded on a keyed card adds or removes the key and
 * saves the settings. The key set is loaded on first use and held in one static field shared by
 * every card. A value given to IsExpanded while the key is still null is not stored, and setting
 * the key afterwards replaces it with the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CyreNia.Properties;


namespace CyreNia.Behaviour
{
   /// <summary>
   /// Attached properties for the cards: whether a card is open and
   /// whether its header may open and close it.
   /// <para>
   /// <c>PersistKey</c> names a card; the collapsed ones are remembered in
   /// CollapsedCards.
   /// </para>
   /// </summary>
   public static class CardAssist
   {
      private const char KeySeparator = ';';

      /// <summary>
      /// Null until Collapsed is first read, then filled once from settings.
      /// </summary>
      private static HashSet<string> collapsed;

      public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.RegisterAttached(
         "IsExpanded", typeof( bool ), typeof( CardAssist ), new PropertyMetadata( true, OnIsExpandedChanged ) );
      public static bool GetIsExpanded( DependencyObject obj ) { return ( bool ) obj.GetValue( IsExpandedProperty ); }
      public static void SetIsExpanded( DependencyObject obj, bool value ) { obj.SetValue( IsExpandedProperty, value ); }

      public static readonly DependencyProperty CanCollapseProperty = DependencyProperty.RegisterAttached(
         "CanCollapse", typeof( bool ), typeof( CardAssist ), new PropertyMetadata( true ) );
      public static bool GetCanCollapse( DependencyObject obj ) { return ( bool ) obj.GetValue( CanCollapseProperty ); }
      public static void SetCanCollapse( DependencyObject obj, bool value ) { obj.SetValue( CanCollapseProperty, value ); }

      public static readonly DependencyProperty PersistKeyProperty = DependencyProperty.RegisterAttached(
         "PersistKey", typeof( string ), typeof( CardAssist ), new PropertyMetadata( null, OnPersistKeyChanged ) );
      public static string GetPersistKey( DependencyObject obj ) { return ( string ) obj.GetValue( PersistKeyProperty ); }
      public static void SetPersistKey( DependencyObject obj, string value ) { obj.SetValue( PersistKeyProperty, value ); }

      private static void OnIsExpandedChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
      {
         // Runs only when the value actually changes. The call made from OnPersistKeyChanged lands
         // here too, but Remember then finds the set already matching and saves nothing.
         Remember( GetPersistKey( d ), ( bool ) e.NewValue );
      }

      private static void OnPersistKeyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
      {
         string key = ( string ) e.NewValue;
         if( string.IsNullOrEmpty( key ) )
            return;

         // A key absent from the set opens the card, which is also the property's default.
         SetIsExpanded( d, !Collapsed.Contains( key ) );
      }

      private static HashSet<string> Collapsed
      {
         get
         {
            if( collapsed != null )
               return collapsed;

            // Empty pieces are dropped, so a null or empty setting gives an empty set, and "a;;b"
            // gives {a, b}.
            collapsed = new HashSet<string>( ( Settings.Default.CollapsedCards ?? string.Empty )
               .Split( KeySeparator ).Where( x => !string.IsNullOrEmpty( x ) ) );
            return collapsed;
         }
      }

      private static void Remember( string key, bool isExpanded )
      {
         if( string.IsNullOrEmpty( key ) )
            return;

         // Only the collapsed cards are kept, so an unknown key opens by
         // default.
         if( !( isExpanded ? Collapsed.Remove( key ) : Collapsed.Add( key ) ) )
            return;

         // Writes the whole set back, for example {a, b} becomes "a;b", in the set's enumeration
         // order.
         Settings.Default.CollapsedCards = string.Join( KeySeparator.ToString(), Collapsed.ToArray() );
         // Saved on every real change, not batched.
         Settings.Default.Save();
      }
   }
}
