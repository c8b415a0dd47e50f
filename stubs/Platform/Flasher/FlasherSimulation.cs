// Stands in for the flashers near the phone (the real devices can't be had here): the entry point
// that tests and the example use to set the scene, and the data file (flasher-sim.json, embedded)
// that the flashers and their vehicle come from.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shiny;
using Shiny.BluetoothLE.Intrastructure;
using WelvaNia.Models.Common;

namespace FlasherSimulator;

/// <summary>
/// The simulated flashers. Loaded once from the data file on first use; only the flashers marked
/// in range there are in range. Tests call Reset() to start from that scene again.
/// </summary>
public static class FlasherSimulation
{
    static readonly object gate = new();
    static readonly object resetGate = new();
    static readonly Dictionary<string, SimulatedFlasher> flashers = new(StringComparer.OrdinalIgnoreCase);
    static string? dataText;
    static SimData data = new();
    static bool started;

    /// <summary>Loads the data and sets up the default scene, once.</summary>
    public static void EnsureStarted()
    {
        lock (resetGate)
            if (!started) Reset();
    }

    /// <summary>
    /// Back to the data file's scene: fresh flashers (stored files, events, fault codes as in the
    /// data), only the default ones in range, every link dropped, the adapter available.
    /// </summary>
    public static void Reset()
    {
        lock (resetGate) ResetScene();
    }

    static void ResetScene()
    {
        SimulatedFlasher[] old;
        lock (gate)
        {
            old = flashers.Values.ToArray();
            flashers.Clear();
            started = true;
        }
        foreach (var flasher in old)
        {
            BleRadio.Remove(flasher);
            flasher.Stop();
        }
        BleRadio.AdapterState = AccessState.Available;
        lock (gate)
        {
            dataText ??= LoadDataText();
            data = JsonSerializer.Deserialize<SimData>(dataText)!;
            foreach (var f in data.Flashers)
                flashers[f.Serial] = new SimulatedFlasher(f, data);
        }
        foreach (var f in data.Flashers.Where(f => f.InRange))
            BleRadio.Add(flashers[f.Serial]);
    }

    /// <summary>The phone's Bluetooth adapter; switching it off drops every link and tells the BleDelegates.</summary>
    public static AccessState AdapterState
    {
        get => BleRadio.AdapterState;
        set { EnsureStarted(); BleRadio.AdapterState = value; }
    }

    /// <summary>A flasher by serial number (from the data file or placed by a test).</summary>
    public static SimulatedFlasher Get(string serial)
    {
        EnsureStarted();
        lock (gate)
            return flashers.TryGetValue(serial, out var flasher) ? flasher : throw new KeyNotFoundException($"No simulated flasher {serial}");
    }

    /// <summary>Brings a flasher of the data file into range.</summary>
    public static SimulatedFlasher PlaceInRange(string serial)
    {
        var flasher = Get(serial);
        BleRadio.Add(flasher);
        return flasher;
    }

    /// <summary>
    /// Makes a new flasher with the data file's vehicle and launch-control values (for instance
    /// one per BLE-version group) and brings it into range; it replaces a flasher of that serial.
    /// </summary>
    public static SimulatedFlasher PlaceInRange(string name, string serial, string firmwareVersion, int bleVersion)
    {
        EnsureStarted();
        var flasher = new SimulatedFlasher(new SimData.Flasher { Serial = serial, Name = name, Firmware = firmwareVersion, Ble = bleVersion }, data);
        SimulatedFlasher? replaced;
        lock (gate)
        {
            flashers.TryGetValue(serial, out replaced);
            flashers[serial] = flasher;
        }
        if (replaced != null)
        {
            BleRadio.Remove(replaced);
            replaced.Stop();
        }
        BleRadio.Add(flasher);
        return flasher;
    }

    public static SimulatedFlasher PlaceInRange(SimulatedFlasher flasher)
    {
        BleRadio.Add(flasher);
        return flasher;
    }

    /// <summary>Takes a flasher out of range; its link drops.</summary>
    public static void RemoveFromRange(SimulatedFlasher flasher) => BleRadio.Remove(flasher);

    static string LoadDataText()
    {
        using var stream = typeof(FlasherSimulation).Assembly.GetManifestResourceStream(DataResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {DataResourceName} (stubs/Platform/Flasher/flasher-sim.json) is missing");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public const string DataResourceName = "FlasherSimulator.flasher-sim.json";
}

/// <summary>The data file's shape (flasher-sim.json).</summary>
internal sealed class SimData
{
    [JsonPropertyName("flashers")] public List<Flasher> Flashers { get; set; } = [];
    [JsonPropertyName("led_brightness")] public int LedBrightness { get; set; }
    [JsonPropertyName("launch_control")] public LaunchControlData LaunchControl { get; set; } = new();
    [JsonPropertyName("vehicle")] public Vehicle VehicleData { get; set; } = new();

    internal sealed class Flasher
    {
        [JsonPropertyName("serial")] public string Serial { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("fw")] public string Firmware { get; set; } = "";
        [JsonPropertyName("ble")] public int Ble { get; set; }
        [JsonPropertyName("in_range")] public bool InRange { get; set; }
        [JsonPropertyName("events")] public List<CommonEventDataType> Events { get; set; } = [];
    }

    internal sealed class LaunchControlData
    {
        [JsonPropertyName("state")] public int State { get; set; }
        [JsonPropertyName("rpm")] public int Rpm { get; set; }
        [JsonPropertyName("boost")] public int Boost { get; set; }
        [JsonPropertyName("trac")] public int Trac { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
    }

    internal sealed class Vehicle
    {
        [JsonPropertyName("vin")] public string? Vin { get; set; }
        [JsonPropertyName("dtcs")] public List<string> Dtcs { get; set; } = [];
        [JsonPropertyName("control_units")] public List<ControlUnit> ControlUnits { get; set; } = [];
        [JsonPropertyName("broadcasts")] public List<Broadcast> Broadcasts { get; set; } = [];
    }

    internal sealed class ControlUnit
    {
        [JsonPropertyName("cu")] public JsonObject? Cu { get; set; }
        [JsonPropertyName("protocol")] public string? Protocol { get; set; }
        [JsonPropertyName("request")] public string? Request { get; set; }
        [JsonPropertyName("response")] public string? Response { get; set; }
        [JsonPropertyName("obd")] public bool Obd { get; set; }
        [JsonPropertyName("supported_pids")] public List<string> SupportedPids { get; set; } = [];
        [JsonPropertyName("dids")] public Dictionary<string, string> Dids { get; set; } = [];
        [JsonPropertyName("addresses")] public Dictionary<string, string> Addresses { get; set; } = [];
    }

    internal sealed class Broadcast
    {
        [JsonPropertyName("address")] public string? Address { get; set; }
        [JsonPropertyName("data")] public string? Data { get; set; }
    }

    /// <summary>"0x7E0" or "7E0" as a number; null stays null.</summary>
    internal static int? Number(string? hex) =>
        string.IsNullOrWhiteSpace(hex) ? null : (int)Convert.ToUInt32(hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex, 16);
}
