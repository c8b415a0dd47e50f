/*
 * Checks how the flasher service reads a vehicle and its fault codes, keeps ECU backups and runs
 * special functions. It also covers the backend calls for status, customer data, notifications and
 * advertisements. Each test starts an AppSession with a backend, most of them connected to the
 * simulated flasher CS1001 through ConnectedAsync. Backend data is changed through
 * session.Backend.Update and the flasher's through FlasherSimulation.Get. Vehicle state such as
 * FullIdData, VehicleConfig and the special function list stays on the flasher service between
 * calls.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using FlasherSimulator;
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Backend;
using Unit = System.Reactive.Unit;

namespace FlasherApp.Tests;

/// <summary>The vehicle, its fault codes and the backend's services.</summary>
public class VehicleTests
{
    /// <summary>
    /// The simulated flasher reports this VIN, and the backend's first vehicle carries it. The full
    /// ID and vehicle configuration are compared against it.
    /// </summary>
    private const string Vin = "SIMVIN0FLASHER001";

    /// <summary>
    /// Fails the test unless the connect returns ERR_OK. The caller owns the returned session and
    /// disposes it.
    /// </summary>
    private static async Task<AppSession> ConnectedAsync(string serial = "CS1001")
    {
        var session = await AppSession.StartAsync();
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync(serial));
        return session;
    }

    private static BackendCustomerDataType Customer() => new() { Name = "Ann Tester", Email = "ann@example.com", PrivacyPolicyAccepted = true };

    [Fact]
    public async Task ReadFullIdDataReadsTheVehicleAfterUploadingTheFullIdSettings()
    {
        await using var session = await ConnectedAsync();
        var flasher = session.Flasher;
        var sim = FlasherSimulation.Get("CS1001");

        await flasher.ReadFullIdData();

        Assert.Equal(Vin, flasher.FullIdData.Vin);
        // Two control units answer, in this order.
        Assert.Equal(["ECM_SIM1", "TCM_SIM1"], flasher.FullIdData.CuResponses!.Select(cu => cu.ControllerType));
        Assert.Equal(Vin, flasher.VehicleConfig.VIN);
        Assert.Equal("Simmotors", flasher.VehicleConfig.Make);
        Assert.Equal(["ECM_SIM1", "TCM_SIM1"], flasher.FileLists.Select(list => list.EcuData.ControllerType));
        Assert.Equal(["F100", "F101"], flasher.FileLists[0].Files.Select(file => file.FileId));
        Assert.Equal(["HW-100", "HW-200"], flasher.FileLists.Select(list => list.EcuData.Hw));
        Assert.NotEmpty(flasher.VehicleConfig.AppDatalogTable);
        // The backend's full-ID settings went to the flasher as its configuration file.
        var configuration = JsonNode.Parse(sim.ConfigurationFile!)!;
        Assert.Equal("SIM-FID-1", (string?)configuration["fidcfg"]);
        Assert.Equal(2, configuration["cu"]!.AsArray().Count);
        Assert.Empty(session.Errors);

        // Each ScanForControlUnits adds one to the simulation's scan count, so the scan is checked
        // against the count taken before it.
        int scans = sim.ScanCount;
        await flasher.ScanForControlUnits();
        await AppSession.Until(() => sim.ScanCount == scans + 1);

        // A vehicle the backend doesn't know: its error is shown and nothing of the previous one stays.
        var changed = false;
        flasher.SpecialFunctionListChanged += (_, _) => changed = true;
        // The backend's vehicle now carries another VIN, so the one the flasher reports is unknown
        // to the backend.
        session.Backend!.Update(data => data["vehicles"]![0]!["vin"] = "SIMVIN0UNKNOWN002");
        await flasher.ReadFullIdData();
        Assert.NotEmpty(session.Errors);
        // The VIN read from the flasher stays in FullIdData. The VehicleConfig, file lists and
        // special functions are cleared, and SpecialFunctionListChanged is raised.
        Assert.Equal(Vin, flasher.FullIdData.Vin);
        Assert.Null(flasher.VehicleConfig.VIN);
        Assert.Empty(flasher.FileLists);
        Assert.Empty(flasher.Special_func_list);
        Assert.True(changed);
    }

    [Fact]
    public async Task WithoutFullIdSettingsAFlasherWithoutControlUnitAnswersScansAndUsesTheNotifiedFullId()
    {
        await using var session = await AppSession.StartAsync();
        // Without settings the stored full ID is read; with them the flasher always scans.
        session.Backend!.Update(data => data["flashers"]!["CS1001"]!.AsObject().Remove("fidcfg"));
        var sim = FlasherSimulation.Get("CS1001");
        sim.ClearStoredFullId();
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync());

        await session.Flasher.ReadFullIdData();

        // Exactly one scan runs, and no configuration file is uploaded because there were no
        // settings to send.
        Assert.Equal(1, sim.ScanCount);
        Assert.Null(sim.ConfigurationFile);
        Assert.Equal(Vin, session.Flasher.FullIdData.Vin);
        Assert.Equal(["ECM_SIM1", "TCM_SIM1"], session.Flasher.FullIdData.CuResponses!.Select(cu => cu.ControllerType));
        Assert.Equal(Vin, session.Flasher.VehicleConfig.VIN);
    }

    [Fact]
    public async Task GetServerApiStatusGivesTheServersNameApiAndTime()
    {
        await using var session = await AppSession.StartAsync();

        var (ok, status) = await session.Flasher.GetServerApiStatus();

        Assert.True(ok);
        Assert.Equal("Backend stand-in", status.Server);
        Assert.Equal("2.3", status.API);
        // The timestamp is accepted within a minute of now, to allow for clock and request delay.
        Assert.InRange(DateTimeOffset.Parse(status.TimeStamp), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
    }

    [Fact]
    public async Task CustomerDataSentLetsTheFlasherConnectAndDeletedRefusesItAgain()
    {
        await using var session = await AppSession.StartAsync();
        var flasher = session.Flasher;
        // CS1002 has no customer data on the backend, so its connect is refused.
        Assert.Equal(FlasherErrorType.ERR_NO_CUSTOMER_DATA, await session.ConnectAsync("CS1002"));

        // Item1 is the success flag. The data is stored under CS1002, the flasher of the refused
        // connect.
        Assert.True((await flasher.SendCustomerData(Customer())).Item1);
        Assert.Equal("ann@example.com", (string?)session.Backend!.GetCustomerData("CS1002")!["email"]);
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync("CS1002"));

        // Without the argument the call leaves the data on the backend. Only
        // DeleteCustomerData(true) removes it and makes the next connect fail again.
        await flasher.DeleteCustomerData();
        Assert.NotNull(session.Backend.GetCustomerData("CS1002"));
        Assert.True((await flasher.DeleteCustomerData(true)).Item1);
        Assert.Null(session.Backend.GetCustomerData("CS1002"));
        Assert.Equal(FlasherErrorType.ERR_NO_CUSTOMER_DATA, await session.ConnectAsync("CS1002"));
    }

    [Fact]
    public async Task AnAcknowledgedNotificationIsNoLongerListed()
    {
        await using var session = await ConnectedAsync();
        var flasher = session.Flasher;
        Assert.True(flasher.IsNotificationAvailable());

        var notifications = await flasher.GetFlasherNotifications();
        // The two notifications come back as 11, then 12.
        Assert.Equal([11, 12], notifications.Select(n => n.Id));
        Assert.Equal("Welcome to your flasher", notifications[0].Notification);

        // An acknowledged notification drops out of the next listing.
        await flasher.AcknowledgeNotification(notifications[0]);
        Assert.Equal([12], (await flasher.GetFlasherNotifications()).Select(n => n.Id));

        // With none left, the configuration no longer offers notifications.
        await flasher.AcknowledgeNotification(notifications[1]);
        // Reconnecting is what refreshes IsNotificationAvailable here.
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync());
        Assert.False(flasher.IsNotificationAvailable());
        Assert.Empty(session.Errors);
    }

    [Fact]
    public async Task GetAdvertisementsGivesTheBackendsAdvertisementForTheFlasher()
    {
        await using var session = await ConnectedAsync();

        var url = await session.Flasher.GetAdvertisements();

        // The address sits under the backend's base address and names the flasher in its query.
        Assert.StartsWith(session.Backend!.BaseAddress + "/", url);
        Assert.Contains("flasher=CS1001", url);
    }

    [Fact]
    public async Task ReadDtcsDescribesTheVehiclesCodesAndClearDtcsClearsThem()
    {
        await using var session = await ConnectedAsync();
        var flasher = session.Flasher;
        await flasher.ReadFullIdData();

        var codes = await flasher.ReadDTCs();

        // Three codes come back in order. The first carries its description, P0300 is known and
        // U1234 is not.
        Assert.Equal(["P0101", "P0300", "U1234"], codes.Select(code => code.Code));
        Assert.Equal("Mass air flow circuit range", codes[0].Description);
        Assert.True(codes[1].Known);
        Assert.False(codes[2].Known);
        // ClearDTCs reports the text "successful", and a read after it finds no codes.
        Assert.Equal("successful", await flasher.ClearDTCs());
        Assert.Empty(await flasher.ReadDTCs());
        Assert.Empty(session.Errors);
    }

    [Fact]
    public async Task EcuBackupFollowsTheConfigurationAndIsStoredForTheVehicle()
    {
        await using var session = await ConnectedAsync();
        var flasher = session.Flasher;
        // The backup data and its availability come with the connect, before any full ID is read.
        Assert.True(flasher.EcuBackupdataAvailable);
        Assert.False(flasher.IsEcuBackupDummyVIN);
        Assert.Equal("{\"ecu\":\"ECM_SIM1\",\"coding\":\"0A1B\"}", flasher.GetEcuBackupData().BackupData);

        await flasher.ReadFullIdData();
        // The VIN read by ReadFullIdData goes with the backup, and the true argument is stored as
        // Restored.
        Assert.True((await flasher.SendBackupEcuData("{\"coding\":\"0A1C\"}", true)).Item1);
        var backup = Assert.Single(session.Backend!.Backups);
        Assert.Equal(("CS1001", Vin, "{\"coding\":\"0A1C\"}", true), (backup.Flasher, backup.Vin, backup.BackupData, backup.Restored));

        // A refused connect to CS1002 replaces the backup state: no backup data is available, and
        // the VIN is a dummy one.
        Assert.Equal(FlasherErrorType.ERR_NO_CUSTOMER_DATA, await session.ConnectAsync("CS1002"));
        Assert.False(flasher.EcuBackupdataAvailable);
        Assert.True(flasher.IsEcuBackupDummyVIN);
    }

    [Fact]
    public async Task SpecialFunctionsFollowTheVehicleAndRunWithTheCallersContinueSubject()
    {
        await using var session = await ConnectedAsync();
        var flasher = session.Flasher;
        int changes = 0;
        flasher.SpecialFunctionListChanged += (_, _) => changes++;
        // Special functions stay hidden until a full ID that offers some has been read.
        Assert.False(flasher.GetSpecialFunctionsVisibility());

        await flasher.ReadFullIdData();
        Assert.Equal(["SF1", "SF2"], flasher.Special_func_list.Select(function => function.Id));
        Assert.Equal("Throttle relearn", flasher.Special_func_list[0].Name);
        // One read raised exactly one change event.
        Assert.Equal(1, changes);
        Assert.True(flasher.GetSpecialFunctionsVisibility());

        // A function that waits for the user between its two steps.
        var continueSubject = new Subject<Unit>();
        // The function emits step 1, waits for the caller's continue signal, then emits step 2 and
        // completes.
        var function = Observable.Create<UIControlElementsType>(async observer =>
        {
            // The wait is subscribed before step 1 goes out, so a continue sent in reaction to
            // step 1 can't be missed.
            var confirmed = continueSubject.FirstAsync().ToTask();
            observer.OnNext(new UIControlElementsType { Message = "step 1" });
            await confirmed;
            observer.OnNext(new UIControlElementsType { Message = "step 2" });
            observer.OnCompleted();
        });
        var states = new List<(string, bool)>();
        bool ended = false;
        // States are recorded under a lock because they may arrive on another thread. The
        // completion callback marks the end of the run.
        using var run = flasher.ExecuteSpecialFunction(function, continueSubject)
            .Subscribe(state => { lock (states) states.Add((state.Message, state.SpecialFunctionActive)); }, () => ended = true);
        // After step 1 the run stays open until continue is signalled.
        await AppSession.Until(() => { lock (states) return states.Count == 1; });
        Assert.False(ended);
        continueSubject.OnNext(Unit.Default);
        await AppSession.Until(() => ended);
        // After completion, the last message comes once more with SpecialFunctionActive false.
        Assert.Equal([("step 1", true), ("step 2", true), ("step 2", false)], states);

        // Removing the vehicle's special functions empties the list on the next read, raises a
        // second change event and hides the functions.
        session.Backend!.Update(data => data["vehicles"]![0]!.AsObject().Remove("special_functions"));
        await flasher.ReadFullIdData();
        Assert.Empty(flasher.Special_func_list);
        Assert.Equal(2, changes);
        Assert.False(flasher.GetSpecialFunctionsVisibility());
    }

    [Fact]
    public async Task TheBackendRefusesAWrongKeyAndABackendNotRunningIsANetworkFault()
    {
        await using var session = await ConnectedAsync();
        var backend = session.Backend!;
        // The flasher's two stored events go to the backend after the connect: wait for them, so
        // that neither the refusal nor the stopped backend meets their uploads.
        await AppSession.Until(() => FlasherSimulation.Get("CS1001").RemovedEvents.Count == 2);
        // Snapshot of the stored customer data, used to show that the refused request changed
        // nothing.
        var stored = backend.GetCustomerData("CS1001")!.ToJsonString();

        // From here the backend refuses requests as made with a wrong key. The refusal shows as a
        // server response error whose message starts with AUTH_FAILED.
        backend.SimulateKeyMismatch = true;
        Assert.False((await session.Flasher.SendCustomerData(Customer())).Item1);
        Assert.True(backend.RefusedRequests > 0);
        Assert.Equal(stored, backend.GetCustomerData("CS1001")!.ToJsonString());
        Assert.StartsWith("AUTH_FAILED", (await session.ErrorShown("Server Response Error")).ErrorMessage);

        // With the backend stopped, both calls fail and each shows one network connection fault,
        // two in all. Errors is read under a lock because errors may be added from another thread.
        await backend.StopAsync();
        Assert.False((await session.Flasher.GetServerApiStatus()).Item1);
        Assert.False((await session.Flasher.SendCustomerData(Customer())).Item1);
        lock (session.Errors)
            Assert.Equal(2, session.Errors.Count(error => error.ErrorText == "Network Connection fault"));
    }
}
