/*
 * Checks the store listing for a newer version and asks the app to offer an update, skipping the
 * check if one succeeded within the last day. State lives in a private preferences file: the time
 * of the last successful check, and a version the user asked to be reminded about, which
 * UpdateOfferingActivity writes. A pending reminder is offered and cleared before any network
 * check. Otherwise the store page is fetched, its version text extracted with a regex, and both
 * versions parsed into up to three numbers and compared.
 */
using System;
using Android.Content;
using Android.Util;
using System.Linq;
using System.Net;
using Android.Preferences;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace Jalvotec.Droid
{
    public static class UpdateChecker
    {
        public const string PreferencesName = "UpdateChecker";

        const string LastUpdateDateKey = "LastUpdateDate";
        const string GooglePlayUrlBase = "https://play.google.com/store/apps/details?id=";
        static readonly string LogTag = typeof(UpdateChecker).Name;

        /// <summary>
        /// Captures the text of the element marked softwareVersion on the store page, trimmed of
        /// surrounding whitespace.
        /// </summary>
        static readonly Regex GooglePlayVersionNodeRegex = new Regex(@"<div [^<]*?\w+=""softwareVersion"">\s*(.*?)\s*</div>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Errors from parsing, the request and the comparison are caught and logged rather than
        /// thrown.
        /// </summary>
        public async static void CheckForUpdatesInGooglePlay<T>(T appContext) where T : Context, IUpdateCheckerCallback
        {
            var prefs = appContext.GetSharedPreferences (PreferencesName, FileCreationMode.Private);

            var thisVersion = Configuration.VERSION;

            // Versions ending in "dev" never check.
            if (thisVersion.EndsWith ("dev", StringComparison.InvariantCulture))
                return; // don't bother checking if we are a development build

            // A stored reminder is offered right away with no network request, then removed so it
            // is offered once.
            var remindVersion = prefs.GetString (UpdateOfferingActivity.RemindKey, null);
            if (remindVersion != null)
            {
                appContext.OfferUpdate (thisVersion, remindVersion);
                prefs.Edit().Remove (UpdateOfferingActivity.RemindKey).Apply();
                return;
            }

            // Stored as UTC ticks; the default 0 gives a date far in the past, so the first run
            // always checks.
            var lastUpdateCheck = prefs.GetLong (LastUpdateDateKey, 0);
            var lastUpdateCheckDate = new DateTime (lastUpdateCheck, DateTimeKind.Utc);
            var utcNow = DateTime.UtcNow;

            var cutoff = utcNow - TimeSpan.FromDays (1);
            // If the last check was 10 hours ago, the cutoff lies 14 hours before it, so the check
            // is skipped.
            if (cutoff < lastUpdateCheckDate) return; // checked recently - no need to go over the network

            var packageName = appContext.PackageName;
            try {
                // Parsed before the request, so a malformed local version fails without any
                // network traffic.
                var thisVersionFour = ParseVersionString (thisVersion);

                // If the fetch or the parse throws, the timestamp below is not written, so the
                // next call tries again.
                var currentVersion = await GetGooglePlayVersion (packageName);
                var currentVersionFour = ParseVersionString (currentVersion);

                // update last check date
                prefs.Edit ().PutLong (LastUpdateDateKey, utcNow.Ticks).Apply ();

                // An update is offered only when the comparison below finds the store version
                // newer.
                if (ShouldOfferUpdate (thisVersionFour, currentVersionFour)) {
                    appContext.OfferUpdate (thisVersion, currentVersion);
                }
            } catch (Exception ex) {
                // Log an error, but don't crash.
                Log.Error (LogTag, "Error while checking for update: " + ex);
            }
        }

        private static int[] ParseVersionString (string version)
        {
            return version.Split('.').Take(3).Select(int.Parse).ToArray();
        }

        private static bool ShouldOfferUpdate (int[] thisVersion, int[] currentVersion)
        {
            // Arrays of different length always offer an update, as with 1.2 against 1.2.0.
            if (thisVersion.Length != currentVersion.Length) return true;

            // Parts are compared from the left and the first difference decides, so 1.4.0 against
            // 1.10.0 offers an update because 4 < 10.
            for (int i = 0; i < thisVersion.Length; i++)
            {
                if (thisVersion[i] < currentVersion[i])
                    return true;
                if (thisVersion[i] > currentVersion[i])
                    return false;
            }

            // Equal versions offer nothing.
            return false;
        }

        private static string ReadResponseAsString(WebResponse r)
        {
            // The body is read as UTF-8, and both stream and reader are disposed.
            using (var stm = r.GetResponseStream ())
            using (var sr = new StreamReader (stm, Encoding.UTF8))
                return sr.ReadToEnd ();
        }

        private static async Task<string> GetGooglePlayVersion (string packageName)
        {
            var url = GooglePlayUrlBase + packageName;
            var request = (HttpWebRequest)WebRequest.Create (url);
            request.Method = "GET";

            var response = await request.GetResponseAsync ();
            var responseText = ReadResponseAsString (response);

            var match = GooglePlayVersionNodeRegex.Match(responseText);
            // Group 1 holds the version text; with no match its value is empty, and parsing it
            // then throws.
            var versionNode = match.Groups[1];

            var version = versionNode.Value;
            return version;
        }
    }
}
