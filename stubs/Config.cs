// Stand-in for the host's settings: plain static fields that the host sets.
namespace Dazzle
{
    public static class Config
    {
        public static string deviceId;
        public static string redirectUri;
        public static string clientId;
        /// <summary>
        /// The session-attributes file that CCM reads.
        /// </summary>
        public static string ObrotroICAPath;
        public static string SupportabilityPrefix = "[Supportability]";
        public static string SupportabilityLaunch = "[Launch]";
    }
}
