/*
 * Runs the main window: it restores and saves its own placement, and opens a project file named on
 * the command line once the window has first rendered. It also opens and closes two owned windows
 * when properties change: a video pop-out follows IsPoppedOut on the media service, and a model
 * window follows IsOpen on the model view model. Each owned window's Closed handler clears its
 * field and sets that flag back to false, so the flag and the window stay in step. Closing first
 * asks about unsaved changes; only if the close goes ahead are placements saved, handlers
 * detached, owned windows closed and clean-up run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Diagnostics;
using System.Windows.Interop;
using System.Windows.Media;
using CyreNia.Behaviour;
using CyreNia.Helpers;
using CyreNia.Properties;
using CyreNia.Push;
using CyreNia.Services;
using CyreNia.View;
using CyreNia.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using IO = System.IO;
using log4net;

namespace CyreNia
{
  public partial class ApplicationWindow : Window
  {
    private readonly IMediaService mediaService;
    /// <summary>
    /// Non-null only while a pop-out window is shown; VideoPopout_Closed sets it back to null.
    /// </summary>
    private VideoPopoutWindow videoPopout;
    /// <summary>
    /// Kept in memory only, so it is null until the first pop-out closes, and that first pop-out
    /// opens where it opens by default.
    /// </summary>
    private Nullable<Rect> videoPopoutBounds;
    /// <summary>
    /// Only Normal or Maximized; a minimized pop-out is stored as Normal.
    /// </summary>
    private WindowState videoPopoutState;
    private readonly ModelViewModel modelViewModel;
    /// <summary>
    /// Null whenever no model window is open; ModelWindow_Closed clears it.
    /// </summary>
    private ModelWindow modelWindow;
    // The project named on the command line, opened once the splash has gone so that a refusal shows above it
    private string commandLineProject;
    private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationWindow));

    public ApplicationWindow()
    {
      InitializeComponent();
      // Placed after InitializeComponent, which creates ConnectionsGrid.
      new ConnectionsGridDragAndDropBehavior().Attach(ConnectionsGrid);
      StartupSplash.Say(Localization.UIStrings.SplashOpeningWindow);

      ContentRendered += (s, e) => StartupSplash.Close(new WindowInteropHelper(this).Handle);
      // This handler removes itself, so the command-line project opens only once.
      ContentRendered += ApplicationWindow_ContentRendered;
      // Runs before the window is shown, so the Manual startup location and bounds take effect.
      RestorePlacement();
      // Deferred to Loaded, when the presentation source and ActualWidth/ActualHeight can be read.
      Loaded += (s, e) => LogDisplay();

      mediaService = ServiceLocator.Current.GetInstance<IMediaService>();
      mediaService.PropertyChanged += MediaService_PropertyChanged;

      modelViewModel = ServiceLocator.Current.GetInstance<ModelViewModel>();
      modelViewModel.PropertyChanged += ModelViewModel_PropertyChanged;

      // The snackbar gets the dialog queue only when the registered service is the concrete
      // DialogService.
      var dialogService = ServiceLocator.Current.GetInstance<IDialogService>() as DialogService;
      if (dialogService != null) MessageSnackbar.MessageQueue = dialogService.MessageQueue;

      // Confirm Project closing, if there are unsaved changes
      Closing += (s, e) =>
      {
        var watch = Stopwatch.StartNew();
        var viewModel = DataContext as ApplicationViewModel;
        if (viewModel != null)
          if (!viewModel.ConfirmClose())
          {
            // A refused close returns before the steps below, so nothing is saved or torn down and
            // the owned windows stay open.
            e.Cancel = true;
            return;
          }
        // The watch times only the unsaved-changes check, including any time spent on the
        // question.
        watch.Stop();

        var times = new StepTimes();
        times.Time("placement", SavePlacement);
        // Detached before the pop-out closes, so the reset of IsPoppedOut in VideoPopout_Closed
        // does not call back into this window.
        mediaService.PropertyChanged -= MediaService_PropertyChanged;
        times.Time("video", CloseVideoPopout);
        modelViewModel.PropertyChanged -= ModelViewModel_PropertyChanged;
        times.Time("Model window", CloseModelWindow);
        // Runs after both owned windows have closed and their handlers have been detached.
        times.Time("clean-up", ViewModelLocator.Cleanup);
        Log.Info("Close: the window stayed " + times.Text
                  + ", after the unsaved changes check (" + watch.ElapsedMilliseconds + " ms, any question included)");
      };

      // Handle application command-line
      foreach (var commandLineArg in Environment.GetCommandLineArgs())
      {
        // Environment.GetCommandLineArgs puts the program's own path first, and that path is
        // checked like every other argument.
        IO.FileInfo projectFileInfo;
        try
        {
          // The FileInfo constructor throws on malformed paths; each catch below skips such an
          // argument without ending the search.
          projectFileInfo = new IO.FileInfo(commandLineArg);
        }
        catch (ArgumentException)
        {
          //the file name contains invalid characters or just white spaces
          continue;
        }
        catch (IO.PathTooLongException)
        {
          continue;
        }
        catch (NotSupportedException)
        {
          continue;
        }

        // Only an existing file whose extension matches, ignoring case, counts, and the first
        // match ends the loop.
        if (projectFileInfo.Exists && string.Equals(projectFileInfo.Extension, Properties.Resources.Application_Ext, StringComparison.OrdinalIgnoreCase))
        {
          StartupSplash.Say(string.Format(Localization.UIStrings.SplashOpeningProject, IO.Path.GetFileNameWithoutExtension(projectFileInfo.Name)));
          // The path is only stored here; ApplicationWindow_ContentRendered opens it once the
          // window has rendered.
          commandLineProject = projectFileInfo.FullName;
          break;
        }
      }
    }

    private void ApplicationWindow_ContentRendered(object sender, EventArgs e)
    {
      ContentRendered -= ApplicationWindow_ContentRendered;

      // the window is up now and the splash closed, so let the view model know
      var viewModel = DataContext as ApplicationViewModel;
      // The project is opened before WindowShown is called.
      if (viewModel != null && commandLineProject != null) viewModel.ProjectOpenFile(commandLineProject);
      if (viewModel != null) viewModel.WindowShown();

      try
      {
        // start listening for pushed updates
        SimpleIoc.Default.GetInstance<PushService>().Start();
        AppPushHost.NoteExe();
      }
      catch (Exception exception)
      {
        // A failure to start is logged and swallowed, so the window stays usable without pushed
        // updates.
        Log.Warn("Push: couldn't start listening", exception);
      }
    }

    // What the display and the window are like at start-up
    private void LogDisplay()
    {
      try
      {
        // M11 is the horizontal device scale; at 144 DPI it is 1.5, which is logged as 150%.
        // Without a presentation source the scale falls back to 1.0.
        var pixelScale = PresentationSource.FromVisual(this) is { CompositionTarget: { } target }
                           ? target.TransformToDevice.M11
                           : 1.0;
        // The render tier sits in the high word of RenderCapability.Tier, hence the shift. The
        // screen size is in device-independent units, so 1280 × 1.5 logs 1920 px; the window size
        // is logged unscaled.
        Log.InfoFormat("Display: render tier {0}, scale {1:0}%, primary screen {2:0} x {3:0} px, window {4:0} x {5:0}",
                       RenderCapability.Tier >> 16, pixelScale * 100,
                       SystemParameters.PrimaryScreenWidth * pixelScale, SystemParameters.PrimaryScreenHeight * pixelScale,
                       ActualWidth, ActualHeight);
      }
      catch (Exception exception)
      {
        Log.Warn("Display: couldn't be read", exception);
      }
    }

    // Accepting files dragged onto the window
    private void Window_DragOver(object sender, DragEventArgs e)
    {
      // Drags that FileDrops.Carries rejects are left unhandled and keep their default effect.
      if (!FileDrops.Carries(e.Data)) return;
      e.Effects = FileDrops.Effect(e.Data);
      e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
      if (!FileDrops.Carries(e.Data)) return;
      FileDrops.Take(e.Data, null, null, Dispatcher);
      e.Handled = true;
    }

    private void RestorePlacement()
    {
      Settings settings = Settings.Default;

      // Ignore the stored placement if it doesn't fit on the current monitors any more
      var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                   SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
      // When the stored bounds fail the check, the window keeps its XAML startup location and
      // size.
      if (!WindowPlacement.CanRestore(settings.WindowLeft, settings.WindowTop,
                                      settings.WindowWidth, settings.WindowHeight, virtualScreen)) return;

      WindowStartupLocation = WindowStartupLocation.Manual;
      Left = settings.WindowLeft;
      Top = settings.WindowTop;
      Width = settings.WindowWidth;
      Height = settings.WindowHeight;
      // Maximizing after the normal bounds are set means un-maximizing returns to the saved
      // bounds.
      if (settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void SavePlacement()
    {
      // Save where the window restores to, not its maximized bounds
      Rect bounds = WindowPlacement.NormalBounds(WindowState, new Rect(Left, Top, ActualWidth, ActualHeight), RestoreBounds);
      // An empty result leaves the previously saved placement untouched.
      if (bounds.IsEmpty) return;

      Settings settings = Settings.Default;
      settings.WindowLeft = bounds.Left;
      settings.WindowTop = bounds.Top;
      settings.WindowWidth = bounds.Width;
      settings.WindowHeight = bounds.Height;
      settings.WindowMaximized = WindowState == WindowState.Maximized;
      settings.Save();
    }

    private void MediaService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(IMediaService.IsPoppedOut)) return;

      if (mediaService.IsPoppedOut)
      {
        // A repeated true while a pop-out is already shown is ignored.
        if (videoPopout != null) return;
        videoPopout = new VideoPopoutWindow { Owner = this };
        // Placed before Show, so the pop-out opens in its old place.
        RestoreVideoPopoutPlacement(videoPopout);
        videoPopout.Closing += VideoPopout_Closing;
        videoPopout.Closed += VideoPopout_Closed;
        videoPopout.Show();
      }
      else
        CloseVideoPopout();
    }

    // Where (and how) the pop-out had been, so it comes back the same way next time Video is shown that way
    private void VideoPopout_Closing(object sender, CancelEventArgs e)
    {
      // When the pop-out is not Normal, RestoreBounds gives the bounds it would return to.
      Rect bounds = videoPopout.WindowState == WindowState.Normal
                      ? new Rect(videoPopout.Left, videoPopout.Top, videoPopout.ActualWidth, videoPopout.ActualHeight)
                      : videoPopout.RestoreBounds;
      // An empty rectangle keeps the last good bounds.
      if (!bounds.IsEmpty) videoPopoutBounds = bounds;
      videoPopoutState = videoPopout.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
    }

    // Only if its place is still on one of the screens
    private void RestoreVideoPopoutPlacement(Window popout)
    {
      if (!videoPopoutBounds.HasValue) return;

      Rect saved = videoPopoutBounds.Value;
      Rect virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
      // Overlapping the virtual screen at all is enough. A pop-out saved at x = -500 with width
      // 800 still reaches x = 300 on a screen starting at 0, so it is restored.
      if (!virtualScreen.IntersectsWith(saved)) return;

      popout.WindowStartupLocation = WindowStartupLocation.Manual;
      popout.Left = saved.Left;
      popout.Top = saved.Top;
      popout.Width = saved.Width;
      popout.Height = saved.Height;
      popout.WindowState = videoPopoutState;
    }

    private void VideoPopout_Closed(object sender, EventArgs e)
    {
      videoPopout.Closing -= VideoPopout_Closing;
      videoPopout.Closed -= VideoPopout_Closed;
      videoPopout = null;
      // This keeps the service in step when the user closes the pop-out directly. The resulting
      // change reaches CloseVideoPopout with a null field, which does nothing.
      mediaService.IsPoppedOut = false;
    }

    private void CloseVideoPopout()
    {
      if (videoPopout != null)
        videoPopout.Close();
    }

    private void ModelViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(ModelViewModel.IsOpen)) return;

      if (modelViewModel.IsOpen)
      {
        if (modelWindow != null)
        {
          // An existing model window is brought forward instead of a second one being opened.
          modelWindow.Activate();
        }
        else
        {
          modelWindow = new ModelWindow { Owner = this, DataContext = modelViewModel };
          PlaceModelWindow(modelWindow);
          modelWindow.Closing += ModelWindow_Closing;
          modelWindow.Closed += ModelWindow_Closed;
          modelWindow.Show();
        }
      }
      else
        CloseModelWindow();
    }

    // Where (and how) it had been left last time - but only while that's still on the current monitors;
    // otherwise it opens over the main window, at its size
    private void PlaceModelWindow(Window window)
    {
      Settings settings = Settings.Default;
      var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                   SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

      // Set in both branches, since both give explicit bounds.
      window.WindowStartupLocation = WindowStartupLocation.Manual;
      if (WindowPlacement.CanRestore(settings.ModelWindowLeft, settings.ModelWindowTop,
                                     settings.ModelWindowWidth, settings.ModelWindowHeight, virtualScreen))
      {
        window.Left = settings.ModelWindowLeft;
        window.Top = settings.ModelWindowTop;
        window.Width = settings.ModelWindowWidth;
        window.Height = settings.ModelWindowHeight;
        if (settings.ModelWindowMaximized) window.WindowState = WindowState.Maximized;
      }
      else
      {
        // Falls back to the main window's normal bounds, raised to the model window's minimums: a
        // 600-wide main window with MinWidth 800 gives 800.
        Rect bounds = WindowPlacement.NormalBounds(WindowState, new Rect(Left, Top, ActualWidth, ActualHeight), RestoreBounds);
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = Math.Max(window.MinWidth, bounds.Width);
        window.Height = Math.Max(window.MinHeight, bounds.Height);
        // The model window is maximized only when the main window is maximized.
        if (WindowState == WindowState.Maximized) window.WindowState = WindowState.Maximized;
      }
    }

    private void ModelWindow_Closing(object sender, CancelEventArgs e)
    {
      // Unlike the pop-out's placement, this one is written to Settings and so lasts across runs.
      Rect bounds = WindowPlacement.NormalBounds(modelWindow.WindowState,
                                                 new Rect(modelWindow.Left, modelWindow.Top, modelWindow.ActualWidth, modelWindow.ActualHeight),
                                                 modelWindow.RestoreBounds);
      if (bounds.IsEmpty) return;

      Settings settings = Settings.Default;
      settings.ModelWindowLeft = bounds.Left;
      settings.ModelWindowTop = bounds.Top;
      settings.ModelWindowWidth = bounds.Width;
      settings.ModelWindowHeight = bounds.Height;
      settings.ModelWindowMaximized = modelWindow.WindowState == WindowState.Maximized;
      settings.Save();
    }

    private void ModelWindow_Closed(object sender, EventArgs e)
    {
      modelWindow.Closing -= ModelWindow_Closing;
      modelWindow.Closed -= ModelWindow_Closed;
      modelWindow = null;
      // Setting IsOpen to false reaches CloseModelWindow with a null field, so nothing closes
      // twice.
      modelViewModel.IsOpen = false;
    }

    private void CloseModelWindow()
    {
      if (modelWindow != null)
        modelWindow.Close();
    }
  }
}
