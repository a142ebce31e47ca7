// Plain stand-in for the android-websockets library binding (Com.Codebutler.Android_websockets):
// it hands the work to System.Net.WebSockets.ClientWebSocket, so the socket really connects,
// sends the extra headers (the session Cookie) with the handshake, and reports OnConnect,
// OnMessage, OnMessageByte, OnDisconnect and OnError to its listener from a background task,
// as the Java library does from its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.Apache.Http.Message;

namespace Com.Codebutler.Android_websockets
{
	public class WebSocketClient : Java.Lang.Object
	{
		public interface IListener : Android.Runtime.IJavaObject
		{
			void OnConnect ();
			void OnMessage (string message);
			void OnMessageByte (byte[] data);
			void OnDisconnect (int code, string reason);
			void OnError (Java.Lang.Exception error);
		}

		readonly Uri uri;
		readonly IListener listener;
		readonly List<BasicNameValuePair> headers;
		readonly CancellationTokenSource cts = new CancellationTokenSource ();
		readonly object gate = new object ();
		ClientWebSocket socket;
		Task sendChain;
		Task running;
		int finished;

		public WebSocketClient (Java.Net.URI uri, IListener listener, IList<BasicNameValuePair> extraHeaders)
		{
			this.uri = new Uri (uri.ToString ());
			this.listener = listener;
			headers = extraHeaders == null ? new List<BasicNameValuePair> () : new List<BasicNameValuePair> (extraHeaders);
		}

		public IListener Listener { get { return listener; } }

		public bool IsConnected {
			get { var s = socket; return s != null && s.State == WebSocketState.Open; }
		}

		public void Connect ()
		{
			lock (gate) {
				// Once a socket has been made, later calls return at once here, even after a
				// disconnect or error, and the finished flag stays set. The Java library starts a
				// new reader thread whenever its previous one is no longer alive, so a client
				// there can connect again.
				if (socket != null) return;
				socket = new ClientWebSocket ();
				foreach (var h in headers)
					if (!string.IsNullOrEmpty (h.Name) && h.Value != null)
						socket.Options.SetRequestHeader (h.Name, h.Value);
				var connected = Task.Run (() => socket.ConnectAsync (uri, cts.Token));
				sendChain = connected;
				running = Task.Run (() => RunAsync (connected));
			}
		}

		async Task RunAsync (Task connected)
		{
			try {
				await connected.ConfigureAwait (false);
			} catch (Exception e) {
				ReportError (e);
				return;
			}
			listener.OnConnect ();
			var buffer = new byte [8192];
			var message = new MemoryStream ();
			try {
				while (true) {
					var r = await socket.ReceiveAsync (new ArraySegment<byte> (buffer), cts.Token).ConfigureAwait (false);
					if (r.MessageType == WebSocketMessageType.Close) {
						var code = (int)(socket.CloseStatus ?? WebSocketCloseStatus.Empty);
						var reason = socket.CloseStatusDescription ?? "";
						try {
							if (socket.State == WebSocketState.CloseReceived)
								await socket.CloseOutputAsync (WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait (false);
						} catch (Exception) { }
						ReportDisconnect (code, reason);
						return;
					}
					message.Write (buffer, 0, r.Count);
					if (!r.EndOfMessage) continue;
					var data = message.ToArray ();
					message.SetLength (0);
					if (r.MessageType == WebSocketMessageType.Text)
						listener.OnMessage (Encoding.UTF8.GetString (data));
					else
						listener.OnMessageByte (data);
				}
			} catch (Exception e) {
				if (cts.IsCancellationRequested)
					ReportDisconnect (0, "EOF");
				else
					ReportError (e);
			}
		}

		public void Send (string text)
		{
			Enqueue (Encoding.UTF8.GetBytes (text ?? ""), WebSocketMessageType.Text);
		}

		public void Send (byte[] data)
		{
			Enqueue (data ?? new byte [0], WebSocketMessageType.Binary);
		}

		void Enqueue (byte[] data, WebSocketMessageType type)
		{
			lock (gate) {
				if (socket == null || sendChain == null) return;
				var s = socket;
				sendChain = sendChain.ContinueWith (async previous => {
					if (previous.IsFaulted || previous.IsCanceled || s.State != WebSocketState.Open) return;
					try {
						await s.SendAsync (new ArraySegment<byte> (data), type, true, cts.Token).ConfigureAwait (false);
					} catch (Exception e) {
						if (!cts.IsCancellationRequested) ReportError (e);
					}
				}, TaskScheduler.Default).Unwrap ();
			}
		}

		/// <summary>Closes the connection; the listener then hears OnDisconnect, as with the Java library.</summary>
		public void Disconnect ()
		{
			ClientWebSocket s;
			Task run;
			lock (gate) { s = socket; run = running; }
			if (s == null) return;
			_ = Task.Run (async () => {
				try {
					if (s.State == WebSocketState.Open) {
						using (var timeout = new CancellationTokenSource (TimeSpan.FromSeconds (2)))
							await s.CloseOutputAsync (WebSocketCloseStatus.NormalClosure, "", timeout.Token).ConfigureAwait (false);
					}
					// Give the server's closing frame a moment to arrive before cutting the connection.
					await Task.WhenAny (run, Task.Delay (2000)).ConfigureAwait (false);
				} catch (Exception) { }
				cts.Cancel ();
			});
		}

		void ReportDisconnect (int code, string reason)
		{
			if (Interlocked.Exchange (ref finished, 1) == 0)
				listener.OnDisconnect (code, reason);
		}

		void ReportError (Exception e)
		{
			if (Interlocked.Exchange (ref finished, 1) == 0)
				listener.OnError (new Java.Lang.Exception (e.GetType ().Name + ": " + e.Message));
		}
	}
}
