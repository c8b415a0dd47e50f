/*
 * Drives the app's UI behaviors, text-color animation, character converters and device,
 * permission, error, database and lifecycle services through their public calls, then checks the
 * visible results. Most tests start an AppSession, without a backend where none is needed, and
 * dispose it through await using. Several tests change process-wide static state, such as granted
 * permissions, network access, preferences, an environment variable or the recorded haptic list.
 * Where a finally block is shown, it puts that state back so later tests start from the default.
 * The essentials alias takes the three enum types aliased below from that assembly.
 */
extern alias essentials;

using System.Reactive.Disposables;
using Android;
using FlasherSimulator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using Shiny.BluetoothLE;
using WelvaNia;
using WelvaNia.Models;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.Public;
using Connectivity = Microsoft.Maui.Networking.Connectivity;
using HapticFeedbackType = essentials::Microsoft.Maui.Devices.HapticFeedbackType;
using NetworkAccess = essentials::Microsoft.Maui.Networking.NetworkAccess;
using PermissionStatus = essentials::Microsoft.Maui.ApplicationModel.PermissionStatus;

namespace FlasherApp.Tests;

/// <summary>The UI helpers, device services, errors and the app's lifecycle.</summary>
public class PlatformTests
{
    /// <summary>
    /// The behaviors and TextColorTo run their animation under this name, and AnimationIsRunning is
    /// queried with it to tell whether a flash is in progress.
    /// </summary>
    const string Flash = "TextColorTo";

    /// <summary>
    /// Each control gets a handler attached. The animations need one: the last assertion of the
    /// TextColorTo test shows that bare controls make TextColorTo end false.
    /// </summary>
    static (Entry, SearchBar, TimePicker) Controls() =>
        (PlatformStandIn.AttachHandler(new Entry()), PlatformStandIn.AttachHandler(new SearchBar()), PlatformStandIn.AttachHandler(new TimePicker()));

    [Fact]
    public async Task BehaviorsFlashTextGreenThenRedOnChangeUntilDetached()
    {
        var (entry, searchBar, timePicker) = Controls();
        // One row per control, holding the behavior under test and an action that changes the
        // value it watches: Text for the entry and search bar, Time for the time picker.
        var behaviors = new (VisualElement Control, Behavior Behavior, Action Change)[]
        {
            (entry, new Entry_Behavior(), () => entry.Text += "a"),
            (searchBar, new SearchBar_Behavior(), () => searchBar.Text += "a"),
            (timePicker, new TimePicker_Behavior(), () => timePicker.Time += TimeSpan.FromMinutes(1)),
        };

        foreach (var (control, behavior, change) in behaviors)
        {
            control.Behaviors.Add(behavior);
            var green = false;
            // The flash passes through green before settling on red, so the handler latches any
            // green it sees. Checking only the final color would pass even if green never
            // appeared.
            control.PropertyChanged += (_, _) => green |= Colors.Green.Equals(((ITextStyle)control).TextColor);
            change();
            // The flash starts within the change itself, so it is already running before any
            // await.
            Assert.True(control.AnimationIsRunning(Flash));
            // Passes only once the flash has shown green, stopped and left the text red.
            await AppSession.Until(() => green && !control.AnimationIsRunning(Flash) && Colors.Red.Equals(((ITextStyle)control).TextColor));
        }

        // Format is not the watched value, so changing it must not start a flash.
        timePicker.Format = "HH:mm";
        Assert.False(timePicker.AnimationIsRunning(Flash));

        foreach (var (control, behavior, change) in behaviors)
        {
            // Once the behavior is removed, the same change must not start a flash.
            control.Behaviors.Remove(behavior);
            change();
            Assert.False(control.AnimationIsRunning(Flash));
        }
    }

    [Fact]
    public async Task TextColorToAnimatesEveryChannelFromTransparentOrEndsFalse()
    {
        // Every channel, alpha included, differs from transparent and from the others. A channel
        // left out of the animation would therefore show as a mismatch in the final color.
        var target = new Color(0.2f, 0.4f, 0.6f, 0.8f);
        var (entry, searchBar, timePicker) = Controls();
        var frames = new List<Color>();
        // Frames are recorded under a lock because PropertyChanged may be raised on another thread
        // while the test reads the list.
        entry.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Entry.TextColor)) lock (frames) frames.Add(entry.TextColor); };

        // The three animations run at once, and each task yields true when it reaches the target.
        Assert.All(await Task.WhenAll(entry.TextColorTo(target), searchBar.TextColorTo(target), timePicker.TextColorTo(target)), Assert.True);

        Assert.All(new[] { entry.TextColor, searchBar.TextColor, timePicker.TextColor }, color => Assert.Equal(target, color));
        // More than three frames means the color moved in steps rather than being set once. A
        // transparent first frame shows where the animation started.
        lock (frames)
            Assert.True(frames.Count > 3 && Colors.Transparent.Equals(frames[0]));
        // Controls with no handler can't animate, so each call completes with false.
        Assert.All(await Task.WhenAll(new Entry().TextColorTo(target), new SearchBar().TextColorTo(target), new TimePicker().TextColorTo(target)), Assert.False);
    }

    [Fact]
    public void CharacterConvertersGiveTheOneCharacterAndRefuseOtherText()
    {
        // ProvideValue gets an empty service provider, and the three converters give their results
        // without any registered service.
        var services = new ServiceCollection().BuildServiceProvider();
        var converters = new Func<string, char>[]
        {
            text => new CharacterConverter { Text = text }.ProvideValue(services),
            text => new CharacterConverterSearch { Text = text }.ProvideValue(services),
            text => new CharacterConverterTimePicker { Text = text }.ProvideValue(services),
        };
        // Each converter accepts exactly one character. ":" gives ':', while empty text and
        // two-character text both throw FormatException.
        foreach (var convert in converters)
        {
            Assert.Equal(':', convert(":"));
            Assert.Throws<FormatException>(() => convert(""));
            Assert.Throws<FormatException>(() => convert("xy"));
        }
    }

    [Fact]
    public async Task DeviceInfoKeepsItsUuidPerDataFolder()
    {
        string uuid;
        await using (var session = await AppSession.StartAsync(withBackend: false))
        {
            var info = session.Flasher.Deviceinfoservice;
            uuid = info.GetUUID();
            Assert.Equal(("Android", "1.0-B1"), (info.GetPlatform(), info.GetAPPVersion()));

            // Start runs the app start again inside the same session, and that must not produce a
            // new UUID.
            session.Start();
            Assert.Equal(uuid, session.Flasher.Deviceinfoservice.GetUUID());
        }
        // A second session uses its own data folder and so gets a different UUID.
        await using (var session = await AppSession.StartAsync(withBackend: false))
            Assert.NotEqual(uuid, session.Flasher.Deviceinfoservice.GetUUID());
    }

    [Fact]
    public async Task DisplayInformationBecomesResources()
    {
        await using var session = await AppSession.StartAsync(withBackend: false);

        var display = session.Flasher.Deviceinfoservice.GetDisplayInformation();

        // 1080 x 2400 at density 2.625: the factor on both axes is 2400 / 1080 / 2 = 1.111.
        Assert.Equal(DeviceDisplay.Current.MainDisplayInfo, display);
        var resources = Application.Current!.Resources;
        // Width 457.14 is 1080 / 2.625 = 411.43 device-independent units times 1.111. Height
        // 1015.87 is 2400 / 2.625 = 914.29 times the same factor.
        Assert.Equal(457.14, (double)resources["Width100pctScreen"], 2);
        Assert.Equal(1015.87, (double)resources["Height100pctScreen"], 2);
        Assert.Equal((2400d, 1080d, 2.625), ((double)resources["DisplayHeight"], (double)resources["DisplayWidth"], (double)resources["DisplayDensity"]));
        // The ratio is height over width, 2400 / 1080 = 2.222, checked to three places.
        Assert.Equal(2.222, (double)resources["DisplayRatio"], 3);
    }

    [Fact]
    public async Task HapticFeedbackIsALongPressUnlessSwitchedOff()
    {
        await using var session = await AppSession.StartAsync(withBackend: false);
        // Performed is a static list shared by all tests, so it is cleared before counting.
        lock (HapticFeedback.Performed) HapticFeedback.Performed.Clear();

        session.Flasher.Deviceinfoservice.PerfomHapticFeedback();
        // With the preference off, the second call records nothing, so exactly one long press
        // remains.
        Preferences.Set("hapticFeedback", false);
        session.Flasher.Deviceinfoservice.PerfomHapticFeedback();

        lock (HapticFeedback.Performed)
            Assert.Equal([HapticFeedbackType.LongPress], HapticFeedback.Performed);
    }

    [Fact]
    public async Task BluetoothPermissionsAreCheckedAndRequestedAsTheUserAnswers()
    {
        await using var session = await AppSession.StartAsync(withBackend: false);
        var permissions = new BlePermissionsService();
        try
        {
            Assert.Equal(PermissionStatus.Granted, await permissions.CheckBluetoothPermissions());

            // The scan asks for what is missing.
            Permissions.GrantedAndroidPermissions.Remove(Manifest.Permission.BluetoothScan);
            // StartScanning requests the absent scan permission. Requests are granted by default,
            // so the permission is back in the granted set afterwards.
            await session.Flasher.StartScanning();
            session.Flasher.StopScanning();
            Assert.Contains(Manifest.Permission.BluetoothScan, Permissions.GrantedAndroidPermissions);

            Permissions.GrantedAndroidPermissions.Remove(Manifest.Permission.AccessFineLocation);
            // From here every request is refused, so the absent location permission can't be
            // obtained.
            Permissions.UserDeniesRequests = true;
            // Refused: the scan shows the Bluetooth error and doesn't start.
            await session.Flasher.StartScanning();
            Assert.Equal("Please check if bluetooth is enabled", (await session.ErrorShown("Bluetooth error")).ErrorMessage);
            Assert.False(session.App.Services.GetRequiredService<IBleManager>().IsScanning);
            Assert.Equal(PermissionStatus.Denied, await permissions.CheckBluetoothPermissions());
            // While requests are refused, requesting yields Denied. Once they are allowed again,
            // request and check both yield Granted.
            Assert.Equal(PermissionStatus.Denied, await permissions.RequestBluetoothPermissions());
            Permissions.UserDeniesRequests = false;
            Assert.Equal(PermissionStatus.Granted, await permissions.RequestBluetoothPermissions());
            Assert.Equal(PermissionStatus.Granted, await permissions.CheckBluetoothPermissions());
        }
        finally
        {
            // The granted set and the refusal flag are static, so they are reset even if an
            // assertion fails.
            Permissions.ResetStandIn();
        }
    }

    [Fact]
    public async Task ErrorHandlerNotifiesByKindAndWhenAsked()
    {
        await using var session = await AppSession.StartAsync(withBackend: false);
        var handler = session.Flasher.ErrorHandler;
        var exceptions = new List<Exception>();
        handler.ExceptionEventSubject.Subscribe(exceptions.Add);
        // Clears the shown errors, handles one error and returns its (ErrorText, ErrorMessage), or
        // null when nothing was shown. SingleOrDefault throws if one call shows two errors.
        async Task<(string, string)?> Shown(object? error, bool ask = false)
        {
            session.Errors.Clear();
            await handler.HandleError(error!, ask);
            return session.Errors.Select(e => ((string, string)?)(e.ErrorText, e.ErrorMessage)).SingleOrDefault();
        }

        // Each kind maps to its own title and message: an exception's message with a trailing
        // space, a flasher error's fault text, the server identifier plus message, the download
        // message plus code, a disabled Bluetooth state, a plain string, and a ready
        // ErrorMessageType taken as is.
        foreach (var (error, text, message) in new (object, string, string)[]
        {
            (new InvalidOperationException("broken"), "Developer Exception: ", "broken "),
            (new FlasherErrorInformationType { FlasherError = FlasherErrorType.ERR_OUTDATED_FIRMWARE }, "Flasher Connection Fault", "OUTDATED FIRMWARE"),
            (new ErrorResponseType { ErrorIdentifier = "E42", ErrorMessage = "Unknown" }, "Server Response Error", "E42 Unknown"),
            (new FirmwareDownloadResponseType { ErrorCode = "404", ErrorMessage = "No image" }, "Firmware Download error", "No image + 404"),
            (Shiny.AccessState.Disabled, "Bluetooth error", "Please check if bluetooth is enabled"),
            ("Disk full", "General Error", "Disk full"),
            (new ErrorMessageType { ErrorText = "Own", ErrorMessage = "words" }, "Own", "words"),
        })
        {
            // Without the ask flag, none of these kinds is shown.
            Assert.Null(await Shown(error));
            Assert.Equal((text, message), await Shown(error, true));
        }

        // Timeouts are shown even without asking, while cancellations stay silent even when asked.
        Assert.Equal(("Timeout Occured", "Please retry!"), await Shown(new TimeoutException()));
        Assert.Null(await Shown(new TaskCanceledException(), true));
        Assert.Null(await Shown(new OperationCanceledException(), true));
        // Five is the InvalidOperationException handled twice, plus the timeout and the two
        // cancellations. The errors that are not exceptions are never published.
        Assert.Equal(5, exceptions.Count);
        // An unrecognised type such as an int falls back to a generic error, shown without asking.
        Assert.Equal(("Error Occured", "Unknown Error occured"), await Shown(42));
        // Null counts as a network fault. Its message depends on Connectivity.NetworkAccess, which
        // is set to None next and restored to Internet in the finally block.
        Assert.Equal(("Network Connection fault", "Unknown Network Fault"), await Shown(null));
        Connectivity.NetworkAccess = NetworkAccess.None;
        try
        {
            Assert.Equal(("Network Connection fault", "Please Check your Internet Connection"), await Shown(null));
        }
        finally
        {
            Connectivity.NetworkAccess = NetworkAccess.Internet;
        }
    }

    [Fact]
    public async Task DatabaseKeepsOneRowPerKeyAndType()
    {
        await using var session = await AppSession.StartAsync(withBackend: false);
        var db = session.App.Services.GetRequiredService<IDatabaseService>();

        // A save with the same key and type replaces the earlier row, while a different type under
        // the same key gets a row of its own.
        await db.SaveObject("key", "first");
        await db.SaveObject("key", "second");
        await db.SaveObject("key", 7);
        Assert.Equal("second", await db.GetDatabaseObject("key", typeof(string)));
        Assert.Equal(7, await db.GetDatabaseObject("key", typeof(int)));

        // Only the string row is removed, and the int row under the same key stays.
        await db.DeleteObject("key", string.Empty);
        Assert.Null(await db.GetDatabaseObject("key", typeof(string)));
        Assert.Equal(7, await db.GetDatabaseObject("key", typeof(int)));

        await db.DbgDeleteAll();
        Assert.Null(await db.GetDatabaseObject("key", typeof(int)));

        // A fresh install: the table is in the file as soon as the app hands out the database
        // service, so a save made at once can't run before it.
        Environment.SetEnvironmentVariable("FLASHERAPP_DATA", Directory.CreateTempSubdirectory("flasherapp-test").FullName);
        await using var freshInstall = MauiProgram.CreateMauiApp();
        freshInstall.Services.GetRequiredService<IDatabaseService>();
        // With no busy timeout, the query fails at once instead of waiting if the app's connection
        // still held the file locked.
        using var file = new SQLite.SQLiteConnection(DatabaseService.DatabasePath) { BusyTimeout = TimeSpan.Zero };
        // GetTableInfo lists the table's columns, so a non-empty result means the table exists.
        Assert.NotEmpty(file.GetTableInfo(nameof(DatabaseObject)));
    }

    [Fact]
    public async Task OnDestroyCancelsAndDisposesAndLaterWorkStartsFresh()
    {
        await using var session = await AppSession.StartAsync();
        // The token is read before OnDestroy so its cancellation can be checked afterwards. The
        // connect and reboot below succeed only if later work no longer meets that cancelled
        // state.
        var token = CancelationService.CancellationTokenSource.Token;
        var disposed = false;
        // This disposable flips the flag when OnDestroy disposes the DisposeAll list.
        CancelationService.DisposeAll.Add(Disposable.Create(() => disposed = true));

        session.RaiseOnDestroy();

        Assert.True(token.IsCancellationRequested && disposed);
        // A reboot waits on the shared token, and the connect's subscriptions go to DisposeAll.
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync());
        await session.Flasher.RebootFlasher();
        // The simulated flasher counts reboots, so a count of exactly one confirms the reboot went
        // through.
        await AppSession.Until(() => FlasherSimulation.Get("CS1001").RebootCount == 1);
        Assert.Empty(session.Errors);
    }
}
