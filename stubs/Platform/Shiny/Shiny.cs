// Stands in for the core of the Shiny library (Shiny.Core, Shiny.Hosting.Maui), which no package
// registry reachable here serves. Only what the app calls: UseShiny, AccessState and DisposedBy.
using System.Reactive.Disposables;
using Microsoft.Maui.Hosting;

namespace Shiny;

/// <summary>State of a platform feature (here: the Bluetooth adapter) as Shiny reports it.</summary>
public enum AccessState
{
    Unknown = 0,
    Disabled = 1,
    Available = 2,
    /// <summary>The user has not granted the permissions the feature needs.</summary>
    Denied = 3
}

public static class ShinyExtensions
{
    /// <summary>
    /// Shiny's host hook. On a phone it wires Shiny's platform services into MAUI; the simulated
    /// Bluetooth needs nothing wired, so the builder comes back as it was.
    /// </summary>
    public static MauiAppBuilder UseShiny(this MauiAppBuilder builder) => builder;

    /// <summary>Adds the disposable to the composite and hands the disposable back.</summary>
    public static T DisposedBy<T>(this T disposable, CompositeDisposable composite) where T : IDisposable
    {
        composite.Add(disposable);
        return disposable;
    }
}
