// Stands in for a flasher, the BLE dongle on the vehicle's diagnostic port that the app drives.
// It serves the GATT services that BleServiceShiny uses, answers what it is sent in the formats
// that BleServiceShiny reads and the app's models fix (JSON keys by JsonPropertyName), and follows
// the writes it receives; nothing is played from a script. Notifications come after the write
// that causes them, from a background thread.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shiny.BluetoothLE;
using Shiny.BluetoothLE.Intrastructure;
using WelvaNia.Models;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.BLE;
using static WelvaNia.Services.BLE.BleServiceDataTypes;

namespace FlasherSimulator;

/// <summary>Launch-control values; on the characteristic "SS,RRRR,BBBB,TT,KKKK" in hex.</summary>
public readonly record struct SimLaunchControl(int State, int Rpm, int Boost, int Trac, int Token)
{
    public override string ToString() => $"{State:X2},{Rpm:X4},{Boost:X4},{Trac:X2},{Token:X4}";
}

public sealed class SimulatedFlasher : GattDevice
{
    static int instances;

    // Characteristics, lower case, where BleServiceShiny looks them up.
    static readonly string StateSvc = L(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID);
    static readonly string ForceCh = L(FlasherUuids.STATESERVICE_FORCE_CHARACTERISTIC);
    static readonly string AboCh = L(FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC);
    static readonly string CommandCh = L(FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
    static readonly string EventCh = L(FlasherUuids.STATESERVICE_EVENT_CHARACTERISTIC);
    static readonly string MsgCh = L(FlasherUuids.STATESERVICE_MSG_CHARACTERISTIC);
    static readonly string FshCh = L(FlasherUuids.STATESERVICE_FSH_CHARACTERISTIC);
    static readonly string LedCh = L(FlasherUuids.STATESERVICE_LED_CHARACTERISTIC);
    static readonly string LaunchCh = L(FlasherUuids.LAUNCH_CTRL_SETTINGS_CHARACTERISTIC);
    static readonly string FidCh = L(FlasherUuids.DATASERVICE_CU_FID_CHARACTERISTIC);
    static readonly string DebugCh = L(FlasherUuids.STATESERVICE_DEBUG_CHARACTERISTIC);
    static readonly string CanCh = L(FlasherUuids.CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID);
    static readonly string FlashSvc = L(FlasherUuids.FLASHSERVICE_SERVICE_UUID);
    static readonly string FlashBytesCh = L(FlasherUuids.FLASHSERVICE_BYTE_CHARACTERISTIC_UUID);
    static readonly string FlashStateCh = L(FlasherUuids.FLASHSERVICE_STATE_CHARACTERISTIC_UUID);
    static readonly string FlashLengthCh = L(FlasherUuids.FLASHSERVICE_LENGTH_CHARACTERISTIC_UUID);
    static readonly string UpdaterSvc = L(FlasherUuids.UPDATER_SERVICE_UUID);
    static readonly string UpdaterBytesCh = L(FlasherUuids.UPDATER_BYTE_CHARACTERISTIC_UUID);
    static readonly string UpdaterStateCh = L(FlasherUuids.UPDATER_STATE_CHARACTERISTIC_UUID);
    static readonly string UpdaterLengthCh = L(FlasherUuids.UPDATER_LENGTH_CHARACTERISTIC_UUID);
    static readonly string UpdaterVersionCh = L(FlasherUuids.UPDATER_VERSION_CHARACTERISTIC_UUID);
    static readonly string DiagSvc = L(FlasherUuids.DIAGNOSTIC_SERVICE_UUID);
    static readonly string DtcCh = L(FlasherUuids.DIAGNOSTIC_DTC_CHARACTERISTIC_UUID);

    static (string, string[])[] Gatt() =>
    [
        (StateSvc, [ForceCh, AboCh, CommandCh, EventCh, MsgCh, FshCh, LedCh, LaunchCh, FidCh, DebugCh, CanCh]),
        (FlashSvc, [FlashBytesCh, FlashStateCh, FlashLengthCh]),
        (UpdaterSvc, [UpdaterBytesCh, UpdaterStateCh, UpdaterLengthCh, UpdaterVersionCh]),
        (DiagSvc, [L(FlasherUuids.DIAGNOSTIC_HANDLER_CHARACTERISTIC_UUID), L(FlasherUuids.DIAGNOSTIC_DATASTREAM_CHARACTERISTIC_UUID),
                   L(FlasherUuids.DIAGNOSTIC_DATAFILE_CHARACTERISTIC_UUID), DtcCh]),
    ];

    /// <summary>The flash service asks for an acknowledgement after each block of this many bytes.</summary>
    public const int HandshakeSize = 4096;

    readonly object gate = new();
    string firmware;
    string stateText = "idle";
    bool flashingActive;
    int progress;
    bool jobRunning;
    readonly Dictionary<int, byte[]> files = [];
    string storedFullId;
    string dtcAnswer;
    int ledBrightness;
    string ledText = "";
    string lastMessage = "";
    SimLaunchControl launchControl;
    readonly List<CommonEventDataType> events;
    readonly List<(uint Id, ushort Sub)> pendingEvents = [];
    bool eventPumpRunning;
    bool recoveryPending, failNextFlash;
    int? loseBlock;
    readonly List<string> commands = [], consoleCommands = [], canRequests = [], launchControlWrites = [];
    readonly List<CommonEventDataType> removedEvents = [];
    readonly Dictionary<int, Timer> broadcastTimers = [];
    int reboots, scans, flashes;
    byte[]? lastFlashedFile, firmwareImage;

    // Flash-service transfer in progress.
    int transferType;
    byte[]? transferBuffer;
    int transferReceived, sinceHandshake;

    // Updater transfer in progress.
    enum FirmwareLayout { LengthPrefixed, Raw, Numbered }
    FirmwareLayout firmwareLayout;
    byte[]? firmwareBuffer;
    int firmwareReceived, firmwarePacketSize, nextBlock;
    // Below BLE 10 the flasher is ready for packets 1 s after the header and drops earlier ones.
    DateTime firmwareReadyAt;

    internal SimulatedFlasher(SimData.Flasher definition, SimData data)
        : base($"flasher:{definition.Serial}:{Interlocked.Increment(ref instances)}", Gatt())
    {
        Serial = definition.Serial;
        Name = definition.Name;
        firmware = definition.Firmware;
        BleVersion = definition.Ble;
        Vehicle = new SimulatedVehicle(data.VehicleData);
        ledBrightness = data.LedBrightness;
        var lc = data.LaunchControl;
        launchControl = new SimLaunchControl(lc.State, lc.Rpm, lc.Boost, lc.Trac, SimData.Number(lc.Token) ?? 0);
        events = definition.Events.Select(Copy).ToList();
        // It remembers the vehicle from its last scan.
        storedFullId = FullIdJson(Vehicle.Scan(null));
        dtcAnswer = JsonSerializer.Serialize(new FlasherDTCListType { Protocol = "", DTCs = [] });
    }

    // ---------------------------------------------------------------- identity

    public string Serial { get; }
    public override string Name { get; }
    public int BleVersion { get; }
    public SimulatedVehicle Vehicle { get; }

    public string FirmwareVersion
    {
        get { lock (gate) return firmware; }
        set { lock (gate) firmware = value; }
    }

    /// <summary>Advertised: name, and the BLE version as the manufacturer data's first byte.</summary>
    public override AdvertisementData Advertisement =>
        new(Name, new ManufacturerData([(byte)BleVersion]));

    // ---------------------------------------------------------------- what tests set and read

    /// <summary>Refuses connections (the app's ERR_CONNECTION_FAILED).</summary>
    public bool CannotConnect { get; set; }
    /// <summary>Reading ABO or FORCE fails (the app's ERR_FLASHER_DATA_NOT_READABLE).</summary>
    public bool StateUnreadable { get; set; }
    /// <summary>The next fcFlash or fcRecover ends in "problem" halfway.</summary>
    public bool FailNextFlash { get { lock (gate) return failNextFlash; } set { lock (gate) failNextFlash = value; } }
    /// <summary>A firmware block (BLE 15 and above, which number their blocks) to lose once and ask for again.</summary>
    public int? LoseFirmwareBlock { get { lock (gate) return loseBlock; } set { lock (gate) loseBlock = value; } }

    /// <summary>Changes the state and notifies it, as the flasher does on its own.</summary>
    public void SetState(string state, bool flashing = false, int progressPercent = 0)
    {
        lock (gate)
        {
            stateText = state;
            flashingActive = flashing;
            progress = progressPercent;
            var frame = Encoding.UTF8.GetBytes("\0" + JsonSerializer.Serialize(StateNow()) + "\0");
            Notify(StateSvc, AboCh, frame);
            Notify(StateSvc, ForceCh, frame);
        }
    }

    /// <summary>Sends a text on the MSG characteristic.</summary>
    public void SendMessage(string text)
    {
        lock (gate)
        {
            lastMessage = text;
            Notify(StateSvc, MsgCh, Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>Changes the LED and sends its text on the LED characteristic.</summary>
    public void SendLed(string text)
    {
        lock (gate)
        {
            ledText = text;
            Notify(StateSvc, LedCh, Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>Sends a line on the debug characteristic.</summary>
    public void SendDebugLine(string line) => Notify(StateSvc, DebugCh, Encoding.UTF8.GetBytes(line));

    public IReadOnlyList<CommonEventDataType> Events { get { lock (gate) return events.Select(Copy).ToArray(); } }
    public IReadOnlyList<CommonEventDataType> RemovedEvents { get { lock (gate) return removedEvents.Select(Copy).ToArray(); } }

    /// <summary>Bytes kept by file type (FlasherFileType: 1 flash, 2 configuration, 3 diagnostic list).</summary>
    public byte[]? GetFile(int fileType) { lock (gate) return files.TryGetValue(fileType, out var f) ? f.ToArray() : null; }
    public void StoreFile(int fileType, byte[]? content) { lock (gate) { if (content == null) files.Remove(fileType); else files[fileType] = content.ToArray(); } }
    public byte[]? FlashFile => GetFile((int)FlasherFileType.FLASH_FILE);
    public byte[]? ConfigurationFile => GetFile((int)FlasherFileType.CONFIGURATION_FILE);
    public byte[]? DiagnosticListFile => GetFile((int)FlasherFileType.DIAGNOSTIC_LIST_FILE);
    /// <summary>The file that the last successful flash wrote.</summary>
    public byte[]? LastFlashedFile { get { lock (gate) return lastFlashedFile?.ToArray(); } }
    /// <summary>The last firmware image received in full.</summary>
    public byte[]? FirmwareImage { get { lock (gate) return firmwareImage?.ToArray(); } }

    /// <summary>Forgets the control units' answers, as a flasher that has not scanned yet.</summary>
    public void ClearStoredFullId() { lock (gate) storedFullId = new JsonObject { ["vin"] = "", ["cu"] = null }.ToJsonString(); }

    public int LedBrightness { get { lock (gate) return ledBrightness; } set { lock (gate) ledBrightness = value; } }
    public bool RecoveryPending { get { lock (gate) return recoveryPending; } set { lock (gate) recoveryPending = value; } }

    public IReadOnlyList<string> Commands { get { lock (gate) return commands.ToArray(); } }
    public IReadOnlyList<string> ConsoleCommands { get { lock (gate) return consoleCommands.ToArray(); } }
    /// <summary>Each CAN request as written (JSON), broadcast registrations included.</summary>
    public IReadOnlyList<string> CanRequests { get { lock (gate) return canRequests.ToArray(); } }
    public IReadOnlyList<string> LaunchControlWrites { get { lock (gate) return launchControlWrites.ToArray(); } }
    public int RebootCount { get { lock (gate) return reboots; } }
    public int ScanCount { get { lock (gate) return scans; } }
    public int FlashCount { get { lock (gate) return flashes; } }

    /// <summary>Restarts: the link drops, the state starts again at "idle"; it stays in range.</summary>
    public void Reboot()
    {
        DropLink();
        lock (gate)
        {
            reboots++;
            stateText = "idle";
            flashingActive = false;
            progress = 0;
        }
    }

    internal void Stop()
    {
        DropLink();
        StopBroadcasts();
    }

    public override string ToString() => $"{Name} (fw {FirmwareVersion}, BLE {BleVersion})";

    // ---------------------------------------------------------------- GATT

    protected override string? RefuseConnection() => CannotConnect ? "the flasher does not accept the connection" : null;

    protected override void OnDisconnected()
    {
        StopBroadcasts();
        lock (gate)
        {
            transferBuffer = null;
            firmwareBuffer = null;
            pendingEvents.Clear();
        }
    }

    protected override void OnSubscribed(string service, string characteristic)
    {
        if (service == StateSvc && characteristic == EventCh)
        {
            lock (gate) QueueEvents(events);
        }
    }

    protected override byte[] OnRead(string service, string characteristic)
    {
        lock (gate)
        {
            if (service == StateSvc && (characteristic == AboCh || characteristic == ForceCh))
            {
                if (StateUnreadable) throw new IOException($"{Name}: reading the state failed (GATT error)");
                return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(StateNow()));
            }
            if (service == StateSvc && characteristic == FidCh) return Encoding.UTF8.GetBytes(storedFullId);
            if (service == StateSvc && characteristic == LaunchCh) return Encoding.ASCII.GetBytes(launchControl.ToString());
            if (service == StateSvc && characteristic == LedCh) return Encoding.UTF8.GetBytes(ledText);
            if (service == StateSvc && characteristic == MsgCh) return Encoding.UTF8.GetBytes(lastMessage);
            if (service == DiagSvc && characteristic == DtcCh) return Encoding.UTF8.GetBytes(dtcAnswer);
            if (service == UpdaterSvc && characteristic == UpdaterVersionCh) return Encoding.ASCII.GetBytes(firmware);
            return [];
        }
    }

    protected override void OnWrite(string service, string characteristic, byte[] data, bool withResponse)
    {
        if (service == StateSvc && characteristic == CommandCh) OnCommand(Text(data));
        else if (service == StateSvc && characteristic == EventCh) OnEventWrite(data);
        else if (service == StateSvc && characteristic == LaunchCh) OnLaunchControlWrite(Text(data));
        else if (service == StateSvc && characteristic == DebugCh) OnConsoleCommand(Text(data));
        else if (service == StateSvc && characteristic == CanCh) OnCanMessage(Text(data));
        else if (service == FlashSvc && characteristic == FlashLengthCh) OnFlashLength(data);
        else if (service == FlashSvc && characteristic == FlashBytesCh) OnFlashBytes(data);
        else if (service == UpdaterSvc && characteristic == UpdaterLengthCh) OnFirmwareLength(data);
        else if (service == UpdaterSvc && characteristic == UpdaterBytesCh) OnFirmwareBytes(data);
        else throw new InvalidOperationException($"{Name}: characteristic {characteristic} is not writable");
    }

    // ---------------------------------------------------------------- command characteristic

    void OnCommand(string command)
    {
        lock (gate) commands.Add(command);
        bool known = true;
        if (command == "fcScan" || command.StartsWith("fcScan "))
            _ = ScanJob(command.Length > 6 ? command[6..].Trim() : "");
        else if (command == "fcFlash")
            _ = FlashJob(recover: false);
        else if (command == "fcRecover")
            _ = FlashJob(recover: true);
        else if (command == "sfErase")
            StoreFile((int)FlasherFileType.FLASH_FILE, null);
        else if (command.StartsWith("sfBright:") && int.TryParse(command[9..], out var brightness))
            LedBrightness = brightness;
        else if (command == "sfReboot!")
            Later(200, Reboot);
        else if (command == "fcReset")
            RecoveryPending = false;
        else if (command.StartsWith("dcRdDTC:"))
        {
            var protocol = command[8..];
            Later(200, () =>
            {
                var answer = JsonSerializer.Serialize(new FlasherDTCListType { Protocol = protocol, DTCs = Vehicle.ReadDtcs(protocol) });
                lock (gate) dtcAnswer = answer;
                Notify(DiagSvc, DtcCh, Encoding.UTF8.GetBytes(answer));
            });
        }
        else if (command.StartsWith("dcClrDTC:"))
            Vehicle.ClearDtcs(command[9..]);
        else if (command == "sfRecover" || command.StartsWith("sfFab") || command.StartsWith("abo:") || command.StartsWith("force:"))
        {
            // Accepted; the flasher's own factory recovery and notification masks are not simulated further.
        }
        else known = false;
        Later(50, () => Notify(StateSvc, CommandCh, Encoding.UTF8.GetBytes(command + (known ? ":OK" : ":ERR"))));
    }

    /// <summary>fcScan: asks the vehicle's control units, stores and notifies the full ID, then goes online.</summary>
    async Task ScanJob(string address)
    {
        int? only = null;
        if (address.Length > 0)
        {
            try { only = SimData.Number(address); }
            catch (FormatException) { only = -1; }
        }
        await Task.Delay(100);
        lock (gate)
        {
            if (jobRunning) return;
            scans++;
        }
        SetState("scanning");
        await Task.Delay(150);
        var fullId = FullIdJson(Vehicle.Scan(only));
        lock (gate)
        {
            storedFullId = fullId;
            Notify(StateSvc, FidCh, Encoding.UTF8.GetBytes(fullId));
        }
        await Task.Delay(100);
        SetState("online");
    }

    /// <summary>fcFlash / fcRecover: writes the stored flash file into the control unit.</summary>
    async Task FlashJob(bool recover)
    {
        byte[]? file;
        bool fail;
        lock (gate)
        {
            if (jobRunning) return;
            jobRunning = true;
            file = files.GetValueOrDefault((int)FlasherFileType.FLASH_FILE);
            fail = failNextFlash;
            failNextFlash = false;
        }
        try
        {
            await Task.Delay(150);
            if (file is not { Length: > 0 })
            {
                SendMessage("No flash file stored");
                SendLed("red");
                SetState("problem");
                return;
            }
            var label = recover ? "recovering" : "flashing";
            SendMessage(recover ? "Recovering control unit" : "Flashing control unit");
            SendLed("blue blinking");
            for (int percent = 0; percent <= 100; percent += 10)
            {
                if (fail && percent == 50)
                {
                    RecoveryPending = true;
                    SetState("problem", false, percent);
                    SendMessage(recover ? "Recovery failed" : "Flashing failed");
                    SendLed("red");
                    return;
                }
                SetState(label, true, percent);
                await Task.Delay(50);
            }
            lock (gate)
            {
                flashes++;
                lastFlashedFile = file;
                if (recover) recoveryPending = false;
            }
            SetState("Flashing Successful", false, 100);
            SendMessage(recover ? "Recovery done" : "Flashing done");
            SendLed("green");
        }
        finally
        {
            lock (gate) jobRunning = false;
        }
    }

    // ---------------------------------------------------------------- events

    void OnEventWrite(byte[] data)
    {
        if (data.Length == 0) return;
        // DATETIME_WRITE (the app's clock) is taken and not kept: stored events keep the data file's times.
        if (data[0] == (byte)MessageType.EVENT_REMOVE && data.Length >= 7)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
            var sub = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5));
            lock (gate)
            {
                foreach (var removed in events.Where(e => e.EventId == id && e.EventSubId == sub).ToArray())
                {
                    events.Remove(removed);
                    removedEvents.Add(removed);
                }
            }
        }
    }

    /// <summary>
    /// Notifies the events one after another, starting 300 ms after the subscription. An event
    /// longer than one notification (the MTU less 3) goes in chunks; each but the last ends with
    /// the marker byte 0x04.
    /// </summary>
    void QueueEvents(IEnumerable<CommonEventDataType> toSend)
    {
        lock (gate)
        {
            foreach (var e in toSend)
                if (!pendingEvents.Contains((e.EventId, e.EventSubId))) pendingEvents.Add((e.EventId, e.EventSubId));
            if (eventPumpRunning || pendingEvents.Count == 0) return;
            eventPumpRunning = true;
        }
        _ = PumpEvents();
    }

    async Task PumpEvents()
    {
        await Task.Delay(300);
        while (true)
        {
            lock (gate)
            {
                if (pendingEvents.Count == 0 || !HasSubscribers(StateSvc, EventCh))
                {
                    pendingEvents.Clear();
                    eventPumpRunning = false;
                    return;
                }
                var (id, sub) = pendingEvents[0];
                pendingEvents.RemoveAt(0);
                var stored = events.FirstOrDefault(e => e.EventId == id && e.EventSubId == sub);
                if (stored != null)
                {
                    var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stored));
                    int size = Mtu - 4;
                    for (int at = 0; at < json.Length; at += size)
                        Notify(StateSvc, EventCh, json.Length - at > size ? [.. json.AsSpan(at, size), 0x04] : json[at..]);
                }
            }
        }
    }

    // ---------------------------------------------------------------- launch control, console

    void OnLaunchControlWrite(string text)
    {
        lock (gate) launchControlWrites.Add(text);
        var fields = text.Split(',');
        if (fields.Length != 5) return;
        try
        {
            var values = fields.Select(f => Convert.ToInt32(f.Trim(), 16)).ToArray();
            // Applied: the flasher's launch control is back to lcOK with the new values.
            lock (gate) launchControl = new SimLaunchControl((int)LCState.lcOK, values[1], values[2], values[3], values[4]);
        }
        catch (FormatException) { }
    }

    void OnConsoleCommand(string command)
    {
        lock (gate) consoleCommands.Add(command);
        Later(100, () => SendDebugLine($"{command}: OK"));
    }

    // ---------------------------------------------------------------- custom CAN

    void OnCanMessage(string json)
    {
        lock (gate) canRequests.Add(json);
        FlasherCustomCanMessage? request;
        try { request = JsonSerializer.Deserialize<FlasherCustomCanMessage>(json); }
        catch (JsonException) { return; }
        if (request == null) return;
        if (request.CanMsgType == CanMsgType.BROADCAST)
        {
            StartBroadcast(request.RxAddr);
            return;
        }
        if (!request.Withresponse) return;
        var answer = Vehicle.Answer(request.TxAddr, request.RxAddr, request.TxData);
        if (answer != null)
            Later(40, () => Notify(StateSvc, CanCh, CanFrame(request.RxAddr, answer)));
    }

    void StartBroadcast(int address)
    {
        lock (gate)
        {
            if (!IsConnected || broadcastTimers.ContainsKey(address) || !Vehicle.Broadcasts.TryGetValue(address, out var payload)) return;
            int counter = -1;
            broadcastTimers[address] = new Timer(_ =>
            {
                var n = (byte)Interlocked.Increment(ref counter);
                Notify(StateSvc, CanCh, CanFrame(address, [n, .. payload]));
            }, null, 100, 100);
        }
    }

    void StopBroadcasts()
    {
        lock (gate)
        {
            foreach (var timer in broadcastTimers.Values) timer.Dispose();
            broadcastTimers.Clear();
        }
    }

    /// <summary>{"rxadr":..,"rxdata":[..]} and a closing NUL, as the flasher sends a frame it heard.</summary>
    static byte[] CanFrame(int address, IEnumerable<byte> data) =>
        [.. JsonSerializer.SerializeToUtf8Bytes(new FlasherCustomCanMessageResponse { RxAddr = address, RxData = data.ToList() }), 0];

    // ---------------------------------------------------------------- flash service (files)

    void OnFlashLength(byte[] data)
    {
        string? error = null;
        int length = 0;
        lock (gate)
        {
            transferBuffer = null;
            if (data.Length != 5) error = "ERR:LENGTH";
            else if (!Enum.IsDefined(typeof(FlasherFileType), (int)data[0])) error = "ERR:TYPE";
            else
            {
                length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
                if (length < 0) error = "ERR:LENGTH";
                else
                {
                    transferType = data[0];
                    transferBuffer = new byte[length];
                    transferReceived = 0;
                    sinceHandshake = 0;
                }
            }
        }
        var mtu = Mtu;
        Later(50, () =>
        {
            Notify(FlashSvc, FlashStateCh, Encoding.ASCII.GetBytes(error ?? $"OK:MTU[{mtu}]:HS[{HandshakeSize}]"));
            if (error == null && length == 0)
            {
                lock (gate) CompleteTransfer();
                Notify(FlashSvc, FlashStateCh, "OK:DONE"u8.ToArray());
            }
        });
    }

    void OnFlashBytes(byte[] data)
    {
        string? reply = null;
        lock (gate)
        {
            if (transferBuffer == null) reply = "ERR:NO:LENGTH";
            else if (data.Length > transferBuffer.Length - transferReceived) reply = "ERR:OVERFLOW";
            else
            {
                data.CopyTo(transferBuffer, transferReceived);
                transferReceived += data.Length;
                sinceHandshake += data.Length;
                if (transferReceived == transferBuffer.Length)
                {
                    CompleteTransfer();
                    reply = "OK:DONE";
                }
                else if (sinceHandshake >= HandshakeSize)
                {
                    sinceHandshake -= HandshakeSize;
                    reply = "OK:SEND:PAYLOAD";
                }
            }
        }
        if (reply != null) Later(20, () => Notify(FlashSvc, FlashStateCh, Encoding.ASCII.GetBytes(reply)));
    }

    void CompleteTransfer()
    {
        if (transferBuffer == null) return;
        files[transferType] = transferBuffer;
        transferBuffer = null;
    }

    // ---------------------------------------------------------------- updater service (firmware)

    void OnFirmwareLength(byte[] data)
    {
        string? error = null;
        lock (gate)
        {
            firmwareBuffer = null;
            if (data.Length < 5) error = "ERR:HEADER";
            else
            {
                var length = BinaryPrimitives.ReadInt32LittleEndian(data);
                if (BleVersion <= 9)
                {
                    // Packets: [payload length][payload], at most the announced payload size.
                    if (data.Length != 5) error = "ERR:HEADER";
                    firmwareLayout = FirmwareLayout.LengthPrefixed;
                    firmwarePacketSize = data[4] + 1;
                }
                else
                {
                    // 0: raw packets (10 to 14); 1: packets with a block number (15 and above).
                    byte expectedMode = (byte)(BleVersion >= 15 ? 1 : 0);
                    if (data.Length != 7 || data[4] != expectedMode) error = "ERR:HEADER";
                    else
                    {
                        firmwareLayout = BleVersion >= 15 ? FirmwareLayout.Numbered : FirmwareLayout.Raw;
                        firmwarePacketSize = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5));
                        if (firmwareLayout == FirmwareLayout.Numbered && firmwarePacketSize <= 2) error = "ERR:HEADER";
                    }
                }
                if (length <= 0) error = "ERR:HEADER";
                if (error == null)
                {
                    firmwareBuffer = new byte[length];
                    firmwareReceived = 0;
                    nextBlock = 0;
                    firmwareReadyAt = DateTime.UtcNow.AddSeconds(BleVersion <= 9 ? 1 : 0);
                }
            }
        }
        // Flashers below BLE 10 have no updater state notification.
        if (BleVersion >= 10)
            Later(50, () => Notify(UpdaterSvc, UpdaterStateCh, Encoding.ASCII.GetBytes(error ?? "OK")));
    }

    void OnFirmwareBytes(byte[] data)
    {
        string? reply = null;
        byte[]? image = null;
        lock (gate)
        {
            // A packet longer than the size announced in the header is refused (dropped).
            if (firmwareBuffer == null || data.Length > firmwarePacketSize || DateTime.UtcNow < firmwareReadyAt) return;
            switch (firmwareLayout)
            {
                case FirmwareLayout.LengthPrefixed:
                    if (data.Length < 1) return;
                    AppendFirmware(data.AsSpan(1, Math.Min(data[0], data.Length - 1)));
                    break;
                case FirmwareLayout.Raw:
                    AppendFirmware(data);
                    break;
                case FirmwareLayout.Numbered:
                    if (data.Length < 2) return;
                    int block = data[0] << 8 | data[1];
                    if (block != nextBlock)
                        return;
                    if (loseBlock == block)
                    {
                        loseBlock = null;
                        reply = $"ERR:RESEND:AT:{block:X}";
                        break;
                    }
                    int offset = block * (firmwarePacketSize - 2);
                    int count = Math.Clamp(firmwareBuffer.Length - offset, 0, data.Length - 2);
                    data.AsSpan(2, count).CopyTo(firmwareBuffer.AsSpan(offset));
                    firmwareReceived = offset + count;
                    nextBlock++;
                    break;
            }
            if (reply == null && firmwareReceived >= firmwareBuffer.Length)
            {
                image = firmwareBuffer;
                firmwareBuffer = null;
                firmwareImage = image;
            }
        }
        if (reply != null) Later(20, () => Notify(UpdaterSvc, UpdaterStateCh, Encoding.ASCII.GetBytes(reply)));
        if (image != null) RunImage(image);
    }

    void AppendFirmware(ReadOnlySpan<byte> payload)
    {
        int count = Math.Min(payload.Length, firmwareBuffer!.Length - firmwareReceived);
        payload[..count].CopyTo(firmwareBuffer.AsSpan(firmwareReceived));
        firmwareReceived += count;
    }

    /// <summary>Runs a received image: its header "FWIMG:&lt;version&gt;\n" names the version; about 1 s later it reboots into it.</summary>
    void RunImage(byte[] image)
    {
        var prefix = "FWIMG:"u8;
        int end = Array.IndexOf(image, (byte)'\n');
        if (!image.AsSpan().StartsWith(prefix) || end < 0)
        {
            if (BleVersion >= 10) Later(20, () => Notify(UpdaterSvc, UpdaterStateCh, "ERR:IMAGE"u8.ToArray()));
            return;
        }
        var version = Encoding.ASCII.GetString(image, prefix.Length, end - prefix.Length).Trim();
        Later(1000, () =>
        {
            FirmwareVersion = version;
            Reboot();
        });
    }

    // ---------------------------------------------------------------- helpers

    FlasherStateType StateNow() => new()
    {
        SerialNumber = Serial,
        FirmwareVersion = firmware,
        ConnectionState = stateText,
        FlashingStatus = flashingActive,
        Progress = progress
    };

    string FullIdJson(IEnumerable<SimulatedControlUnit> units) => new JsonObject
    {
        ["vin"] = Vehicle.Vin,
        ["cu"] = new JsonArray(units.Select(u => (JsonNode)u.FullIdAnswer.DeepClone()).ToArray())
    }.ToJsonString();

    static CommonEventDataType Copy(CommonEventDataType e) => new()
    {
        EventId = e.EventId, EventSubId = e.EventSubId, Timestamp = e.Timestamp, Content = e.Content
    };

    static string Text(byte[] data) => Encoding.UTF8.GetString(data).Trim('\0').Trim();

    static string L(string uuid) => uuid.ToLowerInvariant();

    static void Later(int milliseconds, Action action) => _ = Task.Run(async () =>
    {
        await Task.Delay(milliseconds);
        try { action(); }
        catch (Exception ex) { Console.Error.WriteLine($"Simulated flasher: {ex}"); }
    });
}
