/*
 * Holds app-wide cancellation state: one shared token source and one composite of disposables,
 * both public so other code can register work. CancelAll cancels and disposes them, then replaces
 * each with a fresh instance so later work starts uncancelled.
 */
namespace WelvaNia.Services.Public;

using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using Serilog;

public static class CancelationService
{
    public static Action? BackButtonPressed { get; set; }

    [SuppressMessage("Code Quality", "IDE0052", Justification = "Necessary for Web Debug Console")]
    public static CancellationTokenSource CancellationTokenSource = new();

    [SuppressMessage("Code Quality", "IDE0052", Justification = "Necessary for Web Debug Console")]
    public static CompositeDisposable DisposeAll = [];

    internal static void CancelAll()
    {
        Log.Debug("Cancel all");

        // Holders of the old token see cancellation. Anyone who reads CancellationTokenSource
        // afterwards gets the new, uncancelled one.
        CancellationTokenSource.Cancel();
        CancellationTokenSource = new CancellationTokenSource();

        // A disposed CompositeDisposable disposes anything added later at once, so a new empty one
        // is needed for registrations to work again.
        DisposeAll.Dispose();
        DisposeAll = [];
    }
}
