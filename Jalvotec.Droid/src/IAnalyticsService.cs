/*
 * Analytics contract: start and end sessions per Context with an API key, log named events, and
 * set a user id.
 */
using Com.Flurry.Android;
using Android.Content;


namespace Jalvotec.Droid
{
    public interface IAnalyticsService
    {
        void StartSession (Context c, string apiKey);
        void EndSession (Context c);

        void LogEvent (string eventName);

        void SetUserId (string userId);
    }
}
