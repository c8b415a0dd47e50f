using System.Diagnostics;
using FlasherSimulator;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Shiny;
using Shiny.BluetoothLE;
using WelvaNia.Models;
using WelvaNia.Models.Flasher;

namespace FlasherApp.Tests;

/// <summary>Finding and connecting to a flasher, and the commands on the link.</summary>
public class ConnectionTests
{
    [Fact]
    public async Task ScanListsFlashersWithTheAppsNameAndStops()
    {
        // Disposing the session raises OnDestroy, resets the simulation and stops the backend, so
        // the next test starts clean.
        await using var session = await AppSession.StartAsync();
        // The app's IBleManager is fetched here so the test can check whether a scan is really
        // running, not only what the service lists.
        var ble = session.App.Services.GetRequiredService<IBleManager>();
        FlasherSimulation.PlaceInRange("CS1002");
        // A device under a different name, which the scan list is expected to leave out.
        FlasherSimulation.PlaceInRange("Other Dongle", "OD0001", "1.16", 15);

        await session.Flasher.StartScanning();
        Assert.True(ble.IsScanning);
        // The lambda returns the listed names only once both flashers appear, and null otherwise,
        // which keeps Until polling.
        var names = await AppSession.Until(() => session.Flasher.FlasherBleDevices.ToArray().Select(d => d.Name).ToList() is var listed
            && listed.Contains("CodeShooter CS1001") && listed.Contains("CodeShooter CS1002") ? listed : null);
        Assert.DoesNotContain("Other Dongle", names);
        session.Flasher.StopScanning();
        Assert.False(ble.IsScanning);

        // With the adapter reported as disabled, StartScanning is expected to show the Bluetooth
        // error instead of starting a scan.
        FlasherSimulation.AdapterState = AccessState.Disabled;
        await session.Flasher.StartScanning();
        Assert.Equal("Please check if bluetooth is enabled", (await session.ErrorShown("Bluetooth error")).ErrorMessage);
        Assert.False(ble.IsScanning);
    }

    [Fact]
    public async Task ConnectGivesOkWithTheFlashersStateAndTheBackendsConfiguration()
    {
        await using var session = await AppSession.StartAsync();
        var ble = session.App.Services.GetRequiredService<WelvaNia.Services.BLE.IBleServiceShiny>();
        Assert.False(ble.IsFlasherConnected);

        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync("CS1001"));
        Assert.True(ble.IsFlasherConnected);

        Assert.Equal(("CS1001", "1.16"), (session.Flasher.FlasherState.SerialNumber, session.Flasher.FlasherState.FirmwareVersion));
        var config = session.Flasher.FlasherConfiguration;
        Assert.True(config.CustomerDataAvailable && config.PrivacyPolicyAccepted && !config.UsbFirmwareUpdateOnly && config.FirmwareVersion == "1.16");
        Assert.Empty(session.Errors);
    }

    [Fact]
    public async Task ConnectRefusesEachFaultWithItsOwnError()
    {
        await using var session = await AppSession.StartAsync();
        // PlaceInRange hands back the simulated flasher, so its fault flags can be set before
        // FindAsync places it again.
        FlasherSimulation.PlaceInRange("CS1006").StateUnreadable = true;
        // Given the app's name prefix so the scan lists it, this device then refuses the link
        // itself.
        FlasherSimulation.PlaceInRange("CodeShooter CS7777", "CS7777", "1.16", 15).CannotConnect = true;
        var cases = new (string Serial, FlasherErrorType Error, string Words)[]
        {
            ("CS9999", FlasherErrorType.ERR_FLASHER_IS_NOT_ALLOWED, "FLASHER IS NOT ALLOWED"),
            ("CS1002", FlasherErrorType.ERR_NO_CUSTOMER_DATA, "NO CUSTOMER DATA"),
            ("CS1003", FlasherErrorType.ERR_PRIVACY_POLICY_NOT_ACCEPTED, "PRIVACY POLICY NOT ACCEPTED"),
            ("CS1004", FlasherErrorType.ERR_OUTDATED_FIRMWARE, "OUTDATED FIRMWARE"),
            ("CS1005", FlasherErrorType.ERR_USB_FW_UPDATE_ONLY, "USB FW UPDATE ONLY"),
            ("CS1006", FlasherErrorType.ERR_FLASHER_DATA_NOT_READABLE, "FLASHER DATA NOT READABLE"),
            ("CS7777", FlasherErrorType.ERR_CONNECTION_FAILED, "CONNECTION FAILED"),
        };

        foreach (var (serial, error, words) in cases)
        {
            // Every case shows the same error title, "Flasher Connection Fault". Without the
            // clear, ErrorShown would return the first case's message again.
            lock (session.Errors) session.Errors.Clear();
            Assert.Equal(error, await session.ConnectAsync(serial));
            Assert.Equal(words, (await session.ErrorShown("Flasher Connection Fault")).ErrorMessage);
        }
    }

    [Fact]
    public async Task StateMessageAndLedChangesReachTheirStreams()
    {
        await using var session = await AppSession.StartAsync();
        await session.ConnectAsync();
        var flasher = FlasherSimulation.Get("CS1001");
        FlasherStateType? state = null;
        string? message = null, led = null;
        // Each subscription keeps only the last value seen; the waits below compare against those
        // values.
        session.Flasher.FlasherStateSubject.Subscribe(s => state = s);
        session.Flasher.FlasherMsgSubject.Subscribe(m => message = m);
        session.Flasher.FlasherLEDSubject.Subscribe(l => led = l);

        flasher.SetState("online", true, 30);
        flasher.SendMessage("Ignition on");
        flasher.SendLed("green");

        // Until accepts a bool condition: false counts as not yet, so this returns once all three
        // state fields match.
        await AppSession.Until(() => state?.ConnectionState == "online" && state.Progress == 30 && state.FlashingStatus);
        await AppSession.Until(() => message == "Ignition on" && led == "green");
    }

    [Fact]
    public async Task AStoredEventReachesTheBackendAndIsDeletedOnTheFlasher()
    {
        await using var session = await AppSession.StartAsync();
        await session.ConnectAsync();
        var flasher = FlasherSimulation.Get("CS1001");

        // Two events back to back; the second is longer than one notification and comes in chunks.
        var stored = await AppSession.Until(() => session.Backend!.Events is { Count: 2 } events ? events.OrderBy(e => e.Id).ToArray() : null);
        // Compared as one tuple so a mismatch shows every field at once.
        Assert.Equal(("CS1001", 7u, (ushort)1, 1700000000u, "FLASH_START"), (stored[0].Flasher, stored[0].Id, stored[0].Sub, stored[0].Time, stored[0].Content));
        // Deletion on the flasher follows the upload, so the test waits for both events to be
        // removed.
        await AppSession.Until(() => flasher.RemovedEvents.Count == 2);
        Assert.Empty(flasher.Events);
        // The chunked second event must reach the backend with exactly the content the flasher had
        // stored for id 8.
        Assert.Equal((8u, flasher.RemovedEvents.Single(e => e.EventId == 8).Content), (stored[1].Id, stored[1].Content));
    }

    [Fact]
    public async Task DisconnectAndALostLinkRaiseTheirEvents()
    {
        await using var session = await AppSession.StartAsync();
        var device = await session.FindAsync("CS1001");
        var flasher = FlasherSimulation.Get("CS1001");
        int disconnected = 0, lost = 0;
        session.Flasher.FlasherDisconnected += (_, _) => disconnected++;
        session.Flasher.FlasherConnectionLost += (_, _) => lost++;

        await session.Flasher.ConnectToFlasher(device);
        await session.Flasher.DisconnectFromFlasherBleDevice();
        Assert.Equal(1, disconnected);
        Assert.False(flasher.IsConnected);

        await session.Flasher.ConnectToFlasher(device);
        FlasherSimulation.RemoveFromRange(flasher);
        await AppSession.Until(() => lost == 1);

        // Lost while suppressed: the app subscribed to the status first, so has handled the loss
        // once this subscription sees it.
        FlasherSimulation.PlaceInRange(flasher);
        // With suppression on, the later loss must not raise FlasherConnectionLost, which keeps
        // lost at 1 in the final check.
        session.Flasher.SupressConnectionLoss = true;
        await session.Flasher.ConnectToFlasher(device);
        var seen = false;
        // The |= keeps seen true once Disconnected has passed, even if the status changes again.
        using var status = device.Peripheral.WhenStatusChanged().Subscribe(s => seen |= s == ConnectionState.Disconnected);
        FlasherSimulation.RemoveFromRange(flasher);
        await AppSession.Until(() => seen);
        Assert.Equal((1, 1), (lost, disconnected));
    }

    [Fact]
    public async Task AConnectDropsThePreviousConnectionsSubscriptions()
    {
        await using var session = await AppSession.StartAsync();
        var flasher = FlasherSimulation.Get("CS1001");
        int lost = 0, states = 0;
        session.Flasher.FlasherConnectionLost += (_, _) => Interlocked.Increment(ref lost);
        session.Flasher.FlasherStateSubject.Subscribe(_ => Interlocked.Increment(ref states));

        await session.ConnectAsync();
        FlasherSimulation.RemoveFromRange(flasher);
        await AppSession.Until(() => lost == 1);
        await session.ConnectAsync();
        // Again over the open link: each state change is still notified once.
        await session.ConnectAsync();
        // Connecting may itself push states, so the count is reset and only the change below is
        // counted.
        states = 0;
        flasher.SetState("online", true, 30);
        await AppSession.Until(() => states >= 1);

        FlasherSimulation.RemoveFromRange(flasher);
        await AppSession.Until(() => lost >= 2);
        // Gives any duplicate notifications from the three connects time to arrive. The exact (2,
        // 1) then shows each subscription was attached once.
        await Task.Delay(300);
        Assert.Equal((2, 1), (lost, states));
    }

    [Fact]
    public async Task RebootDropsTheLink()
    {
        await using var session = await AppSession.StartAsync();
        await session.ConnectAsync();
        var flasher = FlasherSimulation.Get("CS1001");
        var lost = false;
        session.Flasher.FlasherConnectionLost += (_, _) => lost = true;

        await session.Flasher.RebootFlasher();

        await AppSession.Until(() => lost);
        Assert.Equal(1, flasher.RebootCount);
    }

    [Fact]
    public async Task LedBrightnessIsSetAndCappedAt99()
    {
        await using var session = await AppSession.StartAsync();
        await session.ConnectAsync();
        var flasher = FlasherSimulation.Get("CS1001");

        await session.Flasher.SetLedBrightness(40);
        await AppSession.Until(() => flasher.LedBrightness == 40);
        await session.Flasher.SetLedBrightness(150);
        await AppSession.Until(() => flasher.LedBrightness == 99);
    }

    [Fact]
    public async Task LaunchControlIsReadAndSetOnlyWhereTheConfigurationOffersIt()
    {
        await using var session = await AppSession.StartAsync();
        var flasher = FlasherSimulation.Get("CS1001");
        // Edits the backend's stored response for CS1001, so the next connect reads the new offer.
        void Offer(bool offered) => session.Backend!.Update(d => d["flashers"]!["CS1001"]!["response"]!["adjustable_launch_control"] = offered);
        await session.ConnectAsync();
        var read = await session.Flasher.GetLaunchControl();
        // The read values feed the writes below: the expected strings carry the trac value 2 and
        // the token 1234.
        Assert.Equal((LCState.lcOK, 3000, 150, 2, 0x1234), (read.LCState, read.RPM, read.Boost, read.Trac, read.Token));
        session.Flasher.SetLaunchControl(4500, 250);
        await AppSession.Until(() => flasher.LaunchControlWrites.Count == 1);

        // After a lost link and a reconnect, a request is written once.
        FlasherSimulation.RemoveFromRange(flasher);
        await session.ConnectAsync();
        session.Flasher.SetLaunchControl(3300, 140);
        // A request queued on the lost link would show up as a third write. The final check rules
        // that out.
        await AppSession.Until(() => flasher.LaunchControlWrites.Count >= 2);

        // Connected where launch control isn't offered, a request goes nowhere.
        Offer(false);
        await session.ConnectAsync();
        session.Flasher.SetLaunchControl(4000, 200);
        // There is no event to wait for when nothing is written, so a fixed pause has to pass
        // before the list is checked.
        await Task.Delay(500);
        // 4500 and 250 appear as 1194 and 00FA in hex; 3300 and 140 appear as 0CE4 and 008C. The
        // third request is absent.
        Assert.Equal(["01,1194,00FA,02,1234", "01,0CE4,008C,02,1234"], flasher.LaunchControlWrites);
    }

    [Fact]
    public async Task CustomCanMessagesGetTheirAnswersAndBroadcastsAreFiltered()
    {
        await using var session = await AppSession.StartAsync();
        // Without a flasher the call fails, and the log keeps its level.
        Assert.Null((await session.Flasher.SendCustomCANMessage(0x7E0, [0x22, 0x12, 0x34], 0x7E8, true)).RxData);
        // The failed call must leave the Information level enabled.
        Assert.True(Log.IsEnabled(LogEventLevel.Information));
        await session.ConnectAsync();

        var answer = await session.Flasher.SendCustomCANMessage(0x7E0, [0x22, 0x12, 0x34], 0x7E8, true);
        Assert.Equal([0x62, 0x12, 0x34, 0x00, 0x96], answer.RxData!);

        var frames = new List<FlasherCustomCanMessageResponse>();
        var other = 0;
        using var wanted = session.Flasher.SubscribeCANBroadcast(0x3E9).Subscribe(f => { lock (frames) frames.Add(f); });
        using var unwanted = session.Flasher.SubscribeCANBroadcast(0x3EA).Subscribe(_ => Interlocked.Increment(ref other));
        // Waits until both broadcast subscriptions have received at least three frames each, so
        // both filters are shown to be active.
        await AppSession.Until(() => { lock (frames) return frames.Count >= 3 && Volatile.Read(ref other) >= 3; });
        // A silent target gives the empty response, though other addresses' frames arrive meanwhile.
        var clock = Stopwatch.StartNew();
        var silent = await session.Flasher.SendCustomCANMessage(0x7E5, [0x22, 0x12, 0x34], 0x7ED, true, timeout_ms: 400);
        // The lower bound of 380 ms shows the call waited out its 400 ms timeout, allowing for
        // timer slack. The upper bound catches a hang.
        Assert.InRange(clock.ElapsedMilliseconds, 380, 5000);
        Assert.Null(silent.RxData);
        lock (frames)
            Assert.All(frames, f => Assert.Equal((0x3E9, 0x12, 0x34), (f.RxAddr, f.RxData![1], f.RxData[2])));
    }

    [Fact]
    public async Task StartFlashDebugFlashesTheStoredFileAndTheTestMessageTellsTheState()
    {
        await using var session = await AppSession.StartAsync();
        await session.ConnectAsync();
        var flasher = FlasherSimulation.Get("CS1001");
        // Slot 1 is the one the test's own comment marks as a flash file.
        flasher.StoreFile(1, [1, 2, 3]); // 1: a flash file

        await session.Flasher.StartFlash_Debug();

        // Flashing happens on the simulated flasher, so the test polls its flash count rather than
        // the app.
        await AppSession.Until(() => flasher.FlashCount == 1);
        Assert.Equal([1, 2, 3], flasher.LastFlashedFile!);
        // After the flash finishes, the test message reports the serial, the firmware, the link
        // state and NOT_FLASHING.
        Assert.Equal("Flasher CS1001, firmware 1.16, connected, NOT_FLASHING", session.Flasher.AATestMessage());
    }
}
