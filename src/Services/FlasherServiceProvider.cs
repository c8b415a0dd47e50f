/*
 * Configures the MAUI app builder in a fixed order. It first builds the global Serilog logger,
 * then enables Shiny and routes Microsoft logging to Serilog. It then registers Bluetooth LE and
 * the app services as singletons and hooks Android's OnDestroy. The minimum log level lives in a
 * static level switch that the logger is bound to, so SetLoggingLevel can change it at runtime
 * without rebuilding the logger. When Android destroys the activity, HandleEOLEvent logs the event
 * and cancels all shared work through CancelationService.
 */
namespace WelvaNia.Services;

using WelvaNia.Services.Backend;
using WelvaNia.Services.BLE;
using WelvaNia.Services.DiagnosticData;
using WelvaNia.Services.Internal;
using WelvaNia.Services.Public;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Exceptions;
using Shiny;

public static class FlasherServiceProvider
{
    public static MauiAppBuilder ConfigureFlasherServices(this MauiAppBuilder builder)
    {
        // AddSerilog is given no logger below, so it uses the static Log.Logger; that logger must
        // already be set up here before registration.
        SetupSeriLog();
        // UseShiny returns the builder, so the result is assigned back and used for the rest of
        // the setup.
        builder = builder.UseShiny();
        builder.Services.AddLogging(logging => logging.AddSerilog(dispose: true));

        builder.Services.AddBluetoothLE<BleServiceProviderDelegate>();

        // Each service is a singleton, so every consumer resolved from the container shares one
        // instance and its state.
        builder.Services.AddSingleton<IErrorHandler, ErrorHandler>();
        builder.Services.AddSingleton<IDeviceInfoService, DeviceInfoService>();
        builder.Services.AddSingleton<IBleServiceShiny, BleServiceShiny>();
        builder.Services.AddSingleton<IBackendService, BackendService>();
        builder.Services.AddSingleton<IDiagnosticDataService, DiagnosticDataService>();
        builder.Services.AddSingleton<IDatabaseService, DatabaseService>();
        builder.Services.AddSingleton<IBTDebugWebsocketClient, BTDebugWebsocketClient>();
        builder.Services.AddSingleton<IFlasherService, FlasherService>();

        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddAndroid(android =>
            {
                // This hook exists only for Android; on other platforms this method registers no
                // end-of-life handler.
                android.OnDestroy(_ =>
                {
                    HandleEOLEvent();
                });
            });
        });


        return builder;
    }

    /// <summary>
    /// The starting level is Debug.
    /// </summary>
    private static LoggingLevelSwitch SeriLogLoggingLevelSwitch = new(LogEventLevel.Debug);

    /// <summary>
    /// The new level is posted to the main thread and applied later, so a log call made right after
    /// this returns may still be filtered by the old level.
    /// </summary>
    public static void SetLoggingLevel(LogEventLevel minLogEventLevel)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SeriLogLoggingLevelSwitch.MinimumLevel = minLogEventLevel;
        });
    }

    internal static void SetupSeriLog()
    {
        var logPath = Path.Combine(FileSystem.AppDataDirectory, "WelvaNia.log");

        // The file sink accepts Verbose, so only the level switch filters. Files roll daily, 22
        // are kept, each is capped at 1024 * 1024 * 1024 = 1,073,741,824 bytes, output is flushed
        // every second, and shared mode lets several processes write the same file.
        Log.Logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.WithExceptionDetails()
            .MinimumLevel.ControlledBy(SeriLogLoggingLevelSwitch)
            .WriteTo.Debug()
            .WriteTo.File(logPath,
                LogEventLevel.Verbose,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                shared: true,
                flushToDiskInterval: new TimeSpan(0, 0, 1),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 22,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                encoding: System.Text.Encoding.UTF8)
            .CreateLogger();
    }

    private static void HandleEOLEvent()
    {
        Log.Information("APP IS TERMINATED!\n\n\n");
        // Cancels the shared token and disposes every registered disposable, so work tied to them
        // stops when the app is destroyed.
        CancelationService.CancelAll();
    }
}
