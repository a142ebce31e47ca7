namespace Jalvotec.Core
{
    /// <summary>
    /// Notification colors, ordered from None up to Red.
    /// </summary>
    public enum NotificationColor
    {
        None, Gray, Black, Red
    }
}
