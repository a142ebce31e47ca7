/*
 * Opens websocket connections through the Codebutler Android websockets client and adapts them to
 * the core IWebSocket and IWebSocketHost interfaces. Open sends the given cookie as a Cookie
 * header. It wires a listener that forwards client callbacks to the host and wraps the client in a
 * WebSocket that starts connecting in its constructor. Connect reaches the host as Opened, both
 * disconnects and errors reach it as Error, and text messages go to Received, while binary
 * messages are ignored.
 */
using Jalvotec.Core;
using Org.Apache.Http.Message;
using System.Collections.Generic;

namespace Jalvotec.Droid.Network
{
    public class WebSocketFactory : IWebSocketFactory
    {
        public IWebSocket Open(IWebSocketHost host, string url, string cookie)
        {
	        var pairs = new List<BasicNameValuePair>();
            pairs.Add(new BasicNameValuePair("Cookie", cookie));

            var listener = new WebSocketListener(host);
            var socket = new Com.Codebutler.Android_websockets.WebSocketClient(
                Java.Net.URI.Create(url), listener, pairs);
            return new WebSocket(listener, socket);
        }

        public class WebSocketListener : Java.Lang.Object, Com.Codebutler.Android_websockets.WebSocketClient.IListener
        {
            private readonly IWebSocketHost _host;

            public WebSocketListener(IWebSocketHost host)
            {
                _host = host;
            }

            public void OnConnect()
            {
                _host.Opened();
            }

            /// <summary>
            /// A disconnect is reported to the host exactly like an error, whatever its code or
            /// reason.
            /// </summary>
            public void OnDisconnect(int code, string reason)
            {
                _host.Error();
            }

            public void OnError(Java.Lang.Exception error)
            {
	            _host.Error();
            }

            public void OnMessage(string message)
            {
				_host.Received(message);
            }

            public void OnMessageByte(byte[] data)
            {
            }
        }

        public class WebSocket : IWebSocket
        {
            private readonly Com.Codebutler.Android_websockets.WebSocketClient _socket;

            public WebSocket(WebSocketListener listener, Com.Codebutler.Android_websockets.WebSocketClient socket)
            {
                _socket = socket;
				// Connecting happens here, so every socket that Open returns has already started
				// connecting and callers never call Connect themselves.
				_socket.Connect();
            }

            public void Close()
            {
                _socket.Disconnect();
            }

            public void Send(string content)
            {
                _socket.Send(content);
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }
    }
}
