// Part of the simulated flasher (stands in for the vehicle behind a real flasher's diagnostic
// port): its VIN, control units with their full-ID answers, fault codes, and the CAN answers of
// its control units. Built from flasher-sim.json.
using System.Text.Json.Nodes;

namespace FlasherSimulator;

public sealed class SimulatedControlUnit
{
    internal SimulatedControlUnit(SimData.ControlUnit data)
    {
        FullIdAnswer = (JsonObject)(data.Cu?.DeepClone() ?? new JsonObject());
        Protocol = data.Protocol ?? "";
        RequestAddress = SimData.Number(data.Request);
        ResponseAddress = SimData.Number(data.Response);
        AnswersObd = data.Obd;
        SupportedPids = data.SupportedPids.Select(p => SimData.Number(p)!.Value).ToHashSet();
        Dids = data.Dids.ToDictionary(d => SimData.Number(d.Key)!.Value, d => Convert.FromHexString(d.Value));
        Addresses = data.Addresses.ToDictionary(a => (uint)SimData.Number(a.Key)!.Value, a => Convert.FromHexString(a.Value));
    }

    /// <summary>The unit's answer in the full ID ("cu" entry): controller_type, ecu_type, hw, sw1.</summary>
    public JsonObject FullIdAnswer { get; }
    public string Protocol { get; }
    /// <summary>Physical CAN request address, or null for a unit that no CAN request reaches.</summary>
    public int? RequestAddress { get; }
    public int? ResponseAddress { get; }
    /// <summary>Answers OBD requests to the functional address 0x7DF.</summary>
    public bool AnswersObd { get; }
    public HashSet<int> SupportedPids { get; }
    public Dictionary<int, byte[]> Dids { get; }
    public Dictionary<uint, byte[]> Addresses { get; }

    /// <summary>The unit's answer to a request, or null when it stays silent.</summary>
    internal byte[]? Answer(IReadOnlyList<byte> request)
    {
        if (request.Count == 0) return null;
        var service = request[0];
        switch (service)
        {
            case 0x01:
                if (request.Count < 2) return [0x7F, 0x01, 0x13];
                int pid = request[1];
                // A block of PIDs is answered where PID 0 or the block's own PID is supported.
                if (pid % 0x20 == 0 && (pid == 0 || SupportedPids.Contains(pid)))
                {
                    uint bitmap = 0;
                    foreach (var supported in SupportedPids)
                        if (supported > pid && supported <= pid + 0x20)
                            bitmap |= 1u << (31 - (supported - pid - 1));
                    return [0x41, (byte)pid, (byte)(bitmap >> 24), (byte)(bitmap >> 16), (byte)(bitmap >> 8), (byte)bitmap];
                }
                return SupportedPids.Contains(pid) ? [0x41, (byte)pid, 0x00] : null;
            case 0x22:
                if (request.Count != 3) return [0x7F, 0x22, 0x13];
                int did = request[1] << 8 | request[2];
                return Dids.TryGetValue(did, out var didData)
                    ? [0x62, request[1], request[2], .. didData]
                    : [0x7F, 0x22, 0x31];
            case 0x23:
                if (request.Count != 5) return [0x7F, 0x23, 0x13];
                uint address = (uint)(request[1] << 24 | request[2] << 16 | request[3] << 8 | request[4]);
                return Addresses.TryGetValue(address, out var memory)
                    ? [0x63, .. memory]
                    : [0x7F, 0x23, 0x31];
            default:
                return [0x7F, service, 0x11];
        }
    }
}

public sealed class SimulatedVehicle
{
    readonly object gate = new();
    readonly List<string> dtcs;

    internal SimulatedVehicle(SimData.Vehicle data)
    {
        Vin = data.Vin ?? "";
        dtcs = [.. data.Dtcs];
        ControlUnits = data.ControlUnits.Select(c => new SimulatedControlUnit(c)).ToArray();
        Broadcasts = data.Broadcasts.ToDictionary(b => SimData.Number(b.Address)!.Value, b => Convert.FromHexString(b.Data ?? ""));
    }

    public string Vin { get; }
    public IReadOnlyList<SimulatedControlUnit> ControlUnits { get; }
    /// <summary>CAN addresses that send frames once registered, with the bytes after the frame counter.</summary>
    public IReadOnlyDictionary<int, byte[]> Broadcasts { get; }


    bool HasProtocol(string protocol) => ControlUnits.Any(c => c.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase));

    /// <summary>The codes stored in the control units on that protocol.</summary>
    internal List<string> ReadDtcs(string protocol) { lock (gate) return HasProtocol(protocol) ? [.. dtcs] : []; }

    internal void ClearDtcs(string protocol) { lock (gate) if (HasProtocol(protocol)) dtcs.Clear(); }

    /// <summary>The units that a scan finds; with an address, only the unit reached there.</summary>
    internal IEnumerable<SimulatedControlUnit> Scan(int? address) =>
        address == null ? ControlUnits : ControlUnits.Where(c => c.RequestAddress == address);

    /// <summary>
    /// The answer on the bus to a request sent to txAddress, as heard on rxAddress: the unit
    /// reached there (0x7DF reaches every OBD unit) answers from its response address.
    /// </summary>
    internal byte[]? Answer(int txAddress, int rxAddress, IReadOnlyList<byte> request)
    {
        foreach (var unit in ControlUnits)
        {
            bool reached = unit.RequestAddress != null && (unit.RequestAddress == txAddress || (txAddress == 0x7DF && unit.AnswersObd));
            if (!reached || unit.ResponseAddress != rxAddress) continue;
            var answer = unit.Answer(request);
            if (answer != null) return answer;
        }
        return null;
    }
}
