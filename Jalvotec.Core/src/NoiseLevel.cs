/*
 * Notification levels for a subscription: Auto, Ignore, Watch or Follow.
 */
namespace Jalvotec.Core
{
    public enum NoiseLevel
    {
        Auto, Ignore, Watch, Follow
    }
}
