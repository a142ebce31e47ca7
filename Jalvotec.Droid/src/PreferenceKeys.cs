/*
 * Shared-preference key names for the notification sound and vibration settings, kept as constants
 * so readers and writers use the same strings.
 */
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Content;
using Android.Content.PM;
using Android.Media;

namespace Jalvotec.Droid
{
    public static class PreferenceKeys
    {
        public const string NotificationSound = "notificationSound";
        public const string NotificationVibration = "notificationVibration";
    }
}
