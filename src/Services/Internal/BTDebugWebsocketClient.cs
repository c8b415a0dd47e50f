/*
 * Wraps a single client WebSocket that sends debug chat messages and streams replies back.
 * ConnectToWebsocket replaces the socket with a fresh one unless it is already open. SendWSMessage
 * writes a BtDebugWSMessage as one JSON text frame. WSReceiveObservable reads whole messages in a
 * loop and passes on the text of those whose sender name contains "admin" in any letter case.
 */
using Serilog;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvaNia.Services.Internal;

internal class BTDebugWebsocketClient : IBTDebugWebsocketClient
{
    ClientWebSocket ws = new ClientWebSocket();

    public async Task ConnectToWebsocket(Uri uri)
    {
        try
        {
            // A socket that is not open is disposed and recreated, because a ClientWebSocket can
            // connect only once; connect failures are only logged, so callers learn of them only
            // through the socket's state.
            if (ws.State != WebSocketState.Open)
            {
                ws.Dispose();
                ws = new ClientWebSocket();
                await ws.ConnectAsync(uri, CancellationToken.None);
                Log.Information("Websocket Connection succesful");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "exception while connecting to Websocket");
        }
    }

    public async Task SendWSMessage(string flashernumber, string Message, string SessionKey)
    {
        var NewMessage = new BtDebugWSMessage() { Message = Message, Name = flashernumber, SessionKey = SessionKey };
        var JsonText = JsonSerializer.Serialize(NewMessage);
        byte[] buffer = Encoding.UTF8.GetBytes(JsonText);
        await ws.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public IObservable<string> WSReceiveObservable()
    {

        Log.Debug("Set Up WS ReceiveObservable");

        // Repeat subscribes to FromAsync again after each completed receive, so one receive runs
        // at a time, without end, until an error ends the sequence.
        return Observable.Repeat(
            Observable.FromAsync(async () =>
            {
                BtDebugWSMessage msg = new BtDebugWSMessage();
                var buffer = new byte[512];
                // A message longer than the buffer comes in several reads; they are joined up to
                // its end.
                var received = new List<byte>();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    received.AddRange(buffer.Take(result.Count));
                } while (!result.EndOfMessage);
                // NUL padding and whitespace are trimmed before parsing; on a parse error msg
                // stays an empty message with no name, so the filter below drops it.
                var JSON = Encoding.UTF8.GetString(received.ToArray()).Trim('\0').Trim();

                try
                {
                    msg = JsonSerializer.Deserialize<BtDebugWSMessage>(JSON);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception occured");
                }
                return msg;
            })
            .Where(msg => msg.Name != null && msg.Name.ToLower().Contains("admin"))
            .Select(msg => msg.Message));
    }

    public void DisconnectWebsocket()
    {
        if (ws.State == WebSocketState.Open)
        {
            Log.Information("Request Websocket disconnect");

            try
            {
                // Abort closes at once without the close handshake; when the socket is not open,
                // nothing happens.
                ws.Abort();
                ws.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "exception while disconnecting from Websocket");
            }
            Log.Information("Websocket disconnect succesful");
        }
    }
}

/// <summary>
/// JSON shape of a message; type, color and session_key take defaults when not set.
/// </summary>
public class BtDebugWSMessage
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "usrmsg";

    [JsonPropertyName("color")]
    public string Color { get; set; } = "#000000";

    [JsonPropertyName("session_key")]
    public string SessionKey { get; set; } = "";
}
