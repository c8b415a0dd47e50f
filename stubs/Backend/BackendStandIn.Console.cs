// Part of the STAND-IN for the maker's backend server (see BackendStandIn.cs): the debug
// console's websocket.
namespace BackendSimulator;

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// The debug console's websocket (bluetooth_console_url): it relays each message of a session to
// the other clients of that session, as the same JSON text. Messages are JSON like the app's
// BtDebugWSMessage {message, name, type, color, session_key}. A client's session comes from the
// query parameter session_key on connect, else from its first message's session_key.
public sealed partial class BackendStandIn
{
    private sealed class ConsoleClient(WebSocket socket, string? session)
    {
        public WebSocket Socket { get; } = socket;
        public string? Session { get; set; } = session;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private readonly List<ConsoleClient> m_ConsoleClients = new();

    /// <summary>Number of websocket clients connected in a session (e.g. to wait for the app).</summary>
    public int ConsoleClientCount(string sessionKey)
    {
        lock (m_ConsoleClients)
            return m_ConsoleClients.Count(c => c.Session == sessionKey);
    }

    /// <summary>
    /// Sends a message to every websocket client of the session, as another console client would
    /// (the app takes it as a command only when the name contains "admin").
    /// </summary>
    public Task SendConsoleMessageAsync(string sessionKey, string name, string message)
    {
        var json = new JsonObject
        {
            ["message"] = message,
            ["name"] = name,
            ["type"] = "usrmsg",
            ["color"] = "#000000",
            ["session_key"] = sessionKey,
        };
        return RelayAsync(sessionKey, json.ToJsonString(), null);
    }

    private async Task HandleConsoleSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        string? session = context.Request.Query["session_key"].FirstOrDefault();
        var client = new ConsoleClient(socket, string.IsNullOrEmpty(session) ? null : session);
        lock (m_ConsoleClients)
            m_ConsoleClients.Add(client);

        var stopping = m_App.Lifetime.ApplicationStopping;
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, stopping);
                    message.Write(buffer, 0, received.Count);
                }
                while (!received.EndOfMessage && received.MessageType != WebSocketMessageType.Close);

                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }

                string text = Encoding.UTF8.GetString(message.ToArray()).Trim('\0').Trim();
                JsonObject? json = null;
                try
                {
                    json = JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                }
                if (json == null)
                    continue;

                if (client.Session == null && Str(json, "session_key").Length > 0)
                    client.Session = Str(json, "session_key");
                if (client.Session != null)
                    await RelayAsync(client.Session, text, client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            lock (m_ConsoleClients)
                m_ConsoleClients.Remove(client);
        }
    }

    private async Task RelayAsync(string session, string text, ConsoleClient? from)
    {
        lock (m_Lock)
            m_ConsoleMessages.Add(new ConsoleMessage(session, text));

        ConsoleClient[] targets;
        lock (m_ConsoleClients)
            targets = m_ConsoleClients.Where(c => c != from && c.Session == session).ToArray();

        byte[] bytes = Encoding.UTF8.GetBytes(text);
        foreach (var target in targets)
        {
            await target.SendLock.WaitAsync();
            try
            {
                if (target.Socket.State == WebSocketState.Open)
                    await target.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                target.SendLock.Release();
            }
        }
    }

    private void CloseConsoleSockets()
    {
        lock (m_ConsoleClients)
            foreach (var client in m_ConsoleClients)
                client.Socket.Abort();
    }
}
