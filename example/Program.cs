// The host's part, as the phone's host does it: set the settings, start the app, create its
// Application, make one short session of calls and raise the Android OnDestroy event at the end.
// Usage: dotnet run --project example -- [backend address, default http://127.0.0.1:5080]
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using WelvaNia;
using WelvaNia.Services;

var backendAddress = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
Environment.SetEnvironmentVariable("FLASHERAPP_DATA",
    Environment.GetEnvironmentVariable("FLASHERAPP_DATA") ?? Path.Combine(Path.GetTempPath(), "flasherapp-example"));
Preferences.Set("backendUrl", backendAddress);

var mauiApp = MauiProgram.CreateMauiApp();
var application = mauiApp.Services.GetRequiredService<IApplication>();
var flasherService = mauiApp.Services.GetRequiredService<IFlasherService>();
flasherService.ErrorHandler.ErrorMessageEventSubject.Subscribe(e => Console.WriteLine($"Error shown: {e.ErrorText} {e.ErrorMessage}"));
Console.WriteLine($"App {AppInfo.Name} started ({application.GetType().Name}), backend {backendAddress}");

await flasherService.StartScanning();
for (int i = 0; i < 10 && flasherService.FlasherBleDevices.Count == 0; i++)
{
    await Task.Delay(500);
}
flasherService.StopScanning();
Console.WriteLine("Flashers found: " + string.Join(", ", flasherService.FlasherBleDevices.Select(d => $"{d.Name} (BLE {d.BleVersion})")));

var flasher = flasherService.FlasherBleDevices.FirstOrDefault();
if (flasher != null)
{
    var result = await flasherService.ConnectToFlasher(flasher);
    Console.WriteLine($"Connect: {result}; serial {flasherService.FlasherState?.SerialNumber}, firmware {flasherService.FlasherState?.FirmwareVersion}");
    if (result == WelvaNia.Models.FlasherErrorType.ERR_OK)
    {
        await flasherService.ReadFullIdData();
        Console.WriteLine($"Vehicle: {flasherService.FullIdData?.Vin} {flasherService.VehicleConfig?.Make} {flasherService.VehicleConfig?.Model}");
        foreach (var list in flasherService.FileLists)
        {
            Console.WriteLine($"Files for {list.EcuData?.ControllerType}: " + string.Join(", ", list.Files?.Select(f => $"{f.FileId} {f.Description}") ?? []));
        }
    }
    await flasherService.DisconnectFromFlasherBleDevice();
    Console.WriteLine("Disconnected");
}

// The host closes the app: the Android activity's OnDestroy.
mauiApp.Services.GetRequiredService<ILifecycleEventService>()
    .InvokeEvents<AndroidLifecycle.OnDestroy>(nameof(AndroidLifecycle.OnDestroy), del => del(new Android.App.Activity()));
Console.WriteLine("App closed");
