// Stands in for the Android part of Microsoft.Maui.LifecycleEvents, which the MAUI package holds
// only in its Android build. ConfigureLifecycleEvents, ILifecycleBuilder and
// ILifecycleEventService are the real package's. The host raises an event as the phone's host does:
//   app.Services.GetRequiredService<ILifecycleEventService>()
//       .InvokeEvents<AndroidLifecycle.OnDestroy>(nameof(AndroidLifecycle.OnDestroy), del => del(activity));
namespace Microsoft.Maui.LifecycleEvents;

public static class AndroidLifecycle
{
    public delegate void OnDestroy(global::Android.App.Activity activity);
}

public interface IAndroidLifecycleBuilder : ILifecycleBuilder
{
}

public static class AndroidLifecycleExtensions
{
    public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
    {
        ArgumentNullException.ThrowIfNull(builder);
        configureDelegate?.Invoke(new AndroidLifecycleBuilder(builder));
        return builder;
    }

    sealed class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
    {
        public void AddEvent<TDelegate>(string eventName, TDelegate action)
            where TDelegate : Delegate
            => builder.AddEvent(eventName, action);
    }
}

public static class AndroidLifecycleBuilderExtensions
{
    /// <summary>
    /// Registers the handler under the event name "OnDestroy".
    /// </summary>
    public static IAndroidLifecycleBuilder OnDestroy(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnDestroy del)
    {
        ArgumentNullException.ThrowIfNull(lifecycle);
        lifecycle.AddEvent(nameof(AndroidLifecycle.OnDestroy), del);
        return lifecycle;
    }
}
