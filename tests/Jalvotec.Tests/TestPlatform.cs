using Jalvotec.Core;
using Jalvotec.Droid;
using Jalvotec.Droid.Network;
using SQLite.Net.Interop;
using SQLite.Net.Platform.XamarinAndroid;

namespace Jalvotec.Tests
{
    /// <summary>
    /// The platform a core-level test hands to Session, made of the app's own pieces as JalvotecApp
    /// makes it, without the rest of the app.
    /// </summary>
    public class TestPlatform : IJalvotecPlatform
    {
        public IDirectory Directory { get; } = new PlatformDirectory();
        public ISQLitePlatform SqlitePlatform => new SQLitePlatformAndroid();
        public IRestSharp RestSharp { get; } = new RestSharpPlatform();
        public IWebSocketFactory WsFactory { get; } = new WebSocketFactory();
        public string UserAgent => "Jalvotec-Tests";
        public string DeviceType => "android";
        public string ApplicationVersion => Configuration.VERSION;
        public bool ShouldInsertHrefsForInlineImages => false;
        public string GetMD5(string src) => MD5.GetMD5(src);
    }
}
