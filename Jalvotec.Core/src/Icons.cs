/*
 * Maps presence states and chat kinds to one-character string constants. The letters are used as
 * they stand.
 */
namespace Jalvotec.Core
{
    public static class Icons
    {
        public const string Online = "a";
        public const string Mobile = "b";
        public const string Offline = "c";
        public const string Roll = "d";
        public const string Away = "e";
        public const string Invite = "f";
        public const string Support = "g";
        public const string Private = "h";
        public const string Public = "j";
        public const string AuditLog = "k";
    }
}
