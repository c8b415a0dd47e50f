// Stands in for Shiny.BluetoothLE's platform plumbing (the namespace keeps the library's spelling,
// which the app's `using` names): the BLE manager and the peripherals that the app gets from a
// scan, and below them the radio (adapter state, devices in range) and the GATT device that a
// simulated flasher (stubs/Platform/Flasher) is built on. No answer is made up here: reads,
// writes and notification subscriptions go to the device, and what it notifies comes back.
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Shiny.BluetoothLE.Intrastructure;

/// <summary>The air around the phone: the adapter's state and the devices in range.</summary>
public static class BleRadio
{
    static readonly object gate = new();
    static readonly List<GattDevice> inRange = [];
    static AccessState adapterState = AccessState.Available;

    /// <summary>Raised after the adapter's state changed; each BLE manager tells its delegates.</summary>
    public static event Action<AccessState>? AdapterStateChanged;

    /// <summary>Switching the adapter off drops every link.</summary>
    public static AccessState AdapterState
    {
        get { lock (gate) return adapterState; }
        set
        {
            lock (gate)
            {
                if (adapterState == value) return;
                adapterState = value;
            }
            if (value != AccessState.Available)
                foreach (var device in InRange) device.DropLink();
            AdapterStateChanged?.Invoke(value);
        }
    }

    public static IReadOnlyList<GattDevice> InRange { get { lock (gate) return inRange.ToArray(); } }

    public static bool IsInRange(GattDevice device) { lock (gate) return inRange.Contains(device); }

    public static void Add(GattDevice device) { lock (gate) if (!inRange.Contains(device)) inRange.Add(device); }

    /// <summary>A device leaving range loses its link.</summary>
    public static void Remove(GattDevice device)
    {
        lock (gate) inRange.Remove(device);
        device.DropLink();
    }
}

/// <summary>
/// A BLE device as the phone's GATT client sees it: services with characteristics, a link, and
/// notifications that reach the current subscribers in order, one at a time, on a background
/// thread. A derived device answers reads and writes and decides what it notifies.
/// </summary>
public abstract class GattDevice
{
    readonly Dictionary<string, HashSet<string>> gatt = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<Action<byte[]>>> subscribers = new(StringComparer.OrdinalIgnoreCase);
    readonly object linkGate = new();
    readonly SerialQueue queue = new();
    ConnectionState linkState = ConnectionState.Disconnected;
    int linkGeneration;
    int mtu = DefaultMtu;

    public const int DefaultMtu = 23;
    public const int MaxMtu = 512;

    protected GattDevice(string identity, IEnumerable<(string Service, string[] Characteristics)> services)
    {
        Uuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(identity))).ToString();
        foreach (var (service, characteristics) in services)
            gatt[service] = new HashSet<string>(characteristics, StringComparer.OrdinalIgnoreCase);
    }

    public string Uuid { get; }
    public abstract string Name { get; }
    public abstract AdvertisementData Advertisement { get; }
    public IReadOnlyCollection<string> ServiceUuids => gatt.Keys;

    /// <summary>Raised (on the device's notification thread) whenever the link's state changes.</summary>
    public event Action<ConnectionState>? LinkStateChanged;

    public ConnectionState LinkState { get { lock (linkGate) return linkState; } }
    public bool IsConnected => LinkState == ConnectionState.Connected;
    public int Mtu { get { lock (linkGate) return mtu; } }

    // ---- the central's side (called by the peripheral) ----

    internal async Task ConnectAsync(CancellationToken cancelToken)
    {
        lock (linkGate)
        {
            if (linkState is ConnectionState.Connected or ConnectionState.Connecting) return;
        }
        SetLink(ConnectionState.Connecting);
        await Task.Delay(100, cancelToken);
        var refusal = !BleRadio.IsInRange(this) || BleRadio.AdapterState != AccessState.Available
            ? "the device is out of range"
            : RefuseConnection();
        if (refusal != null)
        {
            await Task.Delay(200, CancellationToken.None);
            SetLink(ConnectionState.Disconnected);
            throw new InvalidOperationException($"Connection to {Name} failed: {refusal}");
        }
        lock (linkGate) mtu = DefaultMtu;
        SetLink(ConnectionState.Connected);
    }

    internal void CancelConnection()
    {
        lock (linkGate)
        {
            if (linkState == ConnectionState.Disconnected) return;
        }
        SetLink(ConnectionState.Disconnecting);
        EndLink();
    }

    internal int NegotiateMtu(int requested)
    {
        lock (linkGate) return mtu = Math.Clamp(requested, DefaultMtu, MaxMtu);
    }

    internal bool HasCharacteristic(string service, string characteristic) =>
        gatt.TryGetValue(service, out var set) && set.Contains(characteristic);

    internal bool IsNotifying(string service, string characteristic) => HasSubscribers(service, characteristic);

    internal byte[] Read(string service, string characteristic) => OnRead(service.ToLowerInvariant(), characteristic.ToLowerInvariant());

    internal void Write(string service, string characteristic, byte[] data, bool withResponse) =>
        OnWrite(service.ToLowerInvariant(), characteristic.ToLowerInvariant(), data.ToArray(), withResponse);

    internal IDisposable Subscribe(string service, string characteristic, Action<byte[]> onNotification)
    {
        var key = Key(service, characteristic);
        lock (linkGate)
        {
            // A subscription made as the link went down ends with it.
            if (linkState != ConnectionState.Connected) return Disposable.Empty;
            if (!subscribers.TryGetValue(key, out var list)) subscribers[key] = list = [];
            list.Add(onNotification);
        }
        OnSubscribed(service.ToLowerInvariant(), characteristic.ToLowerInvariant());
        return Disposable.Create(() =>
        {
            lock (linkGate)
                if (subscribers.TryGetValue(key, out var list)) list.Remove(onNotification);
        });
    }

    // ---- the device's side ----

    /// <summary>The device ends the link (reboot, power loss, leaving range).</summary>
    public void DropLink()
    {
        lock (linkGate)
        {
            if (linkState == ConnectionState.Disconnected) return;
        }
        EndLink();
    }

    protected abstract byte[] OnRead(string service, string characteristic);
    protected abstract void OnWrite(string service, string characteristic, byte[] data, bool withResponse);
    protected virtual void OnSubscribed(string service, string characteristic) { }
    protected virtual void OnDisconnected() { }
    /// <summary>A reason to refuse a connection, or null to accept it.</summary>
    protected virtual string? RefuseConnection() => null;

    protected bool HasSubscribers(string service, string characteristic)
    {
        lock (linkGate)
            return subscribers.TryGetValue(Key(service, characteristic), out var list) && list.Count > 0;
    }

    /// <summary>
    /// Queues a notification; it reaches those subscribed when its turn comes, if the link that
    /// was up when it was queued still is.
    /// </summary>
    protected void Notify(string service, string characteristic, byte[] data)
    {
        var key = Key(service, characteristic);
        int generation;
        lock (linkGate) generation = linkGeneration;
        var copy = data.ToArray();
        queue.Post(() =>
        {
            Action<byte[]>[] targets;
            lock (linkGate)
            {
                if (generation != linkGeneration || linkState != ConnectionState.Connected) return;
                targets = subscribers.TryGetValue(key, out var list) ? list.ToArray() : [];
            }
            foreach (var target in targets) target(copy);
        });
    }

    void EndLink()
    {
        lock (linkGate)
        {
            subscribers.Clear();
            mtu = DefaultMtu;
            linkGeneration++;
        }
        SetLink(ConnectionState.Disconnected);
        OnDisconnected();
    }

    void SetLink(ConnectionState state)
    {
        lock (linkGate)
        {
            if (linkState == state) return;
            linkState = state;
            if (state == ConnectionState.Connected) linkGeneration++;
        }
        queue.Post(() => LinkStateChanged?.Invoke(state));
    }

    static string Key(string service, string characteristic) => (service + "/" + characteristic).ToLowerInvariant();

    /// <summary>Runs posted actions one after another, in order, on the thread pool.</summary>
    sealed class SerialQueue
    {
        readonly ConcurrentQueue<Action> actions = new();
        int running;

        public void Post(Action action)
        {
            actions.Enqueue(action);
            if (Interlocked.CompareExchange(ref running, 1, 0) == 0)
                ThreadPool.UnsafeQueueUserWorkItem(_ => Drain(), null);
        }

        void Drain()
        {
            while (true)
            {
                while (actions.TryDequeue(out var action))
                {
                    try { action(); }
                    catch (Exception ex) { Console.Error.WriteLine($"BLE notification subscriber threw: {ex}"); }
                }
                Volatile.Write(ref running, 0);
                if (actions.IsEmpty || Interlocked.CompareExchange(ref running, 1, 0) != 0) return;
            }
        }
    }
}

/// <summary>The app's BLE manager: adapter access, scanning, and the delegates' adapter events.</summary>
public sealed class BleManager : IBleManager, IDisposable
{
    readonly BleDelegate[] delegates;
    int scans;

    public BleManager(IEnumerable<BleDelegate> delegates)
    {
        this.delegates = delegates.ToArray();
        FlasherSimulator.FlasherSimulation.EnsureStarted();
        BleRadio.AdapterStateChanged += OnAdapterStateChanged;
    }

    public bool IsScanning => Volatile.Read(ref scans) > 0;

    /// <summary>
    /// Denied while a Bluetooth permission that the app asks for (BlePermissionsService) is not
    /// granted, as the library answers on the phone; else the adapter's state.
    /// </summary>
    public IObservable<AccessState> RequestAccess() => Observable.FromAsync(async () =>
        await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<WelvaNia.BlePermissionsService>() == PermissionStatus.Granted
            ? BleRadio.AdapterState : AccessState.Denied);

    /// <summary>Reports every device in range that advertises one of the asked services, every 300 ms.</summary>
    public IObservable<ScanResult> Scan(ScanConfig? config = null) => Observable.Create<ScanResult>(observer =>
    {
        Interlocked.Increment(ref scans);
        var wanted = config?.ServiceUuids ?? [];
        var timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(300)).Subscribe(_ =>
        {
            if (BleRadio.AdapterState != AccessState.Available) return;
            foreach (var device in BleRadio.InRange)
            {
                if (wanted.Length > 0 && !device.ServiceUuids.Any(s => wanted.Contains(s, StringComparer.OrdinalIgnoreCase)))
                    continue;
                observer.OnNext(new ScanResult(Peripheral.For(device), device.Advertisement));
            }
        });
        return Disposable.Create(() =>
        {
            timer.Dispose();
            Interlocked.Decrement(ref scans);
        });
    });

    void OnAdapterStateChanged(AccessState state)
    {
        foreach (var bleDelegate in delegates)
            _ = Task.Run(() => bleDelegate.OnAdapterStateChanged(state));
    }

    public void Dispose() => BleRadio.AdapterStateChanged -= OnAdapterStateChanged;
}

/// <summary>A device as the app holds it: one peripheral per device, talking to it over its link.</summary>
public sealed class Peripheral : IPeripheral
{
    static readonly ConditionalWeakTable<GattDevice, Peripheral> peripherals = new();
    readonly GattDevice device;
    readonly Subject<ConnectionState> status = new();

    Peripheral(GattDevice device)
    {
        this.device = device;
        device.LinkStateChanged += status.OnNext;
    }

    public static Peripheral For(GattDevice device) => peripherals.GetValue(device, d => new Peripheral(d));

    public string Uuid => device.Uuid;
    public string? Name => device.Name;
    public int Mtu => device.Mtu;
    public ConnectionState Status => device.LinkState;

    public Task ConnectAsync(AndroidConnectionConfig? config = null, CancellationToken cancelToken = default) => device.ConnectAsync(cancelToken);

    public void CancelConnection() => device.CancelConnection();

    public IObservable<ConnectionState> WhenStatusChanged() => status.AsObservable();

    public async Task<IReadOnlyList<BleServiceInfo>> GetServicesAsync(CancellationToken cancelToken = default)
    {
        await Task.Delay(20, cancelToken);
        EnsureConnected();
        return device.ServiceUuids.Select(s => new BleServiceInfo(s)).ToArray();
    }

    public IObservable<int> TryRequestMtu(int requestedSize) => Observable.FromAsync(() => TryRequestMtuAsync(requestedSize));

    public async Task<int> TryRequestMtuAsync(int requestedSize)
    {
        await Task.Delay(20);
        EnsureConnected();
        return device.NegotiateMtu(requestedSize);
    }

    public Task<BleCharacteristicInfo> GetCharacteristicAsync(string serviceUuid, string characteristicUuid)
    {
        try
        {
            return Task.FromResult(Info(serviceUuid, characteristicUuid));
        }
        catch (Exception ex)
        {
            return Task.FromException<BleCharacteristicInfo>(ex);
        }
    }

    public Task<BleCharacteristicResult> ReadCharacteristicAsync(BleCharacteristicInfo characteristic, CancellationToken cancelToken = default, int timeoutMs = 3000) =>
        ReadCharacteristicAsync(characteristic.Service.Uuid, characteristic.Uuid, cancelToken, timeoutMs);

    public async Task<BleCharacteristicResult> ReadCharacteristicAsync(string serviceUuid, string characteristicUuid, CancellationToken cancelToken = default, int timeoutMs = 3000)
    {
        await Task.Yield();
        cancelToken.ThrowIfCancellationRequested();
        Info(serviceUuid, characteristicUuid);
        return new BleCharacteristicResult(device.Read(serviceUuid, characteristicUuid));
    }

    public Task<BleCharacteristicResult> WriteCharacteristicAsync(BleCharacteristicInfo characteristic, byte[] data, bool withResponse = true, CancellationToken cancelToken = default, int timeoutMs = 3000) =>
        WriteCharacteristicAsync(characteristic.Service.Uuid, characteristic.Uuid, data, withResponse, cancelToken, timeoutMs);

    public async Task<BleCharacteristicResult> WriteCharacteristicAsync(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true, CancellationToken cancelToken = default, int timeoutMs = 3000)
    {
        // The bytes are taken at the call, as a radio sends them: the caller may reuse its buffer.
        var sent = data.ToArray();
        await Task.Yield();
        cancelToken.ThrowIfCancellationRequested();
        Info(serviceUuid, characteristicUuid);
        device.Write(serviceUuid, characteristicUuid, sent, withResponse);
        return new BleCharacteristicResult(sent);
    }

    public IObservable<BleCharacteristicResult> NotifyCharacteristic(BleCharacteristicInfo characteristic, bool useIndicationsIfAvailable = true) =>
        NotifyCharacteristic(characteristic.Service.Uuid, characteristic.Uuid, useIndicationsIfAvailable);

    /// <summary>Each subscription enables the notification at the device until it is disposed or the link ends.</summary>
    public IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true) =>
        Observable.Create<BleCharacteristicResult>(observer =>
        {
            try
            {
                Info(serviceUuid, characteristicUuid);
            }
            catch (Exception ex)
            {
                observer.OnError(ex);
                return Disposable.Empty;
            }
            return device.Subscribe(serviceUuid, characteristicUuid, data => observer.OnNext(new BleCharacteristicResult(data)));
        });

    BleCharacteristicInfo Info(string serviceUuid, string characteristicUuid)
    {
        EnsureConnected();
        if (!device.HasCharacteristic(serviceUuid, characteristicUuid))
            throw new InvalidOperationException($"{Name}: no characteristic {characteristicUuid} in service {serviceUuid}");
        return new BleCharacteristicInfo(new BleServiceInfo(serviceUuid), characteristicUuid, device.IsNotifying(serviceUuid, characteristicUuid));
    }

    void EnsureConnected()
    {
        if (!device.IsConnected)
            throw new InvalidOperationException($"{Name} is not connected");
    }

    public override string ToString() => $"{Name} ({Uuid})";
}
