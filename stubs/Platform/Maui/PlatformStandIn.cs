// Stands in for what a phone's MAUI host supplies to views: a dispatcher for every thread and,
// through each view's handler, a MauiContext whose services hold the animation manager. Without
// them Animation.Commit(...) throws (no dispatcher) or throws ArgumentException (no animation
// manager, which TextColorTo turns into a false result).
//
// Use, in a host or test:
//   PlatformStandIn.UseDispatcher();                  // once, before views are used
//   var entry = PlatformStandIn.AttachHandler(new Entry());
//   await entry.TextColorTo(Colors.Green);            // animates and ends true
namespace Microsoft.Maui.Controls;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

public static class PlatformStandIn
{
    static readonly Lazy<IMauiContext> SharedContext = new(() => new MauiContext(
        new ServiceCollection()
            .AddSingleton<IAnimationManager>(_ => new AnimationManager(new Ticker()))
            .BuildServiceProvider()));

    /// <summary>
    /// The context every stand-in handler carries: its services hold one IAnimationManager, a
    /// real AnimationManager driven by a real Ticker (a timer on the thread pool).
    /// </summary>
    public static IMauiContext MauiContext => SharedContext.Value;

    /// <summary>
    /// Makes the stand-in dispatcher MAUI's dispatcher for every thread
    /// (DispatcherProvider.SetCurrent). Calling it again changes nothing.
    /// </summary>
    public static void UseDispatcher()
    {
        if (DispatcherProvider.Current is not StandInDispatcherProvider)
        {
            DispatcherProvider.SetCurrent(new StandInDispatcherProvider());
        }
    }

    /// <summary>
    /// Gives the view (Entry, SearchBar, TimePicker, ...) a handler whose MauiContext holds the
    /// animation manager, so animations committed on it run to their end. Sets the dispatcher
    /// too. Returns the same view.
    /// </summary>
    public static TView AttachHandler<TView>(TView view)
        where TView : VisualElement
    {
        ArgumentNullException.ThrowIfNull(view);
        UseDispatcher();
        if (view.Handler is not StandInViewHandler)
        {
            var handler = new StandInViewHandler();
            handler.SetMauiContext(MauiContext);
            view.Handler = handler;
        }

        return view;
    }

    /// <summary>
    /// A handler with no platform view behind it and no property mapping: it only carries the
    /// MauiContext.
    /// </summary>
    sealed class StandInViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, StandInViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }
}

/// <summary>
/// Answers the one stand-in dispatcher for every thread, since no thread here is a UI thread.
/// </summary>
public sealed class StandInDispatcherProvider : IDispatcherProvider
{
    static readonly StandInDispatcher Dispatcher = new();

    public IDispatcher GetForCurrentThread() => Dispatcher;
}

/// <summary>
/// No dispatch is ever required: Dispatch runs the action at once on the caller's thread, as
/// MainThread.BeginInvokeOnMainThread does here. Delayed actions and timers run on the thread pool.
/// </summary>
public sealed class StandInDispatcher : IDispatcher
{
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Task.Delay(delay).ContinueWith(_ => action(), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new StandInDispatcherTimer();
}

/// <summary>
/// A dispatcher timer on System.Threading.Timer; Tick is raised on the thread pool.
/// </summary>
public sealed class StandInDispatcherTimer : IDispatcherTimer
{
    // Running timers are kept here so that one the caller no longer holds still ticks, as on a phone.
    static readonly HashSet<StandInDispatcherTimer> Running = [];

    readonly object gate = new();
    Timer? timer;
    object? currentRun;

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning
    {
        get
        {
            lock (gate)
            {
                return timer is not null;
            }
        }
    }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (gate)
        {
            if (timer is not null)
            {
                return;
            }

            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            currentRun = new object();
            timer = new Timer(OnTick, currentRun, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }

        lock (Running)
        {
            Running.Add(this);
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            currentRun = null;
        }

        lock (Running)
        {
            Running.Remove(this);
        }
    }

    void OnTick(object? run)
    {
        lock (gate)
        {
            // A tick of a run that Stop has already ended is dropped.
            if (run != currentRun)
            {
                return;
            }
        }

        if (!IsRepeating)
        {
            Stop();
        }

        Tick?.Invoke(this, EventArgs.Empty);
    }
}
