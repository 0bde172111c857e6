/*
 * Sets up the application's dependency container and exposes its view models and services to
 * callers. The static constructor points the common service locator at the SimpleIoc default
 * container and registers every service and view model, some with hand-written factories.
 * Instances are created lazily on first request, and the property getters fetch them through the
 * locator. At shutdown, Cleanup stops or cleans the created objects in a fixed order, logs the
 * timings of each step, and then removes all registrations.
 */
using System.Diagnostics.CodeAnalysis;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using CyreNia.Push;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
  /// <summary>
  /// This class contains static references to all the view models in the
  /// application and provides an entry point for the bindings.
  /// </summary>
  public class ViewModelLocator
  {
    /// <summary>
    /// Logger assigned in the static constructor and used by Cleanup to record how long each
    /// clean-up step took.
    /// </summary>
    private static readonly log4net.ILog Log;

    /// <summary>
    /// Runs once, before the class is first used, so the registrations exist before any getter or
    /// static method touches the container.
    /// </summary>
    static ViewModelLocator()
    {
      Log = log4net.LogManager.GetLogger(typeof(ViewModelLocator));
      // Makes ServiceLocator.Current resolve from SimpleIoc.Default; every property getter below
      // depends on this line having run.
      ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

      SimpleIoc.Default.Register<IDataService, DataService>();
      SimpleIoc.Default.Register<IMediaService, MediaService>();
      SimpleIoc.Default.Register<IDialogService, DialogService>();
      SimpleIoc.Default.Register<IConnectionService, ConnectionService>();
      SimpleIoc.Default.Register<ISerializerService, DataContractSerializationService>();
      SimpleIoc.Default.Register<LivePathFeed>();
      SimpleIoc.Default.Register<IMotorFollowService, MotorFollowService>();
      // The factory resolves IDialogService from the container when UpdateService is first
      // requested, not at registration time.
      SimpleIoc.Default.Register<UpdateService>(() => new UpdateService(SimpleIoc.Default.GetInstance<IDialogService>()));
      // The factory builds the push service around a new AppPushHost; SimpleIoc keeps the default
      // instance, so this runs once unless the type is unregistered.
      SimpleIoc.Default.Register<PushService>(() =>
      {
        var service = new PushService(new AppPushHost());
        return service;
      });

      // View models registered without a factory get their constructor arguments resolved by
      // SimpleIoc from the registrations above.
      SimpleIoc.Default.Register<ApplicationViewModel>();
      SimpleIoc.Default.Register<MainViewModel>();
      SimpleIoc.Default.Register<CreateChart>();
      SimpleIoc.Default.Register<TestViewModel>();
      SimpleIoc.Default.Register<ConnectionsViewModel>();
      SimpleIoc.Default.Register<AxesViewModel>();
      SimpleIoc.Default.Register<ShowsViewModel>();
      SimpleIoc.Default.Register<CreateChartManager>();
      SimpleIoc.Default.Register<VideoPlayerViewModel>();

      // PathViewModel needs an explicit factory because its argument list, including a null fifth
      // argument and CreateChartManager passed twice, is built by hand.
      SimpleIoc.Default.Register<PathViewModel>(
        () => new PathViewModel(
          SimpleIoc.Default.GetInstance<IDataService>(),
          SimpleIoc.Default.GetInstance<IDialogService>(),
          SimpleIoc.Default.GetInstance<CreateChartManager>(),
          SimpleIoc.Default.GetInstance<LivePathFeed>(),
          null,
          SimpleIoc.Default.GetInstance<CreateChartManager>()));

      // TimelineViewModel shares the same IDataService, IDialogService and CreateChartManager
      // instances as the other view models.
      SimpleIoc.Default.Register<TimelineViewModel>(
        () => new TimelineViewModel(
          SimpleIoc.Default.GetInstance<IDataService>(),
          SimpleIoc.Default.GetInstance<IDialogService>(),
          SimpleIoc.Default.GetInstance<CreateChartManager>()));

      // Sensor model viewer. The file name is taken from
      // ApplicationViewModel only once that has been created.
      SimpleIoc.Default.Register<ModelViewModel>(
        () => new ModelViewModel(
          SimpleIoc.Default.GetInstance<IDataService>(),
          SimpleIoc.Default.GetInstance<IDialogService>(),
          SimpleIoc.Default.GetInstance<CreateChartManager>(),
          SimpleIoc.Default.GetInstance<LivePathFeed>(),
          SimpleIoc.Default.GetInstance<PathViewModel>(),
          () =>
            SimpleIoc.Default.ContainsCreated<ApplicationViewModel>()
              ? SimpleIoc.Default.GetInstance<ApplicationViewModel>().FileName ?? ""
              : ""));

      // LiveUpdateViewModel receives the motor-follow service, which Cleanup later stops before
      // the view model itself is cleaned.
      SimpleIoc.Default.Register<LiveUpdateViewModel>(() =>
        new LiveUpdateViewModel(
          SimpleIoc.Default.GetInstance<IDataService>(),
          SimpleIoc.Default.GetInstance<IDialogService>(),
          SimpleIoc.Default.GetInstance<CreateChartManager>(),
          SimpleIoc.Default.GetInstance<IMotorFollowService>()));

      // ShowPlayer is given the media service; Cleanup cleans ShowPlayer before it cleans
      // IMediaService.
      SimpleIoc.Default.Register<ShowPlayer>(() =>
        new ShowPlayer(
          SimpleIoc.Default.GetInstance<IDataService>(),
          SimpleIoc.Default.GetInstance<IDialogService>(),
          SimpleIoc.Default.GetInstance<CreateChartManager>(),
          SimpleIoc.Default.GetInstance<IMediaService>()));
    }

    /// <summary>
    /// Each getter asks the locator on every call; the container returns the same instance each
    /// time, creating it on the first request.
    /// </summary>
    public ApplicationViewModel ApplicationViewModel
    {
      get { return ServiceLocator.Current.GetInstance<ApplicationViewModel>(); }
    }

    public MainViewModel MainViewModel
    {
      get { return ServiceLocator.Current.GetInstance<MainViewModel>(); }
    }

    public ConnectionsViewModel ConnectionsViewModel
    {
      get { return ServiceLocator.Current.GetInstance<ConnectionsViewModel>(); }
    }

    public TestViewModel TestViewModel
    {
      get { return ServiceLocator.Current.GetInstance<TestViewModel>(); }
    }

    public IDataService DataService
    {
      get { return ServiceLocator.Current.GetInstance<IDataService>(); }
    }

    public IConnectionService ConnectionService
    {
      get { return ServiceLocator.Current.GetInstance<IConnectionService>(); }
    }

    public AxesViewModel AxesViewModel
    {
      get { return ServiceLocator.Current.GetInstance<AxesViewModel>(); }
    }

    public ShowsViewModel ShowsViewModel
    {
      get { return ServiceLocator.Current.GetInstance<ShowsViewModel>(); }
    }

    public VideoPlayerViewModel VideoPlayerViewModel
    {
      get { return ServiceLocator.Current.GetInstance<VideoPlayerViewModel>(); }
    }

    public PathViewModel PathViewModel
    {
      get { return ServiceLocator.Current.GetInstance<PathViewModel>(); }
    }

    public TimelineViewModel TimelineViewModel
    {
      get { return ServiceLocator.Current.GetInstance<TimelineViewModel>(); }
    }

    public ModelViewModel ModelViewModel
    {
      get { return ServiceLocator.Current.GetInstance<ModelViewModel>(); }
    }

    public LiveUpdateViewModel LiveUpdateViewModel
    {
      get { return ServiceLocator.Current.GetInstance<LiveUpdateViewModel>(); }
    }

    public ShowPlayer ShowPlayer
    {
      get { return ServiceLocator.Current.GetInstance<ShowPlayer>(); }
    }

    public UpdateService UpdateService
    {
      get { return ServiceLocator.Current.GetInstance<UpdateService>(); }
    }

    /// <summary>
    /// Reports whether a type has a registration, not whether an instance of it has been created;
    /// after Cleanup it returns false for the types unregistered there.
    /// </summary>
    public static bool IsRegistered<T>()
    {
      return SimpleIoc.Default.IsRegistered<T>();
    }

    /// <summary>
    /// Shuts down in stages: background services are stopped first, then the connection service,
    /// then the view models, the chart manager and the media service, and finally every
    /// registration is removed.
    /// </summary>
    public static void Cleanup()
    {
      // Each step runs through StepTimes under a name so its duration can be reported in one log
      // line.
      StepTimes steps = new StepTimes();

      // Guarded steps run only if an instance already exists, so shutdown does not build an object
      // just to clean it; for example, an unopened ModelViewModel would otherwise also pull in a
      // new PathViewModel.
      if (SimpleIoc.Default.ContainsCreated<PushService>())
      {
        steps.Time("PushService", () => SimpleIoc.Default.GetInstance<PushService>().Stop());
      }

      if (SimpleIoc.Default.ContainsCreated<IMotorFollowService>())
      {
        steps.Time("MotorFollowService", () => SimpleIoc.Default.GetInstance<IMotorFollowService>().Stop());
      }

      if (SimpleIoc.Default.ContainsCreated<IConnectionService>())
      {
        steps.Time("ConnectionService", () => SimpleIoc.Default.GetInstance<IConnectionService>().Cleanup());
      }

      // These steps are unguarded, and GetInstance creates the instance first if none exists yet.
      steps.Time("ApplicationViewModel", () => SimpleIoc.Default.GetInstance<ApplicationViewModel>().Cleanup());
      steps.Time("MainViewModel", () => SimpleIoc.Default.GetInstance<MainViewModel>().Cleanup());
      steps.Time("TestViewModel", () => SimpleIoc.Default.GetInstance<TestViewModel>().Cleanup());
      steps.Time("AxesViewModel", () => SimpleIoc.Default.GetInstance<AxesViewModel>().Cleanup());
      if (SimpleIoc.Default.ContainsCreated<PathViewModel>())
      {
        steps.Time("PathViewModel", () => SimpleIoc.Default.GetInstance<PathViewModel>().Cleanup());
      }

      if (SimpleIoc.Default.ContainsCreated<ModelViewModel>())
      {
        steps.Time("ModelViewModel", () => SimpleIoc.Default.GetInstance<ModelViewModel>().Cleanup());
      }

      if (SimpleIoc.Default.ContainsCreated<LiveUpdateViewModel>())
      {
        steps.Time("LiveUpdateViewModel", () => SimpleIoc.Default.GetInstance<LiveUpdateViewModel>().Cleanup());
      }

      if (SimpleIoc.Default.ContainsCreated<ShowPlayer>())
      {
        steps.Time("ShowPlayer", () => SimpleIoc.Default.GetInstance<ShowPlayer>().Cleanup());
      }

      // CreateChartManager is cleaned after the view models that were given it, and before
      // TimelineViewModel, which also holds it.
      steps.Time("CreateChartManager", () => SimpleIoc.Default.GetInstance<CreateChartManager>().Cleanup());

      if (SimpleIoc.Default.ContainsCreated<TimelineViewModel>())
      {
        steps.Time("TimelineViewModel", () => SimpleIoc.Default.GetInstance<TimelineViewModel>().Cleanup());
      }

      steps.Time("ConnectionsViewModel", () => SimpleIoc.Default.GetInstance<ConnectionsViewModel>().Cleanup());
      steps.Time("ShowsViewModel", () => SimpleIoc.Default.GetInstance<ShowsViewModel>().Cleanup());
      steps.Time("VideoPlayerViewModel", () => SimpleIoc.Default.GetInstance<VideoPlayerViewModel>().Cleanup());

      steps.Time("MediaService", () => SimpleIoc.Default.GetInstance<IMediaService>().Cleanup());

      // Logged only after every timed step has run, so the text covers all of them.
      Log.Info("Close: clean-up " + steps.Text);

      // Registrations are removed only after all clean-up calls, since those calls resolve
      // instances from the container; view models go first, then the services they were built
      // from.
      SimpleIoc.Default.Unregister<VideoPlayerViewModel>();
      SimpleIoc.Default.Unregister<ShowsViewModel>();
      SimpleIoc.Default.Unregister<ConnectionsViewModel>();
      SimpleIoc.Default.Unregister<TimelineViewModel>();
      SimpleIoc.Default.Unregister<PathViewModel>();
      SimpleIoc.Default.Unregister<ModelViewModel>();
      SimpleIoc.Default.Unregister<LiveUpdateViewModel>();
      SimpleIoc.Default.Unregister<ShowPlayer>();
      SimpleIoc.Default.Unregister<CreateChartManager>();
      SimpleIoc.Default.Unregister<AxesViewModel>();
      SimpleIoc.Default.Unregister<TestViewModel>();
      SimpleIoc.Default.Unregister<MainViewModel>();
      SimpleIoc.Default.Unregister<ApplicationViewModel>();
      SimpleIoc.Default.Unregister<UpdateService>();
      SimpleIoc.Default.Unregister<PushService>();
      SimpleIoc.Default.Unregister<LivePathFeed>();
      // Interface registrations are removed by the interface type they were registered under, not
      // by the concrete class.
      SimpleIoc.Default.Unregister<IMotorFollowService>();
      SimpleIoc.Default.Unregister<ISerializerService>();
      SimpleIoc.Default.Unregister<IDialogService>();
      SimpleIoc.Default.Unregister<IMediaService>();
      SimpleIoc.Default.Unregister<IDataService>();
      SimpleIoc.Default.Unregister<IConnectionService>();
    }
  }
}
