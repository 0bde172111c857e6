using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
   // What loading wants to put in one motor's memory:
   // the program, given as the lines of code that make it.
   internal sealed class MotorProgramPlan
   {
      internal MotorProgramPlan(string name, bool hasCode)
      {
         Name    = name;
         HasCode = hasCode;
      }

      internal string Name { get; private set; }

      // Whether this motor already has a program of its own
      // that this one builds its program out of.
      // Decides what the step is called.
      internal bool HasCode { get; private set; }

      /// <summary>
      /// Lines is set only by Loads and stays null otherwise. Elsewhere, a non-null value means the
      /// program will be loaded.
      /// </summary>
      internal IList<string> Lines { get; private set; }

      /// <summary>
      /// CodeLines chooses between the one-line and many-line wording in the program text.
      /// </summary>
      internal int CodeLines { get; private set; }

      // Why this motor's program cannot be loaded.
      internal string Problem { get; private set; }

      /// <summary>
      /// Refused returns the same plan, so it can be returned directly from where the plan is
      /// built. Lines stays null for a refused plan.
      /// </summary>
      internal MotorProgramPlan Refused( string why )
      {
         Problem = why;
         return this;
      }

      // The resolution the motor will be at once its program is on it.
      internal int K37 { get; private set; }

      /// <summary>
      /// Loads returns the same plan, so it can be returned directly from where the plan is built.
      /// </summary>
      internal MotorProgramPlan Loads( IList<string> lines, int codeLines, int k37 )
      {
         Lines     = lines;
         CodeLines = codeLines;
         K37       = k37;
         return this;
      }
   }

   // One part of what loading does to one motor:
   // its program, or its shows.
   //
   // "Text"'s meaning depends on the state:
   // the plan before loading, then a result when loading ends -
   // so the window always says what happened, and nothing is left unanswered.
   // "Detail" is extra text that goes with a problem.
   public sealed class MotorLoadPart : ObservableObject
   {
      private int    percent       = 0;
      private MotorLoadPartState state         = MotorLoadPartState.Off;
      private string             text          = string.Empty;
      private string             detail        = string.Empty;

      internal MotorLoadPart( string label )
      {
         Label = label;
      }

      public string Label { get; private set; }

      public MotorLoadPartState State  { get { return state;  } }
      public string             Text   { get { return text;   } }
      public string             Detail { get { return detail; } }

      public bool HasDetail { get { return detail.Length > 0; } }

      public int Percent { get { return percent; } }

      public string PercentText
      {
         get
         {
            return state == MotorLoadPartState.Going
                     ? percent.ToString( System.Globalization.CultureInfo.CurrentCulture ) + "%"
                     : string.Empty;
         }
      }

      // The bar belongs to a step in progress, and stays when that step can show it -
      // not when a failed step never got going:
      // a bar that never moves looks like the thing still has it to do.
      public bool ShowsBar
      {
         get
         {
            return state == MotorLoadPartState.Waiting ||
                   state == MotorLoadPartState.Going   ||
                   state == MotorLoadPartState.Done    ||
                   ( state == MotorLoadPartState.Failed && percent > 0 );
         }
      }

      public bool IsProblem { get { return state == MotorLoadPartState.Problem || state == MotorLoadPartState.Failed; } }
      public bool IsNote    { get { return state == MotorLoadPartState.Note; } }
      public bool IsOff     { get { return state == MotorLoadPartState.Off; } }
      public bool Succeeded { get { return state == MotorLoadPartState.Done; } }

      internal void Set( MotorLoadPartState newState, string newText, string newDetail = null )
      {
         state  = newState;
         // Null text becomes empty, so HasDetail and the bindings never see null.
         text   = newText   ?? string.Empty;
         detail = newDetail ?? string.Empty;

         // Waiting starts the bar from 0, and Done fills it to 100 whatever the last report said.
         if( newState == MotorLoadPartState.Waiting ) percent = 0;
         if( newState == MotorLoadPartState.Done    ) percent = 100;

         RaiseAll();
      }

      internal void SetPercent( int value )
      {
         // Progress counts only while the part is Waiting or Going. A late report cannot reopen a
         // part that is Done, Failed or Off. The first report moves Waiting to Going.
         if( state != MotorLoadPartState.Waiting && state != MotorLoadPartState.Going ) return;

         // The value is clamped to 0–100, so 130 gives 100 and -5 gives 0.
         percent = Math.Max( 0, Math.Min( 100, value ) );
         state   = MotorLoadPartState.Going;
         RaiseAll();
      }

      private void RaiseAll()
      {
         RaisePropertyChanged( "State" );
         RaisePropertyChanged( "Text" );
         RaisePropertyChanged( "Detail" );
         RaisePropertyChanged( "HasDetail" );
         RaisePropertyChanged( "Percent" );
         RaisePropertyChanged( "PercentText" );
         RaisePropertyChanged( "ShowsBar" );
         RaisePropertyChanged( "IsProblem" );
         RaisePropertyChanged( "IsNote" );
         RaisePropertyChanged( "IsOff" );
         RaisePropertyChanged( "Succeeded" );
      }
   }

   // One motor's row in the window:
   // what each of its two parts will do, and whether it gets left out of this session.
   public sealed class MotorLoadRow : ObservableObject
   {
      internal MotorLoadRow( Axis axis )
      {
         Axis      = axis;
         Program   = new MotorLoadPart( UIStrings.MotorLoadProgram );
         Shows     = new MotorLoadPart( UIStrings.MotorLoadShows );
         LeftOutText = string.Empty;
      }

      public Axis Axis { get; private set; }

      public string Name { get { return Axis.Name; } }

      public MotorLoadPart Program { get; private set; }
      public MotorLoadPart Shows   { get; private set; }

      // A motor left out of this session, and why -
      // told to the user, who needs to know which motors their ticks passed over.
      public bool   IsLeftOut   { get; private set; }
      public string LeftOutText { get; private set; }

      internal IMotorLink             Link        { get; set; }
      internal MotorProgramPlan        ProgramPlan { get; set; }
      internal List<MotorLoadSpline>   Splines     { get; set; }
      internal int                     Room        { get; set; }

      // Whether this motor has any shows at all.
      internal bool HasTakes { get { return Splines != null && MotorLoadPlan.HasData( Splines ); } }

      // Whether the shows fit this motor's whole memory.
      internal bool ShowsFit { get { return Splines != null && MotorMemory.Fits( Splines, Room ); } }

      /// <summary>
      /// Once left out, a row stays out for the life of the window. Nothing here clears IsLeftOut.
      /// </summary>
      internal void LeaveOut( string why )
      {
         IsLeftOut   = true;
         LeftOutText = why;
         RaisePropertyChanged( "IsLeftOut" );
         RaisePropertyChanged( "LeftOutText" );
      }
   }

   public sealed class MotorLoadViewModel : GalaSoft.MvvmLight.ViewModelBase
   {
      private static readonly log4net.ILog Log = log4net.LogManager.GetLogger( typeof( MotorLoadViewModel ) );

      // The ticks are remembered from one window to the next.
      private static bool keptProgram = true;
      private static bool keptShows   = true;

      // How long a motor gets to report its new resolution after its program.
      internal static int ResolutionWaitMs = 3000;

      private readonly Project             project;
      private readonly AxisMotorViewModel  programs;

      private MotorLoadStage stage   = MotorLoadStage.Choosing;
      private bool           loadProgram = keptProgram;
      private bool           loadShows   = keptShows;

      private System.Threading.CancellationTokenSource cancel = null;
      private bool   stopping = false;

      private string summary           = string.Empty;
      private bool   summaryIsProblem  = false;

      public MotorLoadViewModel( Project project, IList<Axis> axes, bool all, AxisMotorViewModel programs )
      {
         this.project  = project;
         this.programs = programs;

         // The one-motor title is used only when the window was not opened for all motors and has
         // exactly one axis.
         Title = ( all || axes.Count != 1 )
                   ? UIStrings.MotorLoadTitle
                   : string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                    UIStrings.MotorLoadTitleOne, axes[0].Name );

         Rows = new System.Collections.ObjectModel.ObservableCollection<MotorLoadRow>(
                   axes.Select( a => new MotorLoadRow( a ) ) );

         LoadCommand   = new GalaSoft.MvvmLight.Command.RelayCommand( Load,   CanLoad   );
         CancelCommand = new GalaSoft.MvvmLight.Command.RelayCommand( Cancel, CanCancel );
         DoneCommand   = new GalaSoft.MvvmLight.Command.RelayCommand( Close               );

         // Planning runs in the constructor, so the rows and WhyNot are ready before the window
         // shows.
         Plan();
      }

      public string Title { get; private set; }

      public System.Collections.ObjectModel.ObservableCollection<MotorLoadRow> Rows { get; private set; }

      public GalaSoft.MvvmLight.Command.RelayCommand LoadCommand   { get; private set; }
      public GalaSoft.MvvmLight.Command.RelayCommand CancelCommand { get; private set; }
      public GalaSoft.MvvmLight.Command.RelayCommand DoneCommand   { get; private set; }

      public event EventHandler CloseRequested;

      // What each tick means:
      // "Load program" puts the motor's program on it -
      // the program it has when the motor has one of its own,
      // and the default program when it does not;
      // "the shows" puts the shows on it.
      public bool LoadProgram
      {
         get { return loadProgram; }
         set
         {
            // Ticks are ignored outside Choosing, so the plan cannot change under a load. The new
            // tick is also kept for the next window. Describe is rerun so the texts and WhyNot
            // follow the tick.
            if( stage != MotorLoadStage.Choosing || loadProgram == value ) return;

            loadProgram = value;
            keptProgram = value;
            RaisePropertyChanged( "LoadProgram" );
            Describe();
         }
      }

      public bool LoadShows
      {
         get { return loadShows; }
         set
         {
            if( stage != MotorLoadStage.Choosing || loadShows == value ) return;

            loadShows = value;
            keptShows = value;
            RaisePropertyChanged( "LoadShows" );
            Describe();
         }
      }

      // Only there so a test can ask for the window as a program starts out.
      internal static void ForgetTicks()
      {
         // This puts both ticks back to true for the next window.
         keptProgram = true;
         keptShows   = true;
      }

      public MotorLoadStage Stage     { get { return stage; } }

      public bool IsChoosing { get { return stage == MotorLoadStage.Choosing; } }
      public bool IsLoading  { get { return stage == MotorLoadStage.Loading;  } }
      public bool IsDone     { get { return stage == MotorLoadStage.Done;     } }

      public string CancelText
      {
         get { return stopping ? UIStrings.MotorLoadStopping : UIStrings.OptionsCancel; }
      }

      // Why loading cannot start.
      //
      // Pointing at "Load" alone does not do it:
      // the button is inert until the tick boxes give it a job,
      // and a motor's shows and its program can each keep loading from going,
      // and watched from the outside a window that will not load is a bug.
      //
      // The possibilities below "nothing connected" answer the motors that are connected,
      // in an order that has one reason to give at a time.
      public string WhyNot
      {
         get
         {
            // Outside Choosing there is no reason to give. This also keeps LoadCommand disabled
            // while loading and once done.
            if( stage != MotorLoadStage.Choosing ) return null;

            if( !loadProgram && !loadShows ) return UIStrings.MotorLoadWhyNothingTicked;

            var connected = Rows.Where( r => !r.IsLeftOut ).ToList();

            if( connected.Count == 0 ) return UIStrings.MotorLoadWhyNoMotor;

            // A block reported by the motor programs comes before any per-motor reason.
            string busy = programs.LoadBlocked;
            if( busy != null ) return busy;

            if( loadProgram )
            {
               var wontProgram = connected.Where( r => r.ProgramPlan.Problem != null )
                                          .Select( r => r.Name ).ToList();

               if( wontProgram.Count > 0 )
               {
                  return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                        UIStrings.MotorLoadWhyProgram,
                                        string.Join( ", ", wontProgram ) );
               }
            }

            string resolution = ResolutionWhyNot( connected );
            if( resolution != null ) return resolution;

            if( loadShows )
            {
               var tooBig = connected.Where( r => r.HasTakes && !r.ShowsFit )
                                     .Select( r => r.Name ).ToList();

               if( tooBig.Count > 0 )
               {
                  return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                        UIStrings.MotorLoadWhyShows,
                                        string.Join( ", ", tooBig ) );
               }
            }

            // Every connected motor is either fine or untouched by the ticks.
            return connected.Any( Loads ) ? null : UIStrings.MotorLoadWhyNothing;
         }
      }

      public bool HasWhyNot { get { return WhyNot != null; } }

      // The resolution each motor's shows will be loaded at -
      // the one the motor will be at once it has its program,
      // otherwise the one it says it is at now.
      private int ShowsK37( MotorLoadRow row )
      {
         // The program's K37 counts only when the program will actually be loaded. A refused plan
         // never had Loads called, so its Lines are null and the motor's current resolution is
         // used instead.
         if( loadProgram && row.ProgramPlan != null && row.ProgramPlan.Lines != null )
         {
            return row.ProgramPlan.K37;
         }

         var resolution = row.Link != null ? row.Link.Resolution : null;
         // If there is no link or no reported resolution, the value falls back to 10.
         return resolution != null ? resolution.K37 : 10;
      }

      // Why loading would leave a motor at a resolution its shows do not suit.
      private string ResolutionWhyNot( IList<MotorLoadRow> connected )
      {
         if( loadShows )
         {
            // Shows cannot be loaded at a resolution the motor does not support.
            var unsupported = connected.Where( r => r.HasTakes &&
                                                   !MotorResolution.IsSupported( ShowsK37( r ) ) )
                                       .Select( r => r.Name ).ToList();

            if( unsupported.Count > 0 )
            {
               return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                     UIStrings.MotorLoadWhyUnsupported,
                                     string.Join( ", ", unsupported ) );
            }

            var firmware = connected.FirstOrDefault( r => r.HasTakes &&
                                                         r.Link.SplineVersion > 0 &&
                                                         r.Link.SplineVersion < 3 &&
                                                         !new MotorResolution( ShowsK37( r ) ).FullResolution );
            if( firmware != null )
            {
               return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                     UIStrings.MotorLoadWhyResolutionFirmware,
                                     firmware.Name, firmware.Link.SplineVersion );
            }
         }

         // This applies only when the program is loaded without the shows. If the program's K37
         // does not count the same as the K37 the shows were last loaded at, loading is refused.
         // An unknown ShowsLoadedAt uses the same fallback of 10 as ShowsK37.
         if( loadProgram && !loadShows )
         {
            // Loaded on its own, a program can leave its shows behind
            // at a resolution they were not loaded at.
            var left = connected.Where( r => r.HasTakes &&
                                             r.ProgramPlan.Lines != null &&
                                             !MotorResolutions.SameCounts( r.ProgramPlan.K37,
                                                                           r.Axis.ShowsLoadedAt ?? 10 ) )
                                .Select( r => r.Name ).ToList();

            if( left.Count > 0 )
            {
               return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                     UIStrings.MotorLoadWhyResolutionShows,
                                     string.Join( ", ", left ) );
            }
         }

         return null;
      }

      // Waits for a motor to say what it is at.
      //
      // "MotorLink.Resolution" is what the motor last said,
      // so this waits until it is the one asked for -
      // and gives up after a while, when stopped, or when the motor goes away.
      private static async System.Threading.Tasks.Task<bool> ResolutionIs( IMotorLink link, int k37,
                                                                           System.Threading.CancellationToken cancel )
      {
         var clock = Stopwatch.StartNew();

         // This polls every 50 ms. With ResolutionWaitMs at 3000 that is about 60 checks before
         // giving up. A match is checked before the timeout, so a motor already at the asked K37
         // returns true at once.
         while( true )
         {
            MotorResolution said = link.Resolution;
            if( said != null && said.K37 == k37 ) return true;

            if( clock.ElapsedMilliseconds >= ResolutionWaitMs || cancel.IsCancellationRequested || !link.IsConnected )
            {
               return false;
            }

            await System.Threading.Tasks.Task.Delay( 50 );
         }
      }

      public string Summary        { get { return summary;          } }
      public bool   SummaryIsProblem { get { return summaryIsProblem; } }

      // MARK: - Before loading --------------------------------------------------------

      // Works out what loading would do to each motor,
      // so the window opens knowing what it says - without touching a motor.
      //
      // A motor that is not connected, or is running its flash module, is left out.
      private void Plan()
      {
         foreach( MotorLoadRow row in Rows )
         {
            IMotorLink link = programs.LinkFor( row.Axis );
            // The link is stored even when it is null or will be left out.
            row.Link        = link;

            // A missing or unconnected link, or one running its flash module, leaves the motor out
            // before any planning. Its row keeps a null ProgramPlan and Splines.
            if( link == null || !link.IsConnected )
            {
               row.LeaveOut( UIStrings.MotorLoadNotConnected );
               continue;
            }

            if( link.InFlashModule )
            {
               row.LeaveOut( UIStrings.MotorLoadInFlashModule );
               continue;
            }

            row.ProgramPlan = programs.PlanProgram( row.Axis );
            row.Splines     = MotorLoadPlan.For( project, row.Axis );
            row.Room        = link.ShowRoom;
         }

         Describe();
      }

      // What each part of each motor will do,
      // shown as text: the window is the plan, and loading only follows it.
      private void Describe()
      {
         // Left-out motors never got a plan or splines in Plan, so they are skipped here.
         // ProgramPlan and Splines are only read for connected rows.
         foreach( MotorLoadRow row in Rows.Where( r => !r.IsLeftOut ) )
         {
            MotorProgramPlan plan = row.ProgramPlan;
            int takes  = row.Splines.Count( s => s.Pulses.Length > 0 );
            int needed = MotorMemory.WordsNeeded( row.Splines );
            int percent = MotorMemory.Percent( needed, row.Room );

            // What the program is doing when the ticks say to leave it as it is:
            // a note when the motor has none, and nothing more when it has one.
            if( !loadProgram )
            {
               // With the program unticked, only an explicit false for HasProgram gives the note.
               // Any other value reads as "not loaded".
               row.Program.Set( row.Link.HasProgram == false
                                  ? MotorLoadPartState.Note
                                  : MotorLoadPartState.Off,
                                row.Link.HasProgram == false ? UIStrings.MotorLoadNoProgramInMotor
                                                              : UIStrings.MotorLoadNotLoaded );
            }
            else if( plan.Problem != null )
            {
               row.Program.Set( MotorLoadPartState.Problem, plan.Problem );
            }
            else
            {
               row.Program.Set( MotorLoadPartState.Plan, ProgramText( row.Axis, plan ) );
            }

            if( !loadShows )
            {
               row.Shows.Set( MotorLoadPartState.Off, UIStrings.MotorLoadNotLoaded );
            }
            else if( takes == 0 )
            {
               row.Shows.Set( MotorLoadPartState.Off, UIStrings.MotorLoadNoTakes );
            }
            else if( !row.ShowsFit )
            {
               // More than the motor's memory would hold, with each show's share as the detail.
               row.Shows.Set( MotorLoadPartState.Problem,
                              string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                             UIStrings.MotorLoadShowsTooBig, percent ),
                              string.Join( "\n", MotorMemory.ShowShares( row.Splines, row.Room ).Select( l => l.Trim() ) ) );
            }
            else
            {
               row.Shows.Set( MotorLoadPartState.Plan,
                              takes == 1 ? string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                                          UIStrings.MotorLoadShowsOne, percent )
                                         : string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                                          UIStrings.MotorLoadShowsMany, takes, percent ) );
            }
         }

         RaisePropertyChanged( "WhyNot" );
         RaisePropertyChanged( "HasWhyNot" );
         LoadCommand.RaiseCanExecuteChanged();
      }

      private static string ProgramText( Axis axis, MotorProgramPlan plan )
      {
         // A plan with no code of its own is described as the default program, whatever its lines
         // are.
         if( !plan.HasCode )
         {
            return UIStrings.MotorLoadDefaultProgram;
         }

         return plan.CodeLines == 1
                  ? string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                   UIStrings.MotorLoadOwnProgramOne, axis.Name )
                  : string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                   UIStrings.MotorLoadOwnProgramMany, axis.Name, plan.CodeLines );
      }

      /// <summary>
      /// A motor is loaded if it is not left out and at least one ticked part has work to do. That
      /// means a program with lines, or shows that exist and fit.
      /// </summary>
      private bool Loads( MotorLoadRow row )
      {
         if( row.IsLeftOut ) return false;

         return ( loadProgram && row.ProgramPlan.Lines != null ) ||
                ( loadShows   && row.HasTakes && row.ShowsFit );
      }

      private bool CanLoad()
      {
         return stage == MotorLoadStage.Choosing && WhyNot == null;
      }

      // MARK: - Loading ---------------------------------------------------------------

      private async void Load()
      {
         // CanLoad is checked again here, so a stale command cannot start a second load or a
         // refused one.
         if( !CanLoad() ) return;

         // The rows are fixed before the stage changes. Loads depends on the ticks, and the ticks
         // cannot change once loading starts.
         var rows = Rows.Where( Loads ).ToList();

         SetStage( MotorLoadStage.Loading );
         cancel = new System.Threading.CancellationTokenSource();

         // Scheduled up front, so each motor's part reads as waiting
         // before any motor's part reads as going.
         foreach( MotorLoadRow row in rows )
         {
            if( loadProgram && row.ProgramPlan.Lines != null )
            {
               // The plan's text is kept while the part waits. Only the state changes.
               row.Program.Set( MotorLoadPartState.Waiting, row.Program.Text );
            }
            // The shows wait only on motors that have any. If the program loads on a motor with no
            // shows, its shows part stays as Describe left it.
            if( loadShows && row.HasTakes )
            {
               row.Shows.Set( MotorLoadPartState.Waiting, row.Shows.Text );
            }
         }

         // A missing serial number is logged as "?".
         Log.InfoFormat( "Load motors: {0} into {1}",
                         loadProgram && loadShows ? "the program and the shows"
                                                  : ( loadProgram ? "the program" : "the shows" ),
                         string.Join( ", ", rows.Select( r => r.Name + " (" + ( r.Axis.SerialNo ?? "?" ) + ")" ) ) );

         // The whole sequence per motor runs here, so its motors run in parallel.
         await System.Threading.Tasks.Task.WhenAll( rows.Select( LoadRow ) );

         var failed = rows.Where( r => r.Program.IsProblem || r.Shows.IsProblem ).ToList();

         // A stop takes precedence in the summary, so a stopped load with failures reads as
         // stopped.
         if( cancel.IsCancellationRequested )
         {
            SetSummary( UIStrings.MotorLoadStopped, true );
         }
         else if( failed.Count > 0 )
         {
            SetSummary( UIStrings.MotorLoadSomeFailed, true );
         }
         else
         {
            SetSummary( rows.Count == 1 ? UIStrings.MotorLoadDoneOne
                                        : string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                                         UIStrings.MotorLoadDoneMany, rows.Count ),
                        false );
         }

         // The stopping flag is cleared so CancelText no longer says it is stopping once the
         // window is done.
         stopping = false;
         SetStage( MotorLoadStage.Done );
      }

      // One motor, loaded at its own pace, and its parts told what happened:
      // the program before the shows.
      //
      // All of what this does, and how long it takes, goes in the log:
      // on a motor that will not have it, the log is the only answer to "where did it get to".
      private async System.Threading.Tasks.Task LoadRow( MotorLoadRow row )
      {
         var clock = Stopwatch.StartNew();

         try
         {
            // The program goes in first, and the shows go on after it and not before.
            if( row.Program.State == MotorLoadPartState.Waiting )
            {
               MotorProgramOutcome sent = await programs.LoadInto( row.Axis, row.ProgramPlan.Name, row.ProgramPlan.Lines,
                                                                     row.Program.SetPercent );

               bool took = sent == MotorProgramOutcome.Saved || sent == MotorProgramOutcome.Sent;

               row.Program.Set( took ? MotorLoadPartState.Done : MotorLoadPartState.Failed,
                                AxisMotorViewModel.OutcomeText( sent ) );

               // Without its program the shows are not loaded, and the row says why.
               if( !took )
               {
                  if( row.Shows.State == MotorLoadPartState.Waiting )
                  {
                     row.Shows.Set( MotorLoadPartState.Failed, UIStrings.MotorLoadShowsNoProgram );
                  }
                  return;
               }

               // The program is what sets the resolution the motor will be at,
               // so the shows wait until the motor says it is at it.
               if( row.Shows.State == MotorLoadPartState.Waiting && !await ResolutionIs( row.Link, row.ProgramPlan.K37,
                                                                                         cancel.Token ) )
               {
                  Log.WarnFormat( "Load motor: {0}'s motor didn't say it was at K37={1} after its program",
                                  row.Name, row.ProgramPlan.K37 );
                  row.Shows.Set( MotorLoadPartState.Failed, UIStrings.MotorLoadShowsNoResolution );
                  return;
               }
            }

            if( row.Shows.State != MotorLoadPartState.Waiting ) return;

            // A stop that comes between the program and the shows sets the shows to Off rather
            // than Failed. IsProblem stays false for a part that was never tried, and the summary
            // reports the stop.
            if( cancel.IsCancellationRequested )
            {
               row.Shows.Set( MotorLoadPartState.Off, UIStrings.MotorLoadNotLoadedStopped );
               return;
            }

            int words   = MotorMemory.WordsNeeded( row.Splines );
            int percent = MotorMemory.Percent( words, row.Room );

            Log.InfoFormat( "Load motor: {0} ({1}), {2} shows, {3} of {4} words ({5} %)",
                            row.Name, row.Axis.SerialNo, row.Splines.Count, words, row.Room, percent );

            MotorShowsOutcome shows =
               await MotorShows.LoadAsync( row.Link, row.Splines, new CallerProgress<int>( row.Shows.SetPercent ),
                                           cancel.Token, 50 );

            row.Shows.Set( shows == MotorShowsOutcome.Sent ? MotorLoadPartState.Done : MotorLoadPartState.Failed,
                           ShowsOutcomeText( shows ) );

            // This records the K37 the motor reports after taking the shows, falling back to 10
            // when it reports none. ResolutionWhyNot compares this value on a later program-only
            // load.
            if( shows == MotorShowsOutcome.Sent )
            {
               // The resolution the motor took the shows at.
               MotorResolution said = row.Link.Resolution;
               row.Axis.ShowsLoadedAt = said != null ? said.K37 : 10;
            }

            Log.InfoFormat( "Load motor: {0}'s shows: {1}{2}", row.Name, shows,
                            shows == MotorShowsOutcome.Sent
                               ? " at K37=" + ( row.Axis.ShowsLoadedAt ?? 10 ) : string.Empty );
         }
         catch( Exception e )
         {
            Log.Error( "Load motor: loading " + row.Name + " failed", e );
            // Only a part still Waiting or Going takes the exception's message. A program already
            // Done keeps its result when the shows throw.
            if( row.Program.State == MotorLoadPartState.Waiting ||
                row.Program.State == MotorLoadPartState.Going )
            {
               row.Program.Set( MotorLoadPartState.Failed, e.Message );
            }
            if( row.Shows.State == MotorLoadPartState.Waiting ||
                row.Shows.State == MotorLoadPartState.Going )
            {
               row.Shows.Set( MotorLoadPartState.Failed, e.Message );
            }
         }
         finally
         {
            Log.InfoFormat( "Load motor: {0} done after {1:0.0} s", row.Name, clock.Elapsed.TotalSeconds );
         }
      }

      private static string ShowsOutcomeText( MotorShowsOutcome outcome )
      {
         switch( outcome )
         {
            case MotorShowsOutcome.Sent:
               return string.Format( System.Globalization.CultureInfo.CurrentCulture,
                                     UIStrings.MotorLoadShowsLoaded,
                                     DateTime.Now.ToString( "t", System.Globalization.CultureInfo.CurrentCulture ) );

            case MotorShowsOutcome.Refused:
               return UIStrings.MotorLoadShowsRefused;

            case MotorShowsOutcome.NotSent:
               return UIStrings.MotorLoadShowsNotSent;

            case MotorShowsOutcome.Lost:
               return UIStrings.MotorLoadShowsLost;

            case MotorShowsOutcome.Cancelled:
               return UIStrings.MotorLoadShowsStopped;

            // Any other outcome is shown as not connected.
            default:
               return UIStrings.MotorProgramNotConnected;
         }
      }

      // MARK: - State of the window ---------------------------------------------------

      private bool CanCancel() { return !stopping && stage != MotorLoadStage.Done; }

      private void Cancel()
      {
         // Choosing, closing the window is all there is to do;
         // loading, it stops the load.
         if( stage == MotorLoadStage.Choosing )
         {
            Close();
            return;
         }

         // Cancellation is requested once. CanCancel turns false while stopping, so repeated
         // clicks do nothing.
         if( stage != MotorLoadStage.Loading || stopping ) return;

         stopping = true;
         Log.Info( "Load motors: stopped" );
         cancel.Cancel();

         RaisePropertyChanged( "CancelText" );
         CancelCommand.RaiseCanExecuteChanged();
      }

      // Closing the window while it is still loading stops the load instead.
      public bool MayClose()
      {
         // While loading, closing the window requests a stop and the window stays open. It can
         // close once the stage reaches Done.
         if( stage != MotorLoadStage.Loading ) return true;

         Cancel();
         return false;
      }

      private void Close()
      {
         EventHandler handler = CloseRequested;
         if( handler != null ) handler( this, EventArgs.Empty );
      }

      private void SetStage( MotorLoadStage next )
      {
         stage = next;

         RaisePropertyChanged( "Stage" );
         RaisePropertyChanged( "IsChoosing" );
         RaisePropertyChanged( "IsLoading" );
         RaisePropertyChanged( "IsDone" );
         RaisePropertyChanged( "CancelText" );
         RaisePropertyChanged( "WhyNot" );
         RaisePropertyChanged( "HasWhyNot" );

         LoadCommand.RaiseCanExecuteChanged();
         CancelCommand.RaiseCanExecuteChanged();
      }

      private void SetSummary( string text, bool problem )
      {
         summary          = text;
         summaryIsProblem = problem;

         RaisePropertyChanged( "Summary" );
         RaisePropertyChanged( "SummaryIsProblem" );
      }
   }
}
