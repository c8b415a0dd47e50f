using BackendSimulator;
using FlasherSimulator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using WelvaNia;
using WelvaNia.Models;
using WelvaNia.Models.Flasher;
using WelvaNia.Services;
using WelvaNia.Services.Public;

// The app keeps static state (Serilog, CancelationService, Authentication, the platform stand-ins).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlasherApp.Tests;

/// <summary>
/// One start of the app as the host does it: a fresh app data folder, the backend stand-in on a
/// free loopback port (its address in the setting), the simulated flashers reset, then
/// MauiProgram.CreateMauiApp(), the Application and IFlasherService from its services.
/// </summary>
public sealed class AppSession : IAsyncDisposable
{
    public BackendStandIn? Backend { get; private set; }
    public MauiApp App { get; private set; } = null!;
    public IFlasherService Flasher { get; private set; } = null!;
    public string DataFolder { get; private set; } = null!;
    /// <summary>Every message that ErrorHandler showed to the user.</summary>
    public List<ErrorMessageType> Errors { get; } = [];

    public static async Task<AppSession> StartAsync(bool withBackend = true, string? dataFolder = null)
    {
        var session = new AppSession { DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("flasherapp-test").FullName };
        Environment.SetEnvironmentVariable("FLASHERAPP_DATA", session.DataFolder);
        FlasherSimulation.Reset();
        session.Backend = withBackend ? await BackendStandIn.StartAsync() : null;
        // Nobody listens on port 9 of the loopback: a backend that isn't running.
        Preferences.Set("backendUrl", session.Backend?.BaseAddress ?? "http://127.0.0.1:9");
        session.Start();
        return session;
    }

    /// <summary>
    /// Starts the app again on the same data folder, as after the phone closed it.
    /// </summary>
    public void Start()
    {
        App = MauiProgram.CreateMauiApp();
        App.Services.GetRequiredService<IApplication>();
        Flasher = App.Services.GetRequiredService<IFlasherService>();
        Flasher.ErrorHandler.ErrorMessageEventSubject.Subscribe(error => { lock (Errors) Errors.Add(error); });
    }

    /// <summary>
    /// Scans until the flasher is listed, as a user waits for it to show.
    /// </summary>
    public async Task<FlasherBleDeviceShinyType> FindAsync(string serial)
    {
        FlasherSimulation.PlaceInRange(serial);
        await Flasher.StartScanning();
        try
        {
            return await Until(() => Flasher.FlasherBleDevices.ToArray().FirstOrDefault(d => d.Name.Contains(serial)), TimeSpan.FromSeconds(5));
        }
        finally
        {
            Flasher.StopScanning();
        }
    }

    public async Task<FlasherErrorType> ConnectAsync(string serial = "CS1001") => await Flasher.ConnectToFlasher(await FindAsync(serial));

    /// <summary>
    /// Waits until the condition gives a value (not null, not false), or fails the test.
    /// </summary>
    public static async Task<T> Until<T>(Func<T?> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var value = condition();
            if (value is not null && value is not false)
                return value;
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for a condition");
            await Task.Delay(50);
        }
    }

    public async Task<ErrorMessageType> ErrorShown(string errorText) =>
        await Until(() => { lock (Errors) return Errors.FirstOrDefault(e => e.ErrorText == errorText); });

    /// <summary>
    /// The host closes the app: the Android activity's OnDestroy event.
    /// </summary>
    public void RaiseOnDestroy() =>
        App.Services.GetRequiredService<ILifecycleEventService>()
            .InvokeEvents<AndroidLifecycle.OnDestroy>(nameof(AndroidLifecycle.OnDestroy), del => del(new Android.App.Activity()));

    public async ValueTask DisposeAsync()
    {
        RaiseOnDestroy();
        FlasherSimulation.Reset();
        if (Backend != null)
            await Backend.StopAsync();
        await App.DisposeAsync();
    }
}
