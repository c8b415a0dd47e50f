// Part of the STAND-IN for the maker's backend server (see BackendStandIn.cs): its endpoints.
namespace BackendSimulator;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// The endpoints. Every POST body is a JSON object with "flasher" (serial number) and "uuid";
// every POST except the authentication carries the key in the header X-Auth-Key. Replies use the
// keys of the app's reply models: "access", "ErrorResponse", and "script_information" or
// "ScriptInformation" as the model names it.
public sealed partial class BackendStandIn
{
    /// <summary>One authenticated request: the flasher's serial, the UUID, the body and the flasher's data (null when unknown).</summary>
    private sealed record Call(string Serial, string Uuid, JsonObject Body, JsonObject? Flasher);

    private const string Script = "script_information";
    private const string ScriptByName = "ScriptInformation";

    private void MapEndpoints()
    {
        m_App.UseWebSockets();

        m_App.MapGet(BackendPaths.ServerStatus, () => Json(200, ServerStatus()));
        m_App.MapGet(BackendPaths.Firmware + "/{version}", (string version) =>
        {
            var image = GetFirmwareImage(version);
            return image == null ? Results.NotFound() : Results.Bytes(image, "application/octet-stream", $"firmware-{version}.bin");
        });
        m_App.MapGet(BackendPaths.AdPage + "/{id:int}", (int id, string? flasher, string? tags) => AdPage(id, flasher, tags));
        m_App.Map(BackendPaths.ConsoleWebSocket, HandleConsoleSocketAsync);

        MapPost(BackendPaths.Authentication, Script, HandOutKeys, authenticate: false, knownOnly: false);
        MapPost(BackendPaths.FlasherConfiguration, Script, Configuration, knownOnly: false);
        MapPost(BackendPaths.CustomerData, Script, StoreCustomerData);
        MapPost(BackendPaths.DeleteCustomerData, ScriptByName, DeleteCustomerData);
        MapPost(BackendPaths.FullId, Script, VehicleConfiguration);
        MapPost(BackendPaths.FileList, Script, FileList);
        MapPost(BackendPaths.FlasherFile, Script, c => FlashFile(c, rescue: false));
        MapPost(BackendPaths.RescueFile, Script, c => FlashFile(c, rescue: true));
        MapPost(BackendPaths.DtcDescription, Script, DtcDescriptions);
        MapPost(BackendPaths.Notifications, Script, c => new JsonObject { ["notifications"] = c.Flasher!["notifications"]?.DeepClone() ?? new JsonArray() });
        MapPost(BackendPaths.AcknowledgeNotification, Script, AcknowledgeNotification);
        MapPost(BackendPaths.EventData, Script, StoreEvent);
        MapPost(BackendPaths.DataloggingTable, Script, DataloggingTable);
        MapPost(BackendPaths.BackupEcuData, Script, StoreBackup);
        MapPost(BackendPaths.BTDebugConsole, ScriptByName, DebugConsole);
        MapPost(BackendPaths.AppLogUpload, Script, StoreLogUpload);
        MapPost(BackendPaths.Advertisements, ScriptByName, Advertisement);
    }

    /// <summary>
    /// Reads the body, checks the key (unless authenticate is false) and whether the flasher is
    /// known (unless knownOnly is false), then lets the handler compute the reply under the lock.
    /// </summary>
    private void MapPost(string path, string scriptKey, Func<Call, JsonObject> handler, bool authenticate = true, bool knownOnly = true)
    {
        m_App.MapPost(path, async (HttpContext context) =>
        {
            JsonObject? body = null;
            try
            {
                body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            }
            catch (JsonException)
            {
            }

            var script = new JsonObject { ["script"] = path, ["timestamp"] = DateTimeOffset.UtcNow.ToString("o") };
            if (body == null)
                return Json(400, Error("BAD_REQUEST", "The body must be a JSON object", scriptKey, script));

            string serial = Str(body, "flasher"), uuid = Str(body, "uuid");
            string? key = context.Request.Headers[BackendPaths.AuthenticationHeader].FirstOrDefault();
            lock (m_Lock)
            {
                var flasher = serial.Length > 0 ? Flasher(serial) : null;
                var access = new JsonObject
                {
                    ["flasher"] = flasher != null,
                    ["udid"] = uuid.Length > 0,
                    ["auth"] = true,
                    ["create_date"] = Int(flasher, "create_date"),
                };

                int status = 200;
                JsonObject reply;
                if (authenticate && (key == null || !m_ExpectedKeys.TryGetValue(serial + "\n" + uuid, out var expected) || key != expected))
                {
                    m_RefusedRequests++;
                    access["auth"] = false;
                    status = 401;
                    reply = Error("AUTH_FAILED", key == null ? "No authentication key" : "Wrong authentication key");
                }
                else if (serial.Length == 0 || uuid.Length == 0)
                {
                    access["auth"] = false;
                    reply = Error("PARAMETERS_MISSING", "flasher and uuid are required");
                }
                else if (flasher == null && knownOnly)
                    reply = Error("FLASHER_NOT_ALLOWED", $"Flasher {serial} is not registered");
                else
                    reply = handler(new Call(serial, uuid, body, flasher));

                var result = new JsonObject { ["access"] = access };
                foreach (var (name, value) in reply.ToList())
                {
                    reply.Remove(name);
                    result[name] = value;
                }
                result[scriptKey] = script;
                return Json(status, result);
            }
        });
    }

    private static readonly JsonSerializerOptions m_JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static IResult Json(int status, JsonObject reply) =>
        Results.Text(reply.ToJsonString(m_JsonOptions), "application/json", Encoding.UTF8, status);

    private static JsonObject Error(string identifier, string message, string? scriptKey = null, JsonObject? script = null)
    {
        var reply = new JsonObject
        {
            ["ErrorResponse"] = new JsonObject { ["message"] = message, ["debug_description"] = "backend stand-in", ["identifyer"] = identifier },
        };
        if (scriptKey != null)
            reply[scriptKey] = script;
        return reply;
    }

    private JsonObject ServerStatus()
    {
        lock (m_Lock)
        {
            var server = m_Data["server"]!;
            return new JsonObject
            {
                ["server"] = Str(server, "server"),
                ["api"] = Str(server, "api"),
                ["min_version"] = server["min_version"]?.DeepClone(),
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
            };
        }
    }

    /// <summary>
    /// New key1 (16 letters and digits) and key2 (1..255) for this flasher number and UUID; the
    /// key computed from them is the one the next requests must carry.
    /// </summary>
    private JsonObject HandOutKeys(Call call)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        string key1 = RandomNumberGenerator.GetString(chars, 16);
        string key2 = RandomNumberGenerator.GetInt32(1, 256).ToString();
        m_ExpectedKeys[call.Serial + "\n" + call.Uuid] = SimulateKeyMismatch
            ? ComputeKey(RandomNumberGenerator.GetString(chars, 16), key2)
            : ComputeKey(key1, key2);
        return new JsonObject { ["response"] = new JsonObject { ["key1"] = key1, ["key2"] = key2 } };
    }

    /// <summary>
    /// The flasher's configuration: its settings with the firmware link, the console address and
    /// the customer-data flags computed; nothing but access.flasher false for an unknown flasher.
    /// </summary>
    private JsonObject Configuration(Call call)
    {
        if (call.Flasher == null)
            return new JsonObject();

        var flasher = call.Flasher;
        var response = (JsonObject)flasher["response"]!.DeepClone();
        string version = Str(response, "firmware_version");
        if (version.Length == 0)
            version = Str(m_Data["firmware"], "latest");
        response["firmware_version"] = version;
        response["firmware_link"] = $"{BaseAddress}{BackendPaths.Firmware}/{Uri.EscapeDataString(version)}";

        var customer = flasher["customer_data"] as JsonObject;
        response["customer_data"] = customer != null;
        response["privacy_policy_accepted"] = Bool(customer, "privacy_policy_accepted");
        response["notifications"] = Bool(response, "notifications") && flasher["notifications"] is JsonArray { Count: > 0 };
        response["last_event_id"] = m_Events.Where(e => e.Flasher == call.Serial).Select(e => e.Id).DefaultIfEmpty(0u).Max();

        if (Bool(response, "bt_debug"))
        {
            string session = Str(response, "bluetooth_console_session_key");
            if (session.Length == 0)
                session = "sess-" + call.Serial;
            response["bluetooth_console_session_key"] = session;
            response["bluetooth_console_url"] = ConsoleUrl(session);
        }
        else
        {
            response.Remove("bluetooth_console_session_key");
            response.Remove("bluetooth_console_url");
        }

        return new JsonObject
        {
            ["response"] = response,
            ["recovery"] = flasher["recovery"]?.DeepClone(),
            ["fidcfg"] = flasher["fidcfg"]?.DeepClone(),
            ["ecu_backup_data"] = flasher["ecu_backup_data"]?.DeepClone(),
        };
    }

    private string ConsoleUrl(string session) =>
        "ws" + BaseAddress[BaseAddress.IndexOf(':')..] + BackendPaths.ConsoleWebSocket + "?session_key=" + Uri.EscapeDataString(session);

    private static JsonObject StoreCustomerData(Call call)
    {
        var sent = call.Body["customer_data"] as JsonObject;
        if (Str(sent, "name").Trim().Length == 0 || !Str(sent, "email").Contains('@'))
            return Error("CUSTOMER_DATA_INVALID", "Customer data needs a name and an e-mail address");

        var stored = new JsonObject
        {
            ["name"] = Str(sent, "name"),
            ["email"] = Str(sent, "email"),
            ["phone"] = sent!["phone"]?.DeepClone(),
            ["country"] = sent["country"]?.DeepClone(),
            ["privacy_policy_accepted"] = Bool(sent, "privacy_policy_accepted"),
        };
        call.Flasher!["customer_data"] = stored;
        return new JsonObject { ["response"] = stored.DeepClone() };
    }

    private static JsonObject DeleteCustomerData(Call call)
    {
        (string db, string fz, string info) = (Bool(call.Body, "confirmed"), call.Flasher!["customer_data"] != null) switch
        {
            (false, _) => ("not_confirmed", "unchanged", "Deletion not confirmed: nothing deleted"),
            (true, false) => ("not_found", "unchanged", "No customer data stored"),
            (true, true) => ("deleted", "deleted", "Customer data deleted"),
        };
        if (db == "deleted")
            call.Flasher["customer_data"] = null;
        return new JsonObject { ["ipf_db_status"] = db, ["ipf_fz_status"] = fz, ["customer_information"] = info };
    }

    /// <summary>The vehicle's configuration for the VIN and controller type sent.</summary>
    private JsonObject VehicleConfiguration(Call call)
    {
        string vin = Str(call.Body, "vin"), controllerType = Str(call.Body, "controller_type");
        var vehicle = (m_Data["vehicles"] as JsonArray ?? [])
            .FirstOrDefault(v => Str(v, "vin") == vin && Str(v, "controller_type") == controllerType);
        if (vehicle == null)
            return Error("VEHICLE_NOT_FOUND", $"No configuration for VIN {vin} and controller type {controllerType}");

        m_LastVin[call.Serial] = vin;
        var reply = (JsonObject)vehicle.DeepClone();
        reply.Remove("controller_type");
        return reply;
    }

    /// <summary>The files for the controller type and hardware sent, with the control unit's ecu_data.</summary>
    private JsonObject FileList(Call call)
    {
        var cu = call.Body["cu"] as JsonObject;
        string controllerType = Str(cu, "controller_type"), hw = Str(cu, "hw");
        var list = (m_Data["file_lists"] as JsonArray ?? [])
            .FirstOrDefault(l => Str(l, "controller_type") == controllerType && Str(l, "hw") == hw);

        var ecuData = list?["ecu_data"]?.DeepClone() as JsonObject ?? new JsonObject { ["id"] = "", ["controller_type"] = controllerType };
        ecuData["hw"] = hw;
        ecuData["sw1"] = Str(cu, "sw1");
        if (Str(cu, "ecu_type").Length > 0)
            ecuData["ecu_type"] = Str(cu, "ecu_type");
        if (m_LastVin.TryGetValue(call.Serial, out var vin))
            ecuData["vin"] = vin;

        var files = new JsonArray();
        foreach (var id in list?["files"] as JsonArray ?? [])
        {
            string fileId = id is JsonValue value && value.TryGetValue(out string? text) ? text : "";
            if (m_Data["files"]?[fileId] is not JsonObject file)
                continue;
            files.Add(new JsonObject
            {
                ["id"] = Str(file, "id"),
                ["description"] = Str(file, "description"),
                ["customer_title"] = Str(file, "customer_title"),
                ["controller_type"] = Str(file, "controller_type"),
                ["tcm_flash_request"] = Bool(file, "tcm_flash_request"),
                ["version"] = Str(file, "version"),
                ["uploader"] = Int(file, "uploader"),
                ["seller"] = Int(file, "seller"),
                ["level"] = Int(file, "level"),
                ["expire_date"] = Int(file, "expire_date"),
                ["max_flash_count"] = Int(file, "max_flash_count"),
                ["file_coins"] = Int(file, "file_coins"),
                ["special_file"] = Bool(file, "special_file"),
                ["option_tags"] = Str(file, "option_tags"),
            });
        }

        return new JsonObject { ["ecu_data"] = ecuData, ["files"] = files, ["also_available_files"] = new JsonArray(), ["options"] = new JsonArray() };
    }

    /// <summary>
    /// A flash file by id for the ecu_data sent, or a rescue file by the recovery configuration
    /// sent (its recovery_file_id); the content as base64 in "file".
    /// </summary>
    private JsonObject FlashFile(Call call, bool rescue)
    {
        var target = call.Body[rescue ? "recovery" : "ecu_data"] as JsonObject;
        string fileId = Str(call.Body, "file_id");
        if (rescue)
        {
            string recoveryFileId = Str(target, "recovery_file_id");
            if (fileId.Length == 0)
                fileId = recoveryFileId;
            else if (recoveryFileId.Length > 0 && recoveryFileId != fileId)
                return Error("RESCUE_FILE_MISMATCH", $"The recovery configuration names {recoveryFileId}, not {fileId}");
        }

        if (m_Data[rescue ? "rescue_files" : "files"]?[fileId] is not JsonObject file)
            return Error("FILE_NOT_FOUND", $"Unknown {(rescue ? "rescue " : "")}file {fileId}");

        string controllerType = Str(target, rescue ? "recovery_controller_type" : "controller_type");
        if (controllerType.Length > 0 && controllerType != Str(file, "controller_type"))
            return Error("FILE_NOT_FOR_ECU", $"File {fileId} is for {Str(file, "controller_type")}, not {controllerType}");

        string hw = Str(target, rescue ? "recovery_hw" : "hw");
        byte[] content = Content(file["content"]);
        return new JsonObject
        {
            ["response"] = new JsonObject
            {
                ["id"] = fileId,
                ["hw"] = hw.Length > 0 ? hw : Str(file, "hw"),
                ["customer_title"] = Str(file, "customer_title"),
                ["customer_description"] = Str(file, "customer_description"),
                ["controller_type"] = Str(file, "controller_type"),
                ["tcm_flash_request"] = Bool(file, "tcm_flash_request"),
                ["version"] = Str(file, "version"),
                ["sw1"] = Str(target, rescue ? "recovery_sw1" : "sw1"),
                ["seed"] = Str(target, rescue ? "recovery_seed_hex" : "seed"),
                ["ecu_type"] = Str(file, "ecu_type"),
                ["uploader"] = Int(file, "uploader").ToString(),
                ["seller"] = Int(file, "seller").ToString(),
                ["hash"] = Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant(),
                ["file"] = Convert.ToBase64String(content),
                ["lzss"] = false,
                ["file_tags"] = Str(file, "file_tags"),
                ["pre_instructions"] = Str(file, "pre_instructions"),
                ["post_instructions"] = Str(file, "post_instructions"),
                ["timestamp"] = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["expire_date"] = Int(file, "expire_date"),
                ["max_flash_count"] = Int(file, "max_flash_count"),
                ["file_coins"] = Int(file, "file_coins"),
            },
        };
    }

    /// <summary>A description for each code in "dtcs" (joined by <see cref="BackendPaths.DtcSeparator"/>); unknown ones marked.</summary>
    private JsonObject DtcDescriptions(Call call)
    {
        var list = new JsonArray();
        foreach (var code in Str(call.Body, "dtcs").Split(BackendPaths.DtcSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string description = Str(m_Data["dtc_descriptions"], code.ToUpperInvariant());
            list.Add(new JsonObject
            {
                ["dtc"] = code,
                ["description"] = description.Length > 0 ? description : "Unknown DTC",
                ["known"] = description.Length > 0,
            });
        }
        return new JsonObject { ["dtc_list"] = list };
    }

    private static JsonObject AcknowledgeNotification(Call call)
    {
        string id = Str(call.Body, "notification_id");
        var notifications = call.Flasher!["notifications"] as JsonArray;
        var notification = notifications?.FirstOrDefault(n => Int(n, "id").ToString() == id);
        if (notification == null)
            return Error("NOTIFICATION_NOT_FOUND", $"No notification {id} for flasher {call.Serial}");

        notifications!.Remove(notification);
        return new JsonObject();
    }

    private JsonObject StoreEvent(Call call)
    {
        if (call.Body["event"] is not JsonObject sent || sent["id"] is not JsonValue idValue || !idValue.TryGetValue(out uint id))
            return Error("EVENT_INVALID", "The event needs an id");

        var stored = new StoredEvent(call.Serial, id,
            sent["sub"] is JsonValue sub && sub.TryGetValue(out ushort s) ? s : (ushort)0,
            sent["time"] is JsonValue time && time.TryGetValue(out uint t) ? t : 0u,
            Str(sent, "content"));
        if (!m_Events.Any(e => e.Flasher == stored.Flasher && e.Id == stored.Id && e.Sub == stored.Sub && e.Time == stored.Time))
            m_Events.Add(stored);
        return new JsonObject { ["stored"] = true };
    }

    /// <summary>The datalog rows for the controller type sent, and the unit groups those rows name.</summary>
    private JsonObject DataloggingTable(Call call)
    {
        string controllerType = Str(call.Body["cu"], "controller_type");
        if (m_Data["datalog_tables"]?[controllerType] is not JsonArray table)
            return Error("DATALOG_TABLE_NOT_FOUND", $"No datalog table for {controllerType}");

        var rows = new JsonArray();
        foreach (var row in table)
        {
            var merged = (JsonObject)(m_Data["datalog_row_defaults"]?.DeepClone() ?? new JsonObject());
            foreach (var (key, value) in (JsonObject)row!)
                merged[key] = value?.DeepClone();
            rows.Add(merged);
        }

        var unitIds = rows.Select(r => Str(r, "unit")).ToHashSet();
        var units = new JsonArray();
        foreach (var group in m_Data["datalog_units"] as JsonArray ?? [])
            if (unitIds.Contains(Str(group?[0], "id")))
                units.Add(group!.DeepClone());

        return new JsonObject { ["datalog_units"] = units, ["datalog_parameter"] = rows };
    }

    private JsonObject StoreBackup(Call call)
    {
        string data = Str(call.Body, "backup_data");
        if (data.Length == 0)
            return Error("BACKUP_EMPTY", "No backup data");

        m_Backups.Add(new StoredBackup(call.Serial, Str(call.Body, "vin"), data, Bool(call.Body, "restored")));
        return new JsonObject { ["stored"] = true };
    }

    /// <summary>Stores the output's lines; replies the flasher's timing and its next queued command.</summary>
    private JsonObject DebugConsole(Call call)
    {
        if (!m_ConsoleLines.TryGetValue(call.Serial, out var lines))
            m_ConsoleLines[call.Serial] = lines = new List<string>();
        lines.AddRange(Str(call.Body, "output").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));

        string command = m_ConsoleCommands.TryGetValue(call.Serial, out var queue) && queue.Count > 0 ? queue.Dequeue() : "";
        return new JsonObject { ["timing"] = Int(call.Flasher, "console_timing"), ["dbgCommand"] = command };
    }

    private JsonObject StoreLogUpload(Call call)
    {
        string date = Str(call.Body, "date");
        if (date.Length == 0)
            return Error("LOG_DATE_MISSING", "The log upload needs its date");

        m_LogUploads.Add(new StoredLogUpload(call.Serial, date, Str(call.Body, "content")));
        return new JsonObject();
    }

    /// <summary>The first advertisement sharing a tag with those sent (comma-separated), else the first one.</summary>
    private JsonObject Advertisement(Call call)
    {
        string tags = Str(call.Body, "tags");
        var wanted = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => t.ToLowerInvariant()).ToHashSet();
        var ads = m_Data["advertisements"] as JsonArray ?? [];
        var ad = ads.FirstOrDefault(a => Str(a, "ad_tags").Split(',', StringSplitOptions.TrimEntries).Any(t => wanted.Contains(t.ToLowerInvariant()))) ?? ads.FirstOrDefault();
        if (ad == null)
            return Error("NO_ADVERTISEMENT", "No advertisement");

        return new JsonObject
        {
            ["ad_url"] = $"{BaseAddress}{BackendPaths.AdPage}/{Int(ad, "id")}?flasher={Uri.EscapeDataString(call.Serial)}&tags={Uri.EscapeDataString(tags)}",
            ["id"] = Int(ad, "id"),
            ["ad_tags"] = Str(ad, "ad_tags"),
        };
    }

    private IResult AdPage(int id, string? flasher, string? tags)
    {
        lock (m_Lock)
        {
            var ad = (m_Data["advertisements"] as JsonArray ?? []).FirstOrDefault(a => Int(a, "id") == id);
            if (ad == null)
                return Results.NotFound();
            string html = $"<html><body><h1>{System.Net.WebUtility.HtmlEncode(Str(ad, "title"))}</h1>"
                          + $"<p>Flasher {System.Net.WebUtility.HtmlEncode(flasher ?? "")}, tags {System.Net.WebUtility.HtmlEncode(tags ?? "")}</p></body></html>";
            return Results.Content(html, "text/html", Encoding.UTF8);
        }
    }
}
