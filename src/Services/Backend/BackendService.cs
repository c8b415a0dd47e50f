namespace WelvaNia.Services.Backend;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelvaNia.Models.Backend;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.Internal;
using Serilog;

/// <summary>
/// Talks to the maker's backend: one HTTP request with a JSON body a method, against the base
/// address held by the setting <see cref="BackendUrlPreferenceKey"/> (read on every call). Every
/// call except <see cref="GetServerApiStatus"/> and <see cref="DownloadFirmwareFile"/> first asks
/// the server for new keys (<see cref="RequestAuthentication"/>) and sends the key computed from
/// them in the header <see cref="AuthenticationHeader"/>. Request bodies always carry the flasher
/// number ("flasher") and the device UUID ("uuid").
/// </summary>
internal class BackendService : IBackendService
{
    /// <summary>
    /// Preferences key of the backend's base address, e.g. "http://127.0.0.1:5080".
    /// </summary>
    internal const string BackendUrlPreferenceKey = "backendUrl";

    /// <summary>
    /// HTTP header that carries the key from <see cref="Authentication.GetAuthenticationKey"/>.
    /// </summary>
    internal const string AuthenticationHeader = "X-Auth-Key";

    // Endpoint paths, relative to the base address. The backend stand-in (stubs/Backend) serves
    // the same paths.
    internal const string PathServerStatus = "/api/v1/status";
    internal const string PathAuthentication = "/api/v1/auth";
    internal const string PathFlasherConfiguration = "/api/v1/flasher/configuration";
    internal const string PathCustomerData = "/api/v1/flasher/customer";
    internal const string PathDeleteCustomerData = "/api/v1/flasher/customer/delete";
    internal const string PathNotifications = "/api/v1/flasher/notifications";
    internal const string PathAcknowledgeNotification = "/api/v1/flasher/notifications/acknowledge";
    internal const string PathEventData = "/api/v1/flasher/events";
    internal const string PathBTDebugConsole = "/api/v1/flasher/console";
    internal const string PathFullId = "/api/v1/vehicle/fullid";
    internal const string PathDtcDescription = "/api/v1/vehicle/dtc";
    internal const string PathDataloggingTable = "/api/v1/vehicle/datalog";
    internal const string PathBackupEcuData = "/api/v1/vehicle/backup";
    internal const string PathFileList = "/api/v1/files/list";
    internal const string PathFlasherFile = "/api/v1/files/file";
    internal const string PathRescueFile = "/api/v1/files/rescue";
    internal const string PathAppLogUpload = "/api/v1/app/log";
    internal const string PathAdvertisements = "/api/v1/app/advertisements";

    private static readonly HttpClient m_HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The key lives in the static <see cref="Authentication"/> and the server checks it against
    /// the keys it handed out last, so "authenticate, then send" runs one call at a time.
    /// </summary>
    private static readonly SemaphoreSlim m_AuthenticatedCallLock = new(1, 1);

    /// <summary>
    /// A reply that came from the server: Ok when the HTTP status is a success, there is no
    /// "ErrorResponse" and access.auth is not false. Json is always an object; a reply that
    /// can't be read is replaced by one holding an ErrorResponse.
    /// </summary>
    private sealed record ServerReply(bool Ok, JsonObject Json);

    /// <summary>
    /// The part of an acknowledge or authentication reply that tells about errors.
    /// </summary>
    private sealed class ErrorOnlyResponse
    {
        public ErrorResponseType? ErrorResponse { get; set; }
    }

    public async Task<Tuple<bool, ServerOnlineResponseType>> GetServerApiStatus()
    {
        var reply = await SendAsync(HttpMethod.Get, PathServerStatus, null, null);
        return ToTuple<ServerOnlineResponseType>(reply);
    }

    public async Task<Tuple<bool, ErrorResponseType>> RequestAuthentication(string strFlasherNumber, string UUID)
    {
        await m_AuthenticatedCallLock.WaitAsync();
        try
        {
            return await AuthenticateAsync(strFlasherNumber, UUID);
        }
        finally
        {
            m_AuthenticatedCallLock.Release();
        }
    }

    public Task<Tuple<bool, FlasherConfigurationResponse>> GetFlasherConfiguration(string strFlasherNumber, string strUUID, string strFlasherFirmwareVersion, string strApplicationVersion, string platform)
    {
        return CallAsync<FlasherConfigurationResponse>(PathFlasherConfiguration, strFlasherNumber, strUUID,
            new { firmware_version = strFlasherFirmwareVersion, app_version = strApplicationVersion, platform });
    }

    /// <summary>
    /// GETs the link as it is (a link without scheme and host is taken relative to the backend's
    /// address). ErrorCode is the HTTP status code or the exception's type name.
    /// </summary>
    public async Task<FirmwareDownloadResponseType> DownloadFirmwareFile(string strFirmwareId, string strFirmwareLink)
    {
        var result = new FirmwareDownloadResponseType { DownloadResult = false };

        try
        {
            if (string.IsNullOrWhiteSpace(strFirmwareLink))
                throw new ArgumentException("No firmware link given");

            if (!Uri.TryCreate(strFirmwareLink, UriKind.Absolute, out var uri))
                uri = new Uri(GetBaseAddress() + "/" + strFirmwareLink.TrimStart('/'));

            Log.Information("Download firmware {FirmwareId} from {Link}", strFirmwareId, uri);
            using var response = await m_HttpClient.GetAsync(uri);

            if (!response.IsSuccessStatusCode)
            {
                result.ErrorCode = ((int)response.StatusCode).ToString();
                result.ErrorMessage = $"{response.ReasonPhrase} ({uri})";
            }
            else
            {
                var data = await response.Content.ReadAsByteArrayAsync();
                if (data.Length == 0)
                {
                    result.ErrorCode = "EMPTY";
                    result.ErrorMessage = $"The firmware file is empty ({uri})";
                }
                else
                {
                    result.FirmwareData = data;
                    result.DownloadResult = true;
                    result.ErrorCode = string.Empty;
                    result.ErrorMessage = string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            result.ErrorCode = ex.GetType().Name;
            result.ErrorMessage = ex.Message;
        }

        if (!result.DownloadResult)
            Log.Error("Firmware download {FirmwareId} failed: {ErrorCode} {ErrorMessage}", strFirmwareId, result.ErrorCode, result.ErrorMessage);

        return result;
    }

    public Task<Tuple<bool, CustomerDataResponse>> SendCustomerData(string strFlasherNumber, string strUUID, BackendCustomerDataType stCustomerData)
    {
        return CallAsync<CustomerDataResponse>(PathCustomerData, strFlasherNumber, strUUID, new { customer_data = stCustomerData });
    }

    public Task<Tuple<bool, DeleteCustomerDataResponseType>> DeleteCustomerData(string strFlasherNumber, string strUUID, bool confirmed = false)
    {
        return CallAsync<DeleteCustomerDataResponseType>(PathDeleteCustomerData, strFlasherNumber, strUUID, new { confirmed });
    }

    public Task<Tuple<bool, VehicleConfigResponseType>> GetFullId(string strFlasherNumber, string strUUID, string strFlasherVin, string strControllerType)
    {
        return CallAsync<VehicleConfigResponseType>(PathFullId, strFlasherNumber, strUUID,
            new { vin = strFlasherVin, controller_type = strControllerType });
    }

    public Task<Tuple<bool, FlasherFileListResponse>> GetFlasherFileList(string strFlasherNumber, string strUUID, string strApplicationVersion, FlasherFullIdType.ControllerFullIdType stFlasherEcuData)
    {
        return CallAsync<FlasherFileListResponse>(PathFileList, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, cu = stFlasherEcuData });
    }

    public Task<Tuple<bool, FlasherFileResponse>> GetFlasherFile(string strFlasherNumber, string strUUID, string strApplicationVersion, BackendEcuDataType stFlasherEcuData, string strFlashFileId, CuTableType cupar)
    {
        return CallAsync<FlasherFileResponse>(PathFlasherFile, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, file_id = strFlashFileId, ecu_data = stFlasherEcuData, cu_table = cupar });
    }

    public Task<Tuple<bool, FlasherFileResponse>> GetFlasherRescueFile(string strFlasherNumber, string strUUID, string strApplicationVersion, BackendRecoveryConfigType stFlasherRecoveryEcuData, string strFlashFileId)
    {
        return CallAsync<FlasherFileResponse>(PathRescueFile, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, file_id = strFlashFileId, recovery = stFlasherRecoveryEcuData });
    }

    /// <summary>
    /// stDTClist holds the codes joined by commas, e.g. "P0101,P0300,U1234".
    /// </summary>
    public Task<Tuple<bool, BackendDTCListResponsetype>> GetDtcDescription(string strFlasherNumber, string strUUID, string strApplicationVersion, string strFlasherVin, string stDTClist)
    {
        return CallAsync<BackendDTCListResponsetype>(PathDtcDescription, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, vin = strFlasherVin, dtcs = stDTClist });
    }

    public Task<Tuple<bool, NotificationResponse>> GetFlasherNotifications(string strFlasherNumber, string strUUID)
    {
        return CallAsync<NotificationResponse>(PathNotifications, strFlasherNumber, strUUID, new { });
    }

    /// <summary>
    /// The second item is the reply's ErrorResponse, null when the server took the acknowledgement
    /// or when no reply came.
    /// </summary>
    public async Task<Tuple<bool, ErrorResponseType>> AcknowledgeNotification(string strFlasherNumber, string strUUID, string strNotificationId)
    {
        var (ok, reply) = await CallAsync<ErrorOnlyResponse>(PathAcknowledgeNotification, strFlasherNumber, strUUID,
            new { notification_id = strNotificationId });
        return new Tuple<bool, ErrorResponseType>(ok, reply?.ErrorResponse);
    }

    public Task<Tuple<bool, EventDataResponseType>> SendFlasherEventData(string strFlasherNumber, string strUUID, string strApplicationVersion, CommonEventDataType stCommonEventData)
    {
        return CallAsync<EventDataResponseType>(PathEventData, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, @event = stCommonEventData });
    }

    public Task<Tuple<bool, DataloggingParameterResponse>> RequestDataloggingTable(string strFlasherNumber, string strUUID, string strApplicationVersion, FlasherFullIdType.ControllerFullIdType stFlasherEcuData)
    {
        return CallAsync<DataloggingParameterResponse>(PathDataloggingTable, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, cu = stFlasherEcuData });
    }

    public Task<Tuple<bool, BackendBackupEcuDataResponseType>> SendBackupEcuData(string strFlasherNumber, string strUUID, string strApplicationVersion, string strFlasherVin, string strjsonbackupdata, bool restored)
    {
        return CallAsync<BackendBackupEcuDataResponseType>(PathBackupEcuData, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, vin = strFlasherVin, backup_data = strjsonbackupdata, restored });
    }

    public Task<Tuple<bool, BackendBTConsoleResponse>> SendBTDebugConsole(string serialNumber, string strUUID, string firmwareVersion, string strApplicationVersion, string platform, string dbgoutput)
    {
        return CallAsync<BackendBTConsoleResponse>(PathBTDebugConsole, serialNumber, strUUID,
            new { firmware_version = firmwareVersion, app_version = strApplicationVersion, platform, output = dbgoutput });
    }

    public Task<Tuple<bool, BackendAppLogUploadResponseType>> UploadAppLogFile(string strFlasherNumber, string strUUID, string strApplicationVersion, string date, string logContent)
    {
        return CallAsync<BackendAppLogUploadResponseType>(PathAppLogUpload, strFlasherNumber, strUUID,
            new { app_version = strApplicationVersion, date, content = logContent });
    }

    public Task<Tuple<bool, BackendAdvertisementResponse>> GetAdvertisements(string strFlasherNumber, string strUUID, string tags = "")
    {
        return CallAsync<BackendAdvertisementResponse>(PathAdvertisements, strFlasherNumber, strUUID, new { tags = tags ?? string.Empty });
    }

    /// <summary>
    /// Asks for new keys and hands them to <see cref="Authentication"/>. The caller holds
    /// <see cref="m_AuthenticatedCallLock"/>. False with a null error: the server wasn't reached.
    /// </summary>
    private static async Task<Tuple<bool, ErrorResponseType>> AuthenticateAsync(string strFlasherNumber, string strUUID)
    {
        var reply = await SendAsync(HttpMethod.Post, PathAuthentication, Identify(new { }, strFlasherNumber, strUUID), null);
        if (reply == null)
            return new Tuple<bool, ErrorResponseType>(false, null);

        var keys = Read<AuthenticationResponseType>(reply.Json, out _)?.Response;
        if (reply.Ok && keys?.Key1 != null && keys.Key2 != null)
        {
            Authentication.RequestNewAuthenticationKey(keys.Key1, keys.Key2);
            return new Tuple<bool, ErrorResponseType>(true, null);
        }

        // No keys: the old key must not be sent any more.
        Authentication.StopAuthenticationReqTimer();
        var error = Read<ErrorOnlyResponse>(reply.Json, out _)?.ErrorResponse
                    ?? new ErrorResponseType { ErrorIdentifier = "AUTH_NO_KEYS", ErrorMessage = "The authentication reply holds no keys" };
        Log.Error("Authentication of {FlasherNumber} refused: {ErrorIdentifier} {ErrorMessage}", strFlasherNumber, error.ErrorIdentifier, error.ErrorMessage);
        return new Tuple<bool, ErrorResponseType>(false, error);
    }

    /// <summary>
    /// Authenticates, then POSTs the body (with flasher number and UUID added) to the path with
    /// the key. A refused authentication still sends the request: the server's refusal then comes
    /// back in the reply type.
    /// </summary>
    private static async Task<Tuple<bool, T>> CallAsync<T>(string path, string strFlasherNumber, string strUUID, object body) where T : class
    {
        await m_AuthenticatedCallLock.WaitAsync();
        try
        {
            var (authenticated, authError) = await AuthenticateAsync(strFlasherNumber, strUUID);
            if (!authenticated && authError == null)
                return new Tuple<bool, T>(false, null);

            Authentication.GetAuthenticationKey(out string key);
            var reply = await SendAsync(HttpMethod.Post, path, Identify(body, strFlasherNumber, strUUID), key);
            return ToTuple<T>(reply);
        }
        finally
        {
            m_AuthenticatedCallLock.Release();
        }
    }

    private static JsonObject Identify(object body, string strFlasherNumber, string strUUID)
    {
        var json = JsonSerializer.SerializeToNode(body) as JsonObject ?? new JsonObject();
        json["flasher"] = strFlasherNumber;
        json["uuid"] = strUUID;
        return json;
    }

    private static string GetBaseAddress() => Preferences.Get(BackendUrlPreferenceKey, "").Trim().TrimEnd('/');

    /// <summary>
    /// Sends one request. Null when it never reached the server (no address set, connection
    /// refused, timeout); that is logged here.
    /// </summary>
    private static async Task<ServerReply?> SendAsync(HttpMethod method, string path, JsonObject? body, string? key)
    {
        string baseAddress = GetBaseAddress();
        if (string.IsNullOrEmpty(baseAddress))
        {
            Log.Error("Backend request {Path} not sent: no backend address in the setting {Setting}", path, BackendUrlPreferenceKey);
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(method, baseAddress + path);
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (key != null)
                request.Headers.Add(AuthenticationHeader, key);

            using var response = await m_HttpClient.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();

            JsonObject? json = null;
            try
            {
                json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }

            if (json == null)
            {
                Log.Error("Backend request {Path}: unreadable reply, HTTP {Status}", path, (int)response.StatusCode);
                return new ServerReply(false, ErrorReply($"HTTP_{(int)response.StatusCode}", $"The server's reply to {path} can't be read ({response.ReasonPhrase})", text));
            }

            bool authRefused = json["access"] is JsonObject access && access["auth"] is JsonValue auth && auth.TryGetValue(out bool authValue) && !authValue;
            bool ok = response.IsSuccessStatusCode && json["ErrorResponse"] is null && !authRefused;
            if (!ok)
                Log.Warning("Backend request {Path}: HTTP {Status}, error {Error}, auth refused {AuthRefused}", path, (int)response.StatusCode, json["ErrorResponse"]?.ToJsonString() ?? "none", authRefused);

            return new ServerReply(ok, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            Log.Error(ex, "Backend request {Path} did not reach the server", path);
            return null;
        }
    }

    private static Tuple<bool, T> ToTuple<T>(ServerReply? reply) where T : class
    {
        if (reply == null)
            return new Tuple<bool, T>(false, null);

        var parsed = Read<T>(reply.Json, out bool readable);
        return new Tuple<bool, T>(reply.Ok && readable, parsed);
    }

    /// <summary>
    /// Reads the reply into T by the model's keys. A reply that doesn't fit T gives a T holding
    /// only an ErrorResponse that says so.
    /// </summary>
    private static T? Read<T>(JsonObject json, out bool readable) where T : class
    {
        readable = true;
        try
        {
            return json.Deserialize<T>();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            readable = false;
            Log.Error(ex, "Backend reply doesn't fit {ReplyType}", typeof(T).Name);
            return ErrorReply("REPLY_UNREADABLE", $"The server's reply doesn't fit {typeof(T).Name}: {ex.Message}", json.ToJsonString()).Deserialize<T>();
        }
    }

    private static JsonObject ErrorReply(string identifier, string message, string? debug)
    {
        return new JsonObject
        {
            ["ErrorResponse"] = JsonSerializer.SerializeToNode(new ErrorResponseType
            {
                ErrorIdentifier = identifier,
                ErrorMessage = message,
                DebugDescription = debug == null || debug.Length <= 500 ? debug : debug[..500],
            }),
        };
    }
}
