// A STAND-IN for the maker's backend server, which can't be had here. It is not the real server:
// a small ASP.NET Core program that serves the endpoints the app's BackendService calls, on
// 127.0.0.1 only. Its data (flashers, vehicles, files, datalog tables, ...) is in
// backend-data.json, in the app's wire format; every started instance works on its own copy and
// computes each reply from the request and that data.
//
// Run it:   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// In tests: var backend = await BackendStandIn.StartAsync();   // free loopback port
//           Preferences.Set("backendUrl", backend.BaseAddress); ... await backend.StopAsync();
namespace BackendSimulator;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

/// <summary>An event the app sent (SendFlasherEventData), in the keys of CommonEventDataType.</summary>
public sealed record StoredEvent(string Flasher, uint Id, ushort Sub, uint Time, string Content);

/// <summary>An ECU backup the app sent (SendBackupEcuData).</summary>
public sealed record StoredBackup(string Flasher, string Vin, string BackupData, bool Restored);

/// <summary>An app log the app uploaded (UploadAppLogFile), as received.</summary>
public sealed record StoredLogUpload(string Flasher, string Date, string Content);

/// <summary>A message that went over the debug console websocket (its JSON text as relayed).</summary>
public sealed record ConsoleMessage(string SessionKey, string Json);

public sealed partial class BackendStandIn : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    public const string DataResourceName = "backend-data.json";

    private readonly WebApplication m_App;
    private readonly object m_Lock = new();
    private readonly JsonObject m_Data;
    private readonly Dictionary<string, string> m_ExpectedKeys = new();
    private readonly Dictionary<string, string> m_LastVin = new();
    private readonly List<StoredEvent> m_Events = new();
    private readonly List<StoredBackup> m_Backups = new();
    private readonly List<StoredLogUpload> m_LogUploads = new();
    private readonly Dictionary<string, List<string>> m_ConsoleLines = new();
    private readonly Dictionary<string, Queue<string>> m_ConsoleCommands = new();
    private readonly List<ConsoleMessage> m_ConsoleMessages = new();
    private int m_RefusedRequests;

    private BackendStandIn(WebApplication app, JsonObject data)
    {
        m_App = app;
        m_Data = data;
    }

    /// <summary>
    /// The address it listens on, e.g. "http://127.0.0.1:41234" (no trailing slash): the value for
    /// the app's "backendUrl" setting, and the base of every address it hands out.
    /// </summary>
    public string BaseAddress { get; private set; } = "";

    /// <summary>
    /// When set, the keys handed out by the authentication endpoint are not the ones it then
    /// checks, so the app's next request carries a wrong key and is refused.
    /// </summary>
    public bool SimulateKeyMismatch { get; set; }

    /// <summary>Requests refused for a wrong or missing key.</summary>
    public int RefusedRequests { get { lock (m_Lock) return m_RefusedRequests; } }

    /// <summary>
    /// Starts an instance in this process with fresh data, by default on a free loopback port.
    /// dataFile: another data file instead of the embedded backend-data.json.
    /// </summary>
    public static Task<BackendStandIn> StartAsync(string url = "http://127.0.0.1:0", string? dataFile = null)
    {
        return StartAsync(["--urls", url], dataFile, logToConsole: false);
    }

    internal static async Task<BackendStandIn> StartAsync(string[] args, string? dataFile, bool logToConsole)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        if (logToConsole)
            builder.Logging.AddSimpleConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(5));
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);

        var app = builder.Build();
        var standIn = new BackendStandIn(app, LoadData(dataFile));
        standIn.MapEndpoints();
        await app.StartAsync();

        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        standIn.BaseAddress = addresses.First().TrimEnd('/');
        return standIn;
    }

    /// <summary>Closes the console websockets and stops the server.</summary>
    public async Task StopAsync()
    {
        CloseConsoleSockets();
        await m_App.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await m_App.DisposeAsync();
    }

    internal Task WaitForShutdownAsync() => m_App.WaitForShutdownAsync();

    public IReadOnlyList<StoredEvent> Events { get { lock (m_Lock) return m_Events.ToList(); } }

    public IReadOnlyList<StoredBackup> Backups { get { lock (m_Lock) return m_Backups.ToList(); } }

    public IReadOnlyList<StoredLogUpload> LogUploads { get { lock (m_Lock) return m_LogUploads.ToList(); } }

    /// <summary>Every message relayed over the console websocket, and those sent by <see cref="SendConsoleMessageAsync"/>.</summary>
    public IReadOnlyList<ConsoleMessage> ConsoleMessages { get { lock (m_Lock) return m_ConsoleMessages.ToList(); } }

    /// <summary>The customer data stored for a flasher, in the keys of BackendCustomerDataType; null when none.</summary>
    public JsonObject? GetCustomerData(string serial)
    {
        lock (m_Lock)
            return Flasher(serial)?["customer_data"]?.DeepClone() as JsonObject;
    }

    /// <summary>The debug console lines the flasher's app sent (SendBTDebugConsole), one per line of output.</summary>
    public IReadOnlyList<string> GetConsoleLines(string serial)
    {
        lock (m_Lock)
            return m_ConsoleLines.TryGetValue(serial, out var lines) ? lines.ToList() : [];
    }

    /// <summary>Queues a command that the next SendBTDebugConsole reply of this flasher hands out (each once).</summary>
    public void QueueConsoleCommand(string serial, string command)
    {
        lock (m_Lock)
        {
            if (!m_ConsoleCommands.TryGetValue(serial, out var queue))
                m_ConsoleCommands[serial] = queue = new Queue<string>();
            queue.Enqueue(command);
        }
    }

    /// <summary>
    /// Changes the instance's data (the wire-format content of backend-data.json, after the
    /// defaults were merged into each flasher) under its lock, e.g. to set a flasher's firmware:
    /// <c>backend.Update(d =&gt; d["flashers"]!["CS1001"]!["response"]!["firmware_version"] = "9.99");</c>
    /// </summary>
    public void Update(Action<JsonObject> change)
    {
        lock (m_Lock)
            change(m_Data);
    }

    /// <summary>The firmware image served for a version (the latest when null); null when unknown.</summary>
    public byte[]? GetFirmwareImage(string? version = null)
    {
        lock (m_Lock)
        {
            version ??= Str(m_Data["firmware"], "latest");
            var image = m_Data["firmware"]?["images"]?[version];
            return image == null ? null : Content(image);
        }
    }

    /// <summary>The content of a flash or rescue file as served (base64-decoded "file"); null when unknown.</summary>
    public byte[]? GetFileContent(string fileId)
    {
        lock (m_Lock)
        {
            var file = m_Data["files"]?[fileId] ?? m_Data["rescue_files"]?[fileId];
            return file == null ? null : Content(file["content"]);
        }
    }

    /// <summary>
    /// The key the app computes from key1 and key2 (Authentication.CalculateAuthenticationString):
    /// each character of key1 XOR int(key2) as two lowercase hex digits, MD5 of that text, lowercase hex.
    /// </summary>
    public static string ComputeKey(string key1, string key2)
    {
        int iKey2 = int.Parse(key2);
        var xored = new StringBuilder();
        foreach (char c in key1)
            xored.Append(((byte)((c ^ iKey2) & 0xFF)).ToString("x2"));
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(xored.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Loads the data and merges the "defaults" into each flasher, so that each flasher carries
    /// its own response, recovery, fidcfg, ecu_backup_data, notifications, ...
    /// </summary>
    private static JsonObject LoadData(string? dataFile)
    {
        string text;
        if (dataFile != null)
            text = File.ReadAllText(dataFile);
        else
        {
            using var stream = typeof(BackendStandIn).Assembly.GetManifestResourceStream(DataResourceName)
                               ?? throw new InvalidOperationException("The embedded " + DataResourceName + " is missing");
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }

        var data = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("The backend data is not a JSON object");
        var defaults = data["defaults"] as JsonObject ?? new JsonObject();
        foreach (var (_, node) in data["flashers"] as JsonObject ?? new JsonObject())
        {
            if (node is not JsonObject flasher)
                continue;
            foreach (var (key, value) in defaults)
            {
                if (!flasher.ContainsKey(key))
                    flasher[key] = value?.DeepClone();
                else if (value is JsonObject defaultObject && flasher[key] is JsonObject own)
                {
                    var merged = (JsonObject)defaultObject.DeepClone();
                    foreach (var (ownKey, ownValue) in own)
                        merged[ownKey] = ownValue?.DeepClone();
                    flasher[key] = merged;
                }
            }
        }
        return data;
    }

    /// <summary>Bytes described by {"header", "length", "mul", "add"}: the header, then byte i = (i * mul + add) &amp; 0xFF.</summary>
    private static byte[] Content(JsonNode? content)
    {
        byte[] header = Encoding.ASCII.GetBytes(Str(content, "header"));
        int length = Int(content, "length"), mul = Int(content, "mul"), add = Int(content, "add");
        var bytes = new byte[header.Length + length];
        header.CopyTo(bytes, 0);
        for (int i = 0; i < length; i++)
            bytes[header.Length + i] = (byte)((i * mul + add) & 0xFF);
        return bytes;
    }

    private JsonObject? Flasher(string serial) => m_Data["flashers"]?[serial] as JsonObject;

    private static string Str(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static bool Bool(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    private static int Int(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
}
