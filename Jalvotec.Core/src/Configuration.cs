using System;

namespace Jalvotec
{
    /// <summary>
    /// Build constants. The server addresses come from the JALVOTEC_SERVER setting, a loopback
    /// address by default; VERSION is also the database schema version.
    /// </summary>
    public static class Configuration
    {
        public const string VERSION = "2.4.1";
        public const string REV = "1";
        public const string ANDROID_FLURRY_API_KEY = "JALVOTEC_FLURRY_KEY";
        public const string BRAMETIA_ANDROID_RAYGUN_API_KEY = "JALVOTEC_RAYGUN_KEY";

        private static Uri Server => new Uri(Environment.GetEnvironmentVariable("JALVOTEC_SERVER") ?? "http://127.0.0.1:5080/");

        public static string BRAMETIA_REST_BASE_URL => Server.GetLeftPart(UriPartial.Authority);

        public static string BRAMETIA_WS_URL => (Server.Scheme == "https" ? "wss://" : "ws://") + Server.Authority + "/ws";
    }
}
