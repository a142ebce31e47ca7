/*
 * Notification colors, with None meaning no color is set.
 */
namespace Jalvotec.Core
{
    public enum NotificationColor
    {
        None, White, Gray, Black, Blue, Green, Yellow, Red
    }
}
