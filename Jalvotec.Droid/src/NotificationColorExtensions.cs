/*
 * Maps the core NotificationColor values to Android color resource ids: the three named colors
 * have app resources, and any other value maps to the platform's transparent color.
 */
using Android.Content;
using Android.Util;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
    public static class NotificationColorExtensions
    {
        public static int ToAndroidColorId (this NotificationColor notificationColor)
        {
            switch (notificationColor) {
            case NotificationColor.Red:
                return Resource.Color.NotificationColorRed;
            case NotificationColor.Green:
                return Resource.Color.NotificationColorGreen;
            case NotificationColor.Yellow:
                return Resource.Color.NotificationColorYellow;
            default:
                return Android.Resource.Color.Transparent; // transparent ignores light color override
            }
        }
    }
}
