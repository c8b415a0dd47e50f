// Stands in for Microsoft.Maui.ApplicationModel.MainThread (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0.
namespace Microsoft.Maui.ApplicationModel;

public static class MainThread
{
    /// <summary>
    /// There is no UI thread here, so the action runs at once, synchronously, on the caller's
    /// thread (a phone would queue it to its UI thread and return). An exception from the action
    /// therefore reaches the caller.
    /// </summary>
    public static void BeginInvokeOnMainThread(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        action();
    }

    /// <summary>Runs the action at once on the caller's thread, as above, and gives a completed task.</summary>
    public static Task InvokeOnMainThreadAsync(Action action)
    {
        BeginInvokeOnMainThread(action);
        return Task.CompletedTask;
    }
}
