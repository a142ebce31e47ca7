/*
 * Where an inherited noise level comes from, if it comes from anywhere.
 */
namespace Jalvotec.Core
{
    public enum NoiseLevelInheritanceType
    {
        None, Forum, Account, Team
    }
}
