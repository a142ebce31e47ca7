using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalvotec.Core;
using Jalvotec.Droid;
using SQLite.Net.Interop;
using SQLite.Net.Platform.XamarinAndroid;

namespace Jalvotec.Tests
{
    /// <summary>
    /// The platform a core-level test hands to Session: the app's own RestSharp adapter, a folder
    /// on disk and a WebSocket over ClientWebSocket.
    /// </summary>
    public class TestPlatform : IJalvotecPlatform, IDirectory, IWebSocketFactory
    {
        public IDirectory Directory => this;
        public ISQLitePlatform SqlitePlatform => new SQLitePlatformAndroid();
        public IRestSharp RestSharp { get; } = new RestSharpPlatform();
        public IWebSocketFactory WsFactory => this;
        public string UserAgent => "Jalvotec-Tests";
        public string DeviceType => "android";
        public string ApplicationVersion => Configuration.VERSION;
        public bool ShouldInsertHrefsForInlineImages => false;

        public string GetMD5(string src) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(src))).ToLowerInvariant();

        public void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        public bool IsDirectoryEmpty(string path) => !System.IO.Directory.EnumerateFileSystemEntries(path).Any();

        public void ClearDirectory(string path)
        {
            System.IO.Directory.Delete(path, true);
            System.IO.Directory.CreateDirectory(path);
        }

        public IWebSocket Open(IWebSocketHost host, string url, string cookie) => new TestWebSocket(host, url, cookie);

        private class TestWebSocket : IWebSocket
        {
            private readonly ClientWebSocket _ws = new ClientWebSocket();
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);

            public TestWebSocket(IWebSocketHost host, string url, string cookie)
            {
                _ws.Options.SetRequestHeader("Cookie", cookie);
                Task.Run(async () =>
                {
                    try
                    {
                        await _ws.ConnectAsync(new Uri(url), CancellationToken.None);
                        host.Opened();
                        var buffer = new byte[65536];
                        var message = new MemoryStream();
                        while (true)
                        {
                            var result = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                            if (result.MessageType == WebSocketMessageType.Close) break;
                            message.Write(buffer, 0, result.Count);
                            if (!result.EndOfMessage) continue;
                            host.Received(Encoding.UTF8.GetString(message.ToArray()));
                            message.SetLength(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    host.Error();
                });
            }

            public void Close() => _ws.Abort();

            public void Send(string content)
            {
                _sendLock.Wait();
                try { _ws.SendAsync(Encoding.UTF8.GetBytes(content), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
                catch (Exception) { }
                finally { _sendLock.Release(); }
            }
        }
    }
}
