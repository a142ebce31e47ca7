/*
 * User presence states, including a pending invitation and stealth mode.
 */
namespace Jalvotec.Core
{
    public enum Presence
    {
        Offline, Online, Away, Mobile, InvitationPending, Stealth
    }
}
