/*
 * Declares a WebSocket client for debug traffic: connect to a URI, send messages tagged with a
 * flasher number and session key, observe received strings, and disconnect.
 */
using System.Net.WebSockets;


namespace WelvaNia.Services.Internal
{
    internal interface IBTDebugWebsocketClient
    {
        public Task ConnectToWebsocket(Uri uri);

        public Task SendWSMessage(string flashernumber,
                                  string Message,
                                  string SessionKey);

        public IObservable<string> WSReceiveObservable();

        public void DisconnectWebsocket();
    }
}
