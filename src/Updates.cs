using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using log4net;
using MaterialDesignThemes.Wpf;
using CyreNia.Localization;

namespace CyreNia
{
    public class PointValueChangedEventArgs : EventArgs
    {
        public PointValueChangedEventArgs( int index, double value )
        {
            this.Index = index;
            this.Value = value;
        }

        public int Index { get; private set; }

        public double Value { get; private set; }
    }

    public class PointValuesChangedEventArgs : EventArgs
    {
        public PointValuesChangedEventArgs( IList<int> indices )
        {
            // ReadOnlyCollection wraps the given list without copying it, so later changes to that
            // list show through.
            this.Indices = new ReadOnlyCollection<int>( indices );
        }

        public IReadOnlyList<int> Indices { get; private set; }
    }

    /// <summary>Where a point sits in time, for a stored sampling interval.</summary>
    internal static class PointTiming
    {
        internal static int IntervalMs( double storedInterval )
        {
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round( storedInterval );
        }

        /// <summary>The index of the point nearest <paramref name="xMs"/>, or -1 when the interval is no interval at all.</summary>
        internal static int IndexAt( double xMs, int intervalMs )
        {
            if( intervalMs <= 0 )
            {
                return -1;
            }

            // For example, 1234 ms at 10 ms gives index 123, and 125 ms gives 12 because the half
            // goes to even. The result is not clamped: a time before zero gives a negative index.
            return (int)Math.Round( xMs / intervalMs );
        }
    }

    /// <summary>How a point value is written - with the axis's own number of decimals, four when there is no axis.</summary>
    internal static class PointFormat
    {
        internal static int DecimalsFor( CyreNia.Model.Axis axis )
        {
            if( axis != null )
            {
                // A negative decimal count is clamped to zero.
                return Math.Max( 0, axis.PositionDecimalPoints );
            }

            return 4;
        }

        internal static string FormatFor( CyreNia.Model.Axis axis )
        {
            // Three decimals give "F3", which writes 1.23456 as "1.235".
            return "F" + DecimalsFor( axis ).ToString();
        }

        internal static string Text( object value, string format, CultureInfo culture )
        {
            if( value == null )
            {
                return string.Empty;
            }

            if( !( value is double ) )
            {
                // Anything that isn't a double, including a float or a decimal, goes through its
                // own ToString, without the format or the culture.
                return value.ToString();
            }

            double number = (double)value;
            // A null or empty format falls back to four decimals.
            return number.ToString( string.IsNullOrEmpty( format ) ? FormatFor( null ) : format, culture );
        }
    }

    /// <summary>Whether a saved window position can be restored: enough of its title bar must land on the screen to grab it.</summary>
    internal static class WindowPlacement
    {
        internal const double TitleBarHeight = 30d;
        internal const double MinVisibleWidth = 100d;

        internal static bool CanRestore( double left, double top, double width, double height, Rect screen )
        {
            // NaN or infinite values from the settings fail here, before any Rect is built from
            // them.
            if( !IsFinite( left ) || !IsFinite( top ) || !IsFinite( width ) || !IsFinite( height ) )
            {
                return false;
            }

            if( width <= 0d || height <= 0d || screen.IsEmpty )
            {
                return false;
            }

            // A window shorter than the title bar strip must have its whole height on screen.
            double titleBar = Math.Min( TitleBarHeight, height );
            var visible = new Rect( left, top, width, titleBar );
            visible.Intersect( screen );
            // For a 1920 x 1080 screen, a window at left 1850 with width 800 shows 70 px of title
            // bar, which is under 100, so it is refused. A window at top -10 keeps a 20 px strip,
            // which is under 30, so it is refused too.
            return !visible.IsEmpty && visible.Width >= MinVisibleWidth && visible.Height >= titleBar;
        }

        /// <summary>The bounds a window has when it is neither minimised nor maximised.</summary>
        internal static Rect NormalBounds( WindowState state, Rect current, Rect restoreBounds )
        {
            // When the window is maximised or minimised, its current bounds are not its normal
            // ones, so RestoreBounds is used instead.
            if( state != WindowState.Normal )
            {
                return restoreBounds;
            }

            return current;
        }

        private static bool IsFinite( double value )
        {
            return !double.IsNaN( value ) && !double.IsInfinity( value );
        }
    }

    /// <summary>The splash's own world - a thread of its own with a dispatcher of its own.</summary>
    internal sealed class SplashHost
    {
        private readonly Func<ISplashView> make;
        private readonly Func<double> clock;
        private System.Threading.Thread thread;
        private ISplashView view;
        private Dispatcher dispatcher;
        private string status;
        private bool closed;
        private readonly object gate = new object();

        internal SplashHost( Func<ISplashView> make, Func<double> clock )
        {
            this.make = make;
            this.clock = clock;
        }

        internal System.Threading.Thread Thread { get { return thread; } }

        internal void Show( string first )
        {
            lock( gate )
            {
                // A splash is shown at most once, and never after Close.
                if( thread != null || closed )
                {
                    return;
                }

                status = first;
                // As a background thread it can't keep the process alive if Close is never called.
                thread = new System.Threading.Thread( Run ) { IsBackground = true, Name = "Splash" };
            }

            // WPF windows need a single-threaded apartment. This must be set before Start.
            thread.SetApartmentState( System.Threading.ApartmentState.STA );
            thread.Start();
        }

        private void Run()
        {
            try
            {
                // The view is built on this thread, because a WPF window belongs to the thread
                // that creates it. This is done outside the lock so Say and Close don't wait on
                // it.
                var made = make();
                lock( gate )
                {
                    // Close may have run while the view was being built. The splash is then never
                    // shown, and no dispatcher is started, so the thread ends.
                    if( closed )
                    {
                        return;
                    }

                    view = made;
                    // The view and its dispatcher are published together under the lock. Say and
                    // Close therefore see either both or neither.
                    dispatcher = Dispatcher.CurrentDispatcher;
                    // The status is applied before showing. It carries the last text given to Say
                    // before the dispatcher existed.
                    made.Status = status;
                }

                made.Show();
                Log.InfoFormat( "Splash: shown at {0:0.00} s", clock() );
                // This blocks until the shutdown queued by Close, and that shutdown is what ends
                // the thread.
                Dispatcher.Run();
            }
            catch( Exception e )
            {
                Log.Warn( "Splash: couldn't be shown", e );
            }
        }

        internal void Say( string text )
        {
            lock( gate )
            {
                if( closed )
                {
                    return;
                }

                status = text;
                // Before the splash exists, the text is only stored, and Run applies it when the
                // view appears.
                if( dispatcher == null )
                {
                    return;
                }

                var shown = view;
                dispatcher.BeginInvoke( new Action( () => shown.Status = text ) );
            }
        }

        internal void Close()
        {
            Close( IntPtr.Zero );
        }

        internal void Close( IntPtr mainWindow )
        {
            lock( gate )
            {
                if( closed )
                {
                    return;
                }

                // closed is set even when nothing is shown yet. Run checks it and returns, and
                // Show won't start a thread afterwards.
                closed = true;
                if( dispatcher == null )
                {
                    return;
                }

                var shown = view;
                var owner = dispatcher;
                owner.BeginInvoke( new Action( () =>
                {
                    try
                    {
                        // A zero handle means no foreground hand-off. A failed hand-off is only
                        // logged, and the splash still closes.
                        if( mainWindow != IntPtr.Zero )
                        {
                            try
                            {
                                Log.Info( "Splash: " + shown.HandForegroundTo( mainWindow ) );
                            }
                            catch( Exception e )
                            {
                                Log.Warn( "Splash: couldn't hand the foreground to the main window", e );
                            }
                        }

                        shown.Close();
                    }
                    finally
                    {
                        // Shutdown is queued even when closing the window throws, so
                        // Dispatcher.Run returns. At Background priority, status updates already
                        // queued at normal priority run first.
                        owner.BeginInvokeShutdown( DispatcherPriority.Background );
                    }
                } ) );
            }

            // This line is logged outside the lock. It also runs when the splash never got a
            // dispatcher.
            Log.InfoFormat( "Splash: closed at {0:0.00} s", clock() );
        }

        private static readonly ILog Log = LogManager.GetLogger( typeof( StartupSplash ) );
    }

    public static class StartupSplash
    {
        private static SplashHost host;

        public static void Show( View.SplashLook look )
        {
            // One splash per process. Later calls are ignored even after the first one has closed.
            if( host != null )
            {
                return;
            }

            if( !ShowsFor( Assembly.GetEntryAssembly() ) )
            {
                Log.Info( "Splash: not shown: Contours isn't the program running (a test runner is)" );
                return;
            }

            host = new SplashHost( () => new View.SplashWindow( look ), SinceStart );
            host.Show( UIStrings.SplashStarting );
        }

        /// <summary>Whether Contours itself is the program running - judged by the entry assembly.</summary>
        internal static bool ShowsFor( Assembly entry )
        {
            // GetEntryAssembly is null when the process wasn't started from a managed executable.
            // That case, like any other entry assembly, gets no splash.
            return entry != null && entry == typeof( StartupSplash ).Assembly;
        }

        /// <summary>Whether a splash has begun appearing.</summary>
        internal static bool Started { get { return host != null; } }

        public static void Say( string text )
        {
            // The host is read once into a local, so the null check and the call use the same
            // instance.
            var splash = host;
            if( splash != null )
            {
                splash.Say( text );
            }
        }

        /// <remarks>Safe to call from anywhere in start-up, and from a test that never asked for one.</remarks>
        public static void Close()
        {
            Close( IntPtr.Zero );
        }

        /// <param name="mainWindow">The main window's HWND, so the foregrounding can be attempted.</param>
        public static void Close( IntPtr mainWindow )
        {
            var splash = host;
            if( splash != null )
            {
                splash.Close( mainWindow );
            }
        }

        /// <summary>Seconds since the process began - what the splash's log lines are made of.</summary>
        private static double SinceStart()
        {
            try
            {
                using( var process = Process.GetCurrentProcess() )
                {
                    // Both times are local clock times. If the process can't be queried, NaN is
                    // returned and the log line shows "NaN".
                    return ( DateTime.Now - process.StartTime ).TotalSeconds;
                }
            }
            catch( Exception )
            {
                return double.NaN;
            }
        }

        private static readonly ILog Log = LogManager.GetLogger( typeof( StartupSplash ) );
    }

    /// <summary>The application's colour theme - which one is worn, its accent, and the switch between them.</summary>
    public static class AppTheme
    {
        private static bool? isLight;

        /// <summary>
        /// Raised after <see cref="Apply"/> has dressed the application in the other theme - so a window that drew its own
        /// background from theme resources can do the same, without knowing about any other window's charts.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// What a settings value means. Matches by name rather than <c>Enum.TryParse</c>, so a settings file naming a word
        /// this build doesn't know falls back to the default instead of to an exception.
        /// </summary>
        public static AppThemeChoice Parse( string setting )
        {
            // Null and blanks become empty, which matches no name and so falls to Dark.
            string name = setting == null ? string.Empty : setting.Trim();
            foreach( AppThemeChoice candidate in Enum.GetValues( typeof( AppThemeChoice ) ) )
            {
                if( string.Equals( candidate.ToString(), name, StringComparison.OrdinalIgnoreCase ) )
                {
                    return candidate;
                }
            }

            return AppThemeChoice.Dark;
        }

        /// <summary>A colour as Contours's own settings write it - <c>#RRGGBB</c>.</summary>
        public static string ColourText( System.Windows.Media.Color c )
        {
            // Alpha is not written. A colour read back with TryParseColour is opaque.
            return string.Format( CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B );
        }

        /// <summary>The reverse - <c>RRGGBB</c>, with or without the hash; anything else says no rather than guessing.</summary>
        public static bool TryParseColour( string value, out System.Windows.Media.Color colour )
        {
            colour = default( System.Windows.Media.Color );
            if( value == null )
            {
                return false;
            }

            string text = value.Trim();
            if( text.StartsWith( "#", StringComparison.Ordinal ) )
            {
                text = text.Substring( 1 );
            }

            int rgb;
            // Only exactly six hex digits are accepted. Three-digit shorthand, eight-digit ARGB
            // and a "0x" prefix all say no.
            if( text.Length != 6 ||
                !int.TryParse( text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb ) )
            {
                return false;
            }

            // The byte casts keep the low eight bits of each shift. "FF8000" gives (255, 128, 0).
            colour = System.Windows.Media.Color.FromRgb( (byte)( rgb >> 16 ), (byte)( rgb >> 8 ), (byte)rgb );
            return true;
        }

        /// <summary>What the choice says in this session.</summary>
        public static AppThemeChoice Choice { get; private set; }

        /// <summary>
        /// What the application is currently dressed in - read from the settings the first time it is asked.
        /// <see cref="ChartPalette.Current"/> reads it every time a palette is asked for.
        /// </summary>
        public static bool IsLight
        {
            get
            {
                if( !isLight.HasValue )
                {
                    // No Application has ever existed - the headless test host's case. Colours then stay dark.
                    if( Application.Current == null )
                    {
                        // This is cached, so a later Application doesn't make the settings be
                        // read.
                        isLight = false;
                    }
                    else
                    {
                        Choice = Parse( Properties.Settings.Default.AppTheme );
                        isLight = Choice == AppThemeChoice.Light;

                        Log.InfoFormat( "Theme: {0}", Describe() );
                    }
                }

                return isLight.Value;
            }
        }

        /// <summary>The accent every surface in Contours is drawn with.</summary>
        public static System.Windows.Media.Color PrimaryColor { get { return DefaultPrimary; } }

        /// <summary>
        /// The mid tone of that accent - taken from the current Material theme when it was built for this mode and accent,
        /// worked out for the accent otherwise.
        /// </summary>
        public static System.Windows.Media.Color ShownPrimary
        {
            get
            {
                var theme = CyreNia.Skins.AppMaterialTheme.Current;
                // The current Material theme's tone is only used when it was built for this same
                // mode and accent.
                return theme != null && theme.ForLight == IsLight && theme.ThemeColour == PrimaryColor
                           ? theme.PrimaryMid
                           : CyreNia.Skins.AppMaterialTheme.ShownFor( IsLight, PrimaryColor );
            }
        }

        /// <summary>
        /// The accent's partner: the hue turned by 180 degrees, with the saturation floored at 85% - or
        /// <see cref="DefaultSecondary"/> when <paramref name="primary"/> is too near grey to carry a hue.
        /// </summary>
        public static System.Windows.Media.Color SecondaryFor( System.Windows.Media.Color primary )
        {
            double r = primary.R / 255d, g = primary.G / 255d, b = primary.B / 255d;
            double max = Math.Max( r, Math.Max( g, b ) ), min = Math.Min( r, Math.Min( g, b ) );
            double l = ( max + min ) / 2;
            double delta = max - min;
            // A zero delta means a pure grey, and the guard keeps it from dividing by zero. When l
            // is 0 or 1 the denominator is zero, but delta is zero then too.
            double s = delta < 1e-9 ? 0 : delta / ( 1 - Math.Abs( 2 * l - 1 ) );
            // Below 0.12 saturation the hue is too weak to turn, so the fixed secondary is used.
            // The default green comes out at about 0.29, which is above it.
            if( s < 0.12 )
            {
                return DefaultSecondary;
            }

            // The hue is taken from whichever channel is largest. For the default green (0x59,
            // 0xA2, 0x59), g is the max, delta is about 0.286, and h = 60 * ((b - r) / delta + 2)
            // = 120.
            double h = max == r ? 60 * ( ( ( g - b ) / delta ) % 6 ) :
                       max == g ? 60 * ( ( b - r ) / delta + 2 ) :
                                  60 * ( ( r - g ) / delta + 4 );
            // C#'s % keeps the sign of the dividend, so the red branch can give a negative hue.
            // Adding 360 and taking % again lands it in [0, 360). For the default green, (120 +
            // 180) % 360 gives 300.
            h = ( ( h + 180 ) % 360 + 360 ) % 360;
            // For that green this is FromHsl(300, 0.85, 0.55): c = 0.765, x = 0.765, m = 0.1675,
            // which gives (238, 43, 238).
            return FromHsl( h, Math.Max( s, 0.85 ), 0.55 );
        }

        private static System.Windows.Media.Color FromHsl( double h, double s, double l )
        {
            double c = ( 1 - Math.Abs( 2 * l - 1 ) ) * s;
            // h is always in [0, 360) here, so (h / 60) % 2 stays non-negative.
            double x = c * ( 1 - Math.Abs( ( h / 60 ) % 2 - 1 ) );
            double m = l - c / 2;
            double r1, g1, b1;
            if( h < 60 )        { r1 = c; g1 = x; b1 = 0; }
            else if( h < 120 )  { r1 = x; g1 = c; b1 = 0; }
            else if( h < 180 )  { r1 = 0; g1 = c; b1 = x; }
            else if( h < 240 )  { r1 = 0; g1 = x; b1 = c; }
            else if( h < 300 )  { r1 = x; g1 = 0; b1 = c; }
            else                { r1 = c; g1 = 0; b1 = x; }

            return System.Windows.Media.Color.FromRgb( (byte)Math.Round( ( r1 + m ) * 255 ),
                                                       (byte)Math.Round( ( g1 + m ) * 255 ),
                                                       (byte)Math.Round( ( b1 + m ) * 255 ) );
        }

        /// <summary>The secondary's mid tone, resolved the same way as <see cref="ShownPrimary"/>.</summary>
        public static System.Windows.Media.Color ShownSecondary
        {
            get
            {
                var theme = CyreNia.Skins.AppMaterialTheme.Current;
                return theme != null && theme.ForLight == IsLight && theme.ThemeColour == PrimaryColor
                           ? theme.SecondaryMid
                           : CyreNia.Skins.AppMaterialTheme.ShownFor( IsLight, SecondaryFor( PrimaryColor ) );
            }
        }

        /// <summary>Any colour's mid tone in a mode - for a sample chooser's preview.</summary>
        public static System.Windows.Media.Color ShownFor( bool light, System.Windows.Media.Color colour )
        {
            return CyreNia.Skins.AppMaterialTheme.ShownFor( light, colour );
        }

        /// <summary>The same colour's darker tone in a mode.</summary>
        public static System.Windows.Media.Color ShownDarkFor( bool light, System.Windows.Media.Color colour )
        {
            return CyreNia.Skins.AppMaterialTheme.ShownDarkFor( light, colour );
        }

        /// <summary>One line for the log: which theme and which accent.</summary>
        public static string Describe()
        {
            return ( IsLight ? "Light" : "Dark" ) + ", " + ColourText( PrimaryColor );
        }

        /// <summary>Dresses the application in the other theme. Returns false when there is nothing to switch.</summary>
        public static bool Toggle()
        {
            // This goes through Apply, so it raises Changed and notes the previous palette like
            // any switch.
            return Apply( IsLight ? AppThemeChoice.Dark : AppThemeChoice.Light );
        }

        /// <summary>
        /// Dresses the application for <paramref name="choice"/> and tells every window that listens. Returns false when the
        /// dressing was already what was asked for, so the caller can say something to the user rather than do nothing in silence.
        /// </summary>
        public static bool Apply( AppThemeChoice choice )
        {
            // IsLight is read before Choice is set on purpose. On the first call its getter loads
            // Choice from the settings, and that load would overwrite the value written on the
            // next line.
            var isLightWas = IsLight;
            Choice = choice;
            var isLightNow = choice == AppThemeChoice.Light;
            // Choice keeps the requested value even when nothing switches, so a later Describe or
            // Toggle sees what was asked for.
            if( isLightNow == isLightWas )
            {
                return false;
            }

            // The palette being left, noted before anything flips.
            ChartPalette.NotePrevious();

            isLight = isLightNow;
            Log.InfoFormat( "Theme: switched to {0}", Describe() );

            // The resources are swapped before Changed is raised, so a handler that reads theme
            // resources sees the new theme's values.
            var swap = SwapResources;
            if( swap != null )
            {
                swap();
            }

            // A local copy of the delegate is taken, so a window unsubscribing meanwhile can't
            // leave a null to invoke.
            var repaint = Changed;
            if( repaint == null )
            {
                return true;
            }

            // One window that fails to repaint doesn't keep the others from it.
            foreach( EventHandler handler in repaint.GetInvocationList() )
            {
                try
                {
                    handler( null, EventArgs.Empty );
                }
                catch( Exception e )
                {
                    Log.Error( "Theme: " + handler.Method.DeclaringType + " couldn't repaint after the switch", e );
                }
            }

            return true;
        }

        /// <summary>Sets the mode without an Apply; null leaves it to be read from the settings again.</summary>
        internal static void Use( bool? light )
        {
            // With null, IsLight reads the settings again on its next use. The mode is set
            // directly, with no swap and no Changed event.
            isLight = light;
            Choice = light.GetValueOrDefault() ? AppThemeChoice.Light : AppThemeChoice.Dark;
            // Clearing the noted palette makes Previous fall back to the other mode's palette for
            // the current accent.
            ChartPalette.NotePrevious( null );
        }

        private static readonly ILog Log = LogManager.GetLogger( typeof( AppTheme ) );

        /// <summary>Contours's own green - the accent it is drawn with.</summary>
        public static readonly System.Windows.Media.Color DefaultPrimary = System.Windows.Media.Color.FromRgb( 0x59, 0xA2, 0x59 );

        /// <summary>What <see cref="Apply"/> runs to dress the application's resources in the new theme.</summary>
        internal static Action SwapResources = () => CyreNia.Skins.ThemeSwitch.SwapIn( Application.Current );

        public static readonly System.Windows.Media.Color DefaultSecondary = System.Windows.Media.Color.FromRgb( 0x00, 0xB0, 0xFF );
    }

    /// <summary>
    /// The colour pack of every chart, one for each mode and accent: a fixed table per mode, with the surfaces and the
    /// accent-coloured parts taken from the Material Design theme.
    /// </summary>
    public sealed class ChartPalette
    {
        /// <summary>The dark palette for the current accent.</summary>
        public static ChartPalette Dark { get { return For( false, AppTheme.PrimaryColor ); } }

        /// <summary>The light palette for the current accent.</summary>
        public static ChartPalette Light { get { return For( true, AppTheme.PrimaryColor ); } }

        /// <summary>The palette the application is dressed in now.</summary>
        public static ChartPalette Current { get { return For( AppTheme.IsLight, AppTheme.PrimaryColor ); } }

        /// <summary>The palette the charts were drawn in before the last switch - or, when none was noted, the other mode's.</summary>
        public static ChartPalette Previous { get { return previous ?? ( AppTheme.IsLight ? Dark : Light ); } }
        private static ChartPalette previous;

        /// <summary>Notes the palette being left.</summary>
        internal static void NotePrevious()
        {
            NotePrevious( Current );
        }

        internal static void NotePrevious( ChartPalette palette )
        {
            previous = palette;
        }

        /// <summary>The palette for a mode and accent, built once and cached.</summary>
        public static ChartPalette For( bool light, System.Windows.Media.Color primary )
        {
            // Color compares by value, so equal accents share one cached palette for each mode.
            var key = Tuple.Create( light, primary );
            ChartPalette palette;
            if( made.TryGetValue( key, out palette ) )
            {
                return palette;
            }

            // The fixed table is laid down first, then FromTheme fills the theme-derived parts
            // over it. On dark that includes Titles, which the dark table leaves out.
            palette = light ? LightSet() : DarkSet();

            FromTheme( palette, primary );
            made[key] = palette;
            return palette;
        }

        private static ChartPalette DarkSet()
        {
            return new ChartPalette()
            {
                IsLight = false,

                Cursor = System.Windows.Media.Color.FromArgb( 0x80, 0xFF, 0xFF, 0xFF ),
                TrackPoint = System.Windows.Media.Colors.White,
                Splitter = System.Windows.Media.Color.FromArgb( 0x64, 0x64, 0x64, 0x64 ),

                ZoomShade = System.Windows.Media.Color.FromArgb( 0xA8, 0x12, 0x12, 0x12 ),

                PathLive = System.Windows.Media.Color.FromRgb( 0xF0, 0xF0, 0xF0 ),
                PathDot = System.Windows.Media.Color.FromRgb( 0xE0, 0xE0, 0xE0 ),
                PathMarker = System.Windows.Media.Colors.White,

                ModelRing = System.Windows.Media.Colors.White,
                Accent = System.Windows.Media.Color.FromRgb( 0x4F, 0xC3, 0xF7 ),

                Labels = System.Windows.Media.Colors.White,
                MajorTicks = System.Windows.Media.Color.FromArgb( 0xC8, 0xFF, 0xFF, 0xFF ),
                MinorTicks = System.Windows.Media.Color.FromArgb( 0x64, 0xFF, 0xFF, 0xFF ),
                Grid = System.Windows.Media.Color.FromArgb( 0x3F, 0xFF, 0xFF, 0xFF ),
                MinorGrid = System.Windows.Media.Color.FromArgb( 0x19, 0xFF, 0xFF, 0xFF ),

                Labels3D = System.Windows.Media.Colors.White,
            };
        }

        private static ChartPalette LightSet()
        {
            return new ChartPalette()
            {
                IsLight = true,

                Cursor = System.Windows.Media.Color.FromArgb( 0x8C, 0x00, 0x00, 0x00 ),
                TrackPoint = System.Windows.Media.Color.FromRgb( 0x21, 0x21, 0x21 ),
                Splitter = System.Windows.Media.Color.FromArgb( 0x64, 0x64, 0x64, 0x64 ),

                ZoomShade = System.Windows.Media.Color.FromArgb( 0x48, 0x00, 0x00, 0x00 ),

                PathLive = System.Windows.Media.Color.FromRgb( 0x21, 0x21, 0x21 ),
                PathDot = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
                PathMarker = System.Windows.Media.Color.FromRgb( 0x21, 0x21, 0x21 ),

                ModelRing = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
                Accent = System.Windows.Media.Color.FromRgb( 0x02, 0x77, 0xBD ),

                Labels = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
                Titles = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
                MajorTicks = System.Windows.Media.Color.FromRgb( 0x9E, 0x9E, 0x9E ),
                MinorTicks = System.Windows.Media.Color.FromRgb( 0xC8, 0xC8, 0xC8 ),
                Grid = System.Windows.Media.Color.FromRgb( 0xE3, 0xE3, 0xE3 ),
                MinorGrid = System.Windows.Media.Color.FromRgb( 0xF0, 0xF0, 0xF0 ),

                Labels3D = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
                Titles3D = System.Windows.Media.Color.FromRgb( 0x42, 0x42, 0x42 ),
            };
        }

        /// <summary>Opaque <paramref name="c"/> laid at its own alpha over <paramref name="background"/>.</summary>
        private static System.Windows.Media.Color Over( System.Windows.Media.Color c, System.Windows.Media.Color background )
        {
            var alpha = c.A / 255.0;
            return System.Windows.Media.Color.FromRgb(
                (byte)( c.R * alpha + background.R * ( 1 - alpha ) ),
                (byte)( c.G * alpha + background.G * ( 1 - alpha ) ),
                (byte)( c.B * alpha + background.B * ( 1 - alpha ) ) );
        }

        // The way from a to b, a fraction t along it
        private static System.Windows.Media.Color Mix( System.Windows.Media.Color a, System.Windows.Media.Color b, double t )
        {
            return System.Windows.Media.Color.FromRgb(
                (byte)( a.R + ( b.R - a.R ) * t ),
                (byte)( a.G + ( b.G - a.G ) * t ),
                (byte)( a.B + ( b.B - a.B ) * t ) );
        }

        private ChartPalette()
        {
        }

        /// <summary>Which mode this palette was built for.</summary>
        public bool IsLight { get; private set; }

        /// <summary>The accent as shown in this palette's mode.</summary>
        public System.Windows.Media.Color ThemeColour { get; private set; }

        /// <summary>The chart area's ground - the theme's background.</summary>
        public System.Windows.Media.Color Page { get; private set; }

        /// <summary>The theme's card surface.</summary>
        public System.Windows.Media.Color Graph { get; private set; }

        /// <summary>The crosshair drawn at the hovered point.</summary>
        public System.Windows.Media.Color Cursor { get; private set; }

        /// <summary>The hover marker on each trace.</summary>
        public System.Windows.Media.Color TrackPoint { get; private set; }

        public System.Windows.Media.Color Splitter { get; private set; }

        /// <summary>The shade laid over the region outside a zoom selection.</summary>
        public System.Windows.Media.Color ZoomShade { get; private set; }

        public System.Windows.Media.Color PathLive { get; private set; }

        public System.Windows.Media.Color PathDot { get; private set; }

        public System.Windows.Media.Color PathMarker { get; private set; }

        /// <summary>Part way from the page to the card surface - a quarter on light, half on dark.</summary>
        public System.Windows.Media.Color PathWall { get; private set; }

        /// <summary>Where the model contour fades into the background - the page ground.</summary>
        public System.Windows.Media.Color ModelFade { get; private set; }

        /// <summary>The outline ringing the model contour's end dot.</summary>
        public System.Windows.Media.Color ModelRing { get; private set; }

        public System.Windows.Media.Color Accent { get; private set; }

        public System.Windows.Media.Color Labels { get; private set; }
        public System.Windows.Media.Color Titles { get; private set; }
        public System.Windows.Media.Color MajorTicks { get; private set; }
        public System.Windows.Media.Color MinorTicks { get; private set; }
        public System.Windows.Media.Color Grid { get; private set; }
        public System.Windows.Media.Color MinorGrid { get; private set; }
        public System.Windows.Media.Color LineX { get; private set; }
        public System.Windows.Media.Color LineY { get; private set; }

        /// <summary>The frame drawn around the plot area: the accent at half its brightness.</summary>
        public System.Windows.Media.Color GraphBorder { get; private set; }

        /// <summary>The axis lines of the 3D charts.</summary>
        public System.Windows.Media.Color Line3D { get; private set; }

        public System.Windows.Media.Color Nibs { get; private set; }

        /// <summary>The accent's darker tone.</summary>
        public System.Windows.Media.Color GripTint { get; private set; }

        /// <summary>The theme's foreground, laid over the page.</summary>
        public System.Windows.Media.Color Captions { get; private set; }

        public System.Windows.Media.Color Nibs3D { get; private set; }

        public System.Windows.Media.Color Labels3D { get; private set; }

        public System.Windows.Media.Color Titles3D { get; private set; }

        /// <summary>
        /// Fills in what a palette takes from a Material Design theme built for its mode and accent: the surfaces, the captions
        /// and the accent-coloured parts. On dark, the titles wear the accent too.
        /// </summary>
        static void FromTheme( ChartPalette p, System.Windows.Media.Color primary )
        {
            var theme = MaterialDesignThemes.Wpf.Theme.Create( p.IsLight ? BaseTheme.Light : BaseTheme.Dark, primary, System.Windows.Media.Colors.DarkGreen );

            // When a theme brush has no colour, a fixed ground for the mode is used.
            var page = theme.Background.Color.HasValue ? theme.Background.Color.Value : ( p.IsLight ? System.Windows.Media.Colors.WhiteSmoke : System.Windows.Media.Colors.DimGray );
            // A card background without a colour falls back to the page.
            var graph = theme.Cards.Background.Color.GetValueOrDefault( page );
            p.Page = page;
            p.Graph = graph;

            var foreground = theme.Foreground.Color.HasValue ? theme.Foreground.Color.Value : ( p.IsLight ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White );
            // Over truncates each channel. A black foreground at alpha 0x8C over white gives 255 *
            // (1 - 140/255) = 115 per channel.
            p.Captions = Over( foreground, page );
            p.ModelFade = page;
            // Mix also truncates. Halfway between a 0x12 and a 0x1E channel gives 0x18.
            p.PathWall = Mix( page, graph, p.IsLight ? 0.25 : 0.5 );

            var shown = CyreNia.Skins.AppMaterialTheme.ShownFor( p.IsLight, primary );
            p.ThemeColour = shown;
            p.LineX = shown;
            p.LineY = shown;
            p.Nibs = shown;
            // Each channel is halved and truncated, so (0x59, 0xA2, 0x59) would become (0x2C,
            // 0x51, 0x2C).
            p.GraphBorder = System.Windows.Media.Color.FromRgb( (byte)( shown.R / 2 ), (byte)( shown.G / 2 ), (byte)( shown.B / 2 ) );
            p.GripTint = CyreNia.Skins.AppMaterialTheme.ShownDarkFor( p.IsLight, primary );
            p.Line3D = shown;
            p.Nibs3D = shown;
            if( !p.IsLight )
            {
                p.Titles = shown;
                p.Titles3D = shown;
            }
        }

        /// <summary>
        /// These go from the LightningChart factory defaults to this palette, for an axis still
        /// wearing those defaults.
        /// </summary>
        public void StyleAxis( LightningChartLib.WPF.Charting.Axes.AxisBase axis ) { Restyle( axis, LightningChart, this ); }
        public void StyleAxis( LightningChartLib.WPF.Charting.Axes.Axis3DBase axis ) { Restyle( axis, LightningChart, this ); }

        /// <summary>
        /// Turns <paramref name="axis"/> from <paramref name="from"/> to <paramref name="to"/> - only where it still
        /// carries the colour <paramref name="from"/> set, so a colour a later reader gave it survives the switch.
        /// </summary>
        public static void Restyle( LightningChartLib.WPF.Charting.Axes.AxisBase axis, ChartPalette from, ChartPalette to )
        {
            // The same palette on both sides would change nothing, so it returns early.
            if( axis == null || from == null || to == null || from == to )
            {
                return;
            }

            axis.LabelsColor = Swap( axis.LabelsColor, from.Labels, to.Labels );
            axis.MajorDivTickStyle.Color = Swap( axis.MajorDivTickStyle.Color, from.MajorTicks, to.MajorTicks );
            axis.MinorDivTickStyle.Color = Swap( axis.MinorDivTickStyle.Color, from.MinorTicks, to.MinorTicks );
            axis.MajorGrid.Color = Swap( axis.MajorGrid.Color, from.Grid, to.Grid );
            axis.MinorGrid.Color = Swap( axis.MinorGrid.Color, from.MinorGrid, to.MinorGrid );

            // Only XY axes carry ScaleNibs. Titles and axis lines are set per X or Y axis below.
            var xy = axis as LightningChartLib.WPF.Charting.Axes.AxisXYBase;
            if( xy != null )
            {
                xy.ScaleNibs.Color = Swap( xy.ScaleNibs.Color, from.Nibs, to.Nibs );
            }

            var x = axis as LightningChartLib.WPF.Charting.Axes.AxisX;
            if( x != null )
            {
                x.Title.Color = Swap( x.Title.Color, from.Titles, to.Titles );
                x.AxisColor = Swap( x.AxisColor, from.LineX, to.LineX );
            }

            var y = axis as LightningChartLib.WPF.Charting.Axes.AxisY;
            if( y != null )
            {
                y.Title.Color = Swap( y.Title.Color, from.Titles, to.Titles );
                y.AxisColor = Swap( y.AxisColor, from.LineY, to.LineY );
            }
        }

        /// <summary>See <see cref="Restyle(LightningChartLib.WPF.Charting.Axes.AxisBase,ChartPalette,ChartPalette)"/>, 3D profile: the captions and ScaleNibs,
        /// plus the axis lines, which take <see cref="Line3D"/>.</summary>
        public static void Restyle( LightningChartLib.WPF.Charting.Axes.Axis3DBase axis, ChartPalette from, ChartPalette to )
        {
            if( axis == null || from == null || to == null || from == to )
            {
                return;
            }

            // 3D axes take the 3D fields, so the 2D and 3D looks can differ within one palette.
            axis.LabelsColor = Swap( axis.LabelsColor, from.Labels3D, to.Labels3D );
            axis.Title.Color = Swap( axis.Title.Color, from.Titles3D, to.Titles3D );
            axis.ScaleNibs.Color = Swap( axis.ScaleNibs.Color, from.Nibs3D, to.Nibs3D );

            var x = axis as LightningChartLib.WPF.Charting.Axes.AxisX3D;
            if( x != null )
            {
                x.AxisColor = Swap( x.AxisColor, from.Line3D, to.Line3D );
            }

            var y = axis as LightningChartLib.WPF.Charting.Axes.AxisY3D;
            if( y != null )
            {
                y.AxisColor = Swap( y.AxisColor, from.Line3D, to.Line3D );
            }

            var z = axis as LightningChartLib.WPF.Charting.Axes.AxisZ3D;
            if( z != null )
            {
                z.AxisColor = Swap( z.AxisColor, from.Line3D, to.Line3D );
            }
        }

        /// <summary>
        /// Turns a view's own frame from one palette to the other. Guarded like Restyle:
        /// a colour a later reader gave it survives the switch.
        /// </summary>
        public void StyleView( LightningChartLib.WPF.Charting.Views.ViewXY.ViewXY view ) { Restyle( view, LightningChart, this ); }

        /// <summary>The ViewXY overload of <see cref="Restyle(LightningChartLib.WPF.Charting.Axes.AxisBase,ChartPalette,ChartPalette)"/>.</summary>
        public static void Restyle( LightningChartLib.WPF.Charting.Views.ViewXY.ViewXY view, ChartPalette from, ChartPalette to )
        {
            if( view == null || from == null || to == null || from == to )
            {
                return;
            }

            // Only the border is turned. Other colours of the view are left as they are.
            view.Border.Color = Swap( view.Border.Color, from.GraphBorder, to.GraphBorder );
        }

        public static Color Swap( Color current, Color from, Color to )
        {
            // Colour equality is exact, including alpha. One unit of difference in any channel
            // keeps the current colour.
            return current == from ? to : current;
        }

        // The LightningChart factory defaults.
        internal static readonly ChartPalette LightningChart = new ChartPalette()
        {
            Labels = Colors.White,
            Titles = Color.FromRgb( 0xFF, 0xA5, 0x00 ),
            MajorTicks = Color.FromArgb( 0xC8, 0xFF, 0xFF, 0xFF ),
            MinorTicks = Color.FromArgb( 0x64, 0xFF, 0xFF, 0xFF ),
            Grid = Color.FromArgb( 0x3F, 0xFF, 0xFF, 0xFF ),
            MinorGrid = Color.FromArgb( 0x19, 0xFF, 0xFF, 0xFF ),
            LineX = Color.FromRgb( 0xA0, 0x52, 0x2D ),
            LineY = Color.FromRgb( 0xFF, 0x8C, 0x00 ),
            Labels3D = Colors.White,
            Titles3D = Color.FromRgb( 0xFF, 0xA5, 0x00 ),
            GraphBorder = Color.FromRgb( 0x80, 0x40, 0x00 ),
            Nibs = Color.FromRgb( 0xFF, 0x8C, 0x00 ),
            GripTint = Color.FromRgb( 0xC7, 0x79, 0x08 ),
            Line3D = Color.FromRgb( 0xFF, 0x8C, 0x00 ),
            Nibs3D = Color.FromRgb( 0xA0, 0x52, 0x2D ),
        };

        /// <summary>
        /// This cache is filled by For and never emptied.
        /// </summary>
        private static readonly Dictionary<Tuple<bool, Color>, ChartPalette> made =
                    new Dictionary<Tuple<bool, Color>, ChartPalette>();
    }
}
