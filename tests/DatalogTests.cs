/*
 * Tests datalogging against a simulated backend and flasher. Each test connects and identifies a
 * session, polls the supported items, and checks the list file the app stores on the simulated
 * flasher. It then checks the diagnostic-data stream, edit mode and saving of the visible
 * selection. Helpers gather the poll's progress, decode the CAN requests the simulator recorded,
 * and read item ids from the stored list. Shown keeps a DiagnosticData subscription open, so
 * emissions caused by edits and saves can be counted and inspected. Backend JSON is changed before
 * the connect, or before ReadFullIdData is called again, so the app picks up the change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FlasherSimulator;
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Flasher;

namespace FlasherApp.Tests;

public class DatalogTests
{
    /// <summary>
    /// The optional edit runs on the backend's JSON before the connect, so the app reads the
    /// changed data; the connect must succeed and the full ID data is read before the session is
    /// returned for the caller to dispose.
    /// </summary>
    static async Task<AppSession> Connected(Action<JsonObject>? backendData = null)
    {
        var session = await AppSession.StartAsync();
        if (backendData != null)
            session.Backend!.Update(backendData);
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync());
        await session.Flasher.ReadFullIdData();
        return session;
    }

    /// <summary>
    /// Finds the row with this id in the ECM_SIM1 table; First throws if there is none, and the
    /// node returned is the live one, so assigning to it changes the data passed in.
    /// </summary>
    static JsonObject Row(JsonObject data, int id) =>
        (JsonObject)data["datalog_tables"]!["ECM_SIM1"]!.AsArray().First(r => (int)r!["id"]! == id)!;

    /// <summary>Polls to the end; gives the progress values shown.</summary>
    static async Task<double[]> Poll(AppSession session, bool forcePolling = false)
    {
        // Locked because the observable's callbacks may run on another thread than the final read.
        var progress = new List<double>();
        bool done = false;
        Exception? error = null;
        session.Flasher.PollSupportedDataloggingItems(forcePolling).Subscribe(ui => { lock (progress) progress.Add(ui.Progress); }, ex => error = ex, () => done = true);
        // A control unit that stays silent costs the request's 15 s timeout.
        await AppSession.Until(() => done || error != null, TimeSpan.FromSeconds(30));
        Assert.Null(error);
        // Copies under the same lock, so later emissions cannot change the array returned.
        lock (progress) return [.. progress];
    }

    /// <summary>
    /// Completes once the session's error list holds a "General Error" with exactly this message;
    /// the list is locked as the session adds to it.
    /// </summary>
    static Task Said(AppSession session, string message) =>
        AppSession.Until(() => { lock (session.Errors) return session.Errors.Any(e => e.ErrorText == "General Error" && e.ErrorMessage == message); });

    /// <summary>The CAN requests the flasher was asked to send, as "txadr:data" in hex.</summary>
    static string[] Requests(SimulatedFlasher flasher) =>
        flasher.CanRequests.Select(json => JsonSerializer.Deserialize<FlasherCustomCanMessage>(json)!)
               .Select(m => $"{m.TxAddr:X3}:{Convert.ToHexString([.. m.TxData])}").ToArray();

    /// <summary>
    /// Parses the list file stored on the simulated flasher as a JSON array and gives each entry's
    /// id in file order; the null-forgiving operator throws if no file is stored.
    /// </summary>
    static int[] ListedIds(SimulatedFlasher flasher) =>
        JsonNode.Parse(flasher.DiagnosticListFile!)!.AsArray().Select(item => (int)item!["id"]!).ToArray();

    /// <summary>DiagnosticData() kept open as a page does; each emission as (id, marked) pairs.</summary>
    sealed class Shown : IDisposable
    {
        /// <summary>
        /// One array per emission, in arrival order; each access locks it because the subscription
        /// callback can run apart from the test thread.
        /// </summary>
        readonly List<(int Id, bool Visible)[]> lists = [];
        readonly IDisposable subscription;
        /// <summary>
        /// Subscribes in the constructor, so the emission made on subscribing is counted as the
        /// first.
        /// </summary>
        public Shown(AppSession session) =>
            subscription = session.Flasher.DiagnosticData().Subscribe(list => { lock (lists) lists.Add(list.Select(i => (i.ID, i.IsVisible)).ToArray()); });
        public int Count { get { lock (lists) return lists.Count; } }
        /// <summary>
        /// Throws if nothing has been emitted yet.
        /// </summary>
        public (int Id, bool Visible)[] Last { get { lock (lists) return lists[^1]; } }
        public int[] LastIds => Last.Select(i => i.Id).ToArray();
        public int[] LastMarked => Last.Where(i => i.Visible).Select(i => i.Id).ToArray();
        /// <summary>
        /// Waits for a running total of emissions, not for count more, e.g. 2 means the first list
        /// plus one edit.
        /// </summary>
        public async Task Next(int count) => await AppSession.Until(() => Count >= count);
        public void Dispose() => subscription.Dispose();
    }

    /// <summary>
    /// Sets the flag on the item in the vehicle configuration's datalog table, as ticking a box
    /// would; First throws for an unknown id.
    /// </summary>
    static void Mark(AppSession session, int id, bool visible) =>
        session.Flasher.VehicleConfig.AppDatalogTable.First(i => i.ID == id).IsVisible = visible;

    [Fact]
    public async Task PollFindsTheSupportedItemsAndCachesThem()
    {
        await using var session = await Connected();
        var flasher = FlasherSimulation.Get("CS1001");

        // A fresh session has nothing cached, so this poll asks the control unit.
        var progress = await Poll(session);
        Assert.Equal([0, 0.25, 0.5, 0.75, 1, 1], progress);
        // Four SAE support requests on the OBD functional address 7DF, then one request per
        // manufacturer item on 7E0; the first carries 1234, the dsi the boost item (id 20) keeps.
        string[] asked = ["7DF:0100", "7DF:0120", "7DF:0140", "7DF:0160", "7E0:221234", "7E0:229999", "7E0:2300FF1000"];
        Assert.Equal(asked, Requests(flasher));
        Assert.Equal([1, 2, 3, 4, 6, 20, 22], ListedIds(flasher));
        var boost = JsonNode.Parse(flasher.DiagnosticListFile!)!.AsArray().First(item => (int)item!["id"]! == 20)!;
        // The stored entry keeps the request details: transmission type 0, dsi 0x1234, a 2-byte
        // response, big-endian.
        Assert.Equal((0, 0x1234, 2, true), ((int)boost["transmission_type"]!, (int)boost["dsi"]!, (int)boost["resp_len"]!, (bool)boost["bigendian"]!));
        Assert.Empty(session.Errors);

        // With the simulator's slot 3 cleared, the next poll is still answered from the cache: no
        // new request is recorded and the ids are unchanged.
        flasher.StoreFile(3, null);
        await Poll(session);
        Assert.Equal(asked, Requests(flasher));
        Assert.Equal([1, 2, 3, 4, 6, 20, 22], ListedIds(flasher));

        // Forcing the poll sends the whole sequence again, appended to the recorded requests.
        await Poll(session, forcePolling: true);
        Assert.Equal([.. asked, .. asked], Requests(flasher));

        // No reply for the last SAE block: the PIDs of the other blocks still count.
        flasher.Vehicle.ControlUnits[0].SupportedPids.Remove(0x60);
        await Poll(session, forcePolling: true);
        Assert.Equal([1, 2, 3, 4, 6, 20, 22], ListedIds(flasher));
    }

    [Fact]
    public async Task PollAsksSaeOnlyWhereSupportedAndReportsMissingOrUnsupportedItems()
    {
        // sae_supp false on the first datalog parameter of the first control unit leaves out every
        // SAE request; only the three manufacturer requests remain.
        await using var session = await Connected(d => d["vehicles"]![0]!["cu_table"]![0]!["datalog_par"]![0]!["sae_supp"] = false);
        var flasher = FlasherSimulation.Get("CS1001");
        await Poll(session);
        Assert.Equal(["7E0:221234", "7E0:229999", "7E0:2300FF1000"], Requests(flasher));
        Assert.Equal([20, 22], ListedIds(flasher));
        // A second poll shows the same defaults, each once.
        await Poll(session);
        // The emission made on subscribing is the default list; a repeated id would mean the
        // second poll added the items again.
        using (var shown = new Shown(session))
            Assert.Equal([20, 22], shown.LastIds);

        // Rows 5 and 21 are cloned because a System.Text.Json node can have only one parent;
        // ReadFullIdData then makes the app take the cut table.
        session.Backend!.Update(d => d["datalog_tables"]!["ECM_SIM1"] = new JsonArray(Row(d, 5).DeepClone(), Row(d, 21).DeepClone()));
        await session.Flasher.ReadFullIdData();
        await Poll(session);
        await Said(session, "ECU does not Support any known diagnostic data");

        // With no ECM_SIM1 table at all, the poll reports a different error than with a table of
        // unsupported items.
        session.Backend.Update(d => d["datalog_tables"]!.AsObject().Remove("ECM_SIM1"));
        await session.Flasher.ReadFullIdData();
        await Poll(session);
        await Said(session, "No Datalogging Parameters Found!");
    }

    [Fact]
    public async Task EditOffersEverySupportedItemWithTheVisibleOnesMarked()
    {
        await using var session = await Connected();
        await Poll(session);
        using var shown = new Shown(session);
        // Items 3 and 4 are supported but not visible by default, so they are missing here.
        Assert.Equal([1, 2, 6, 20, 22], shown.LastIds);

        // The edit emits a second list with every supported item, the visible ones marked.
        session.Flasher.EditDataloggingItems(false);
        await shown.Next(2);
        Assert.Equal([1, 2, 3, 4, 6, 20, 22], shown.LastIds);
        Assert.Equal([1, 2, 6, 20, 22], shown.LastMarked);

        // A saved selection: the next edit marks it.
        Mark(session, 2, false);
        Assert.True(await session.Flasher.UpdateVisibleDatalogItems());
        // Ends the page's subscription before the next save.
        shown.Dispose();
        // With the page gone, a save still works.
        Assert.True(await session.Flasher.UpdateVisibleDatalogItems());
        // The next poll starts from the saved selection, so item 2 stays unmarked in the next
        // edit.
        await Poll(session);
        using var again = new Shown(session);
        session.Flasher.EditDataloggingItems(false);
        await again.Next(2);
        Assert.Equal([1, 6, 20, 22], again.LastMarked);

        // These marks are not saved; editing with true discards them along with the saved
        // selection and marks the original defaults again.
        Mark(session, 3, true);
        Mark(session, 20, false);
        session.Flasher.EditDataloggingItems(true);
        await again.Next(3);
        Assert.Equal([1, 2, 3, 4, 6, 20, 22], again.LastIds);
        Assert.Equal([1, 2, 6, 20, 22], again.LastMarked);
    }

    [Fact]
    public async Task UpdateVisibleItemsDropsHiddenOnesAndSavesSmallSelections()
    {
        // Item 3 gets a 500-byte response, so a selection that includes it is too large to save.
        await using var session = await Connected(d => Row(d, 3)["resp_len"] = 500);
        await Poll(session);
        using (var shown = new Shown(session))
        {
            session.Flasher.EditDataloggingItems(false);
            await shown.Next(2);
            Mark(session, 2, false);
            // A small selection saves and returns true, and the open page gets the list without
            // the hidden item.
            Assert.True(await session.Flasher.UpdateVisibleDatalogItems());
            Assert.Equal([1, 6, 20, 22], shown.LastIds);

            session.Flasher.EditDataloggingItems(false);
            // Four emissions by now: the first list, the edit, the save and this edit.
            await shown.Next(4);
            Mark(session, 3, true);
            // The save returns false, yet the shown list still includes item 3.
            Assert.False(await session.Flasher.UpdateVisibleDatalogItems());
            Assert.Equal([1, 3, 6, 20, 22], shown.LastIds);
        }

        // The saved selection replaces the defaults; the one above 500 bytes was not saved.
        await Poll(session);
        using var again = new Shown(session);
        Assert.Equal([1, 6, 20, 22], again.LastIds);
    }

    /// <summary>
    /// One item's state, taken in its PropertyChanged handler at a value change.
    /// </summary>
    sealed record Reading(int Id, int Raw, double Value, bool Warning, string Unit, string? Text);

    [Fact]
    public async Task DiagnosticDataShowsTheDefaultItemsAtOnceThenLiveValues()
    {
        // Engine load (factor 0.392157, %): gauge up to 10 %, warning above 5 %.
        await using var session = await Connected(d => { Row(d, 1)["metric_gauge_max"] = 10; Row(d, 1)["maxWarningValue"] = 5; });
        await Poll(session);
        var readings = new List<Reading>();
        // Handlers are attached before any subscription, so the first live values are caught.
        foreach (var item in session.Flasher.VehicleConfig.AppDatalogTable)
            item.PropertyChanged += (_, e) =>
            {
                // Enum items are recorded on a Value change, all others on a StrValue change.
                if (e.PropertyName == (item.VisibleUnit?.UnitName == "enum" ? nameof(item.Value) : nameof(item.StrValue)))
                    lock (readings) readings.Add(new(item.ID, item.Raw_value, item.Value, item.WarningActive, item.VisibleUnit!.UnitName, item.Enum_text));
            };
        bool Seen(Func<Reading, bool> match) { lock (readings) return readings.Any(match); }

        using (var shown = new Shown(session))
        {
            // The default list arrives on subscribing, before any live value.
            Assert.Equal(1, shown.Count);
            Assert.Equal([1, 2, 6, 20, 22], shown.LastIds);
            // E.g. raw 20 gives 20 × 0.392157 = 7.84, rounded to 7.8.
            double Load(int raw) => Math.Round(raw * 0.392157, 1);
            // Three ranges are awaited: below the warning limit 5, between 5 and the gauge maximum
            // 10 with the warning on, and past 10, where raw 30 (11.8) is shown as 10.
            await AppSession.Until(() => Seen(r => r.Id == 1 && r.Raw > 5 && r.Value == Load(r.Raw) && !r.Warning && r.Unit == "%"));
            await AppSession.Until(() => Seen(r => r.Id == 1 && r.Value == Load(r.Raw) && r.Value is > 5 and < 10 && r.Warning));
            await AppSession.Until(() => Seen(r => r.Id == 1 && Load(r.Raw) > 10 && r.Value == 10 && r.Warning));
            Assert.False(Seen(r => r.Id == 1 && r.Value > 10));
            // Item 2 shows raw minus 40 in °C, e.g. raw 100 gives 60.
            await AppSession.Until(() => Seen(r => r.Id == 2 && r.Raw > 0 && r.Value == r.Raw - 40 && r.Unit == "°C"));
            Assert.True(Seen(r => r.Id == 22 && r.Raw == 1 && r.Text == "First") && Seen(r => r.Id == 22 && r.Raw == 2 && r.Text == "Second"));
        }

        // A new subscription after the switch shows item 2 in °F: raw 100 gives 60 × 1.8 + 32 =
        // 140.
        Preferences.Set("unitFormat", "imperial");
        using var imperial = new Shown(session);
        await AppSession.Until(() => Seen(r => r.Id == 2 && r.Unit == "°F" && r.Raw > 0 && r.Value == Math.Round((r.Raw - 40) * 1.8 + 32)));
    }
}
