// Stand-in for the host's analytics service: an event is printed as one JSON line on standard
// output instead of being sent.
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace Analytics
{
    public class CtxAnalytics
    {
        private static readonly CtxAnalytics analytics = new CtxAnalytics();

        public static CtxAnalytics GetAnalytics()
        {
            return analytics;
        }
    }
}

namespace Dazzle.BaseClassLibrary.SessionLaunchEvent
{
    public class SessionLaunchAnalyticsProperties
    {
        public string TransactionId { get; set; }
        public string UserSAMAccountName { get; set; }
        public string CwaVersion { get; set; }
        public string WindowsVersion { get; set; }
    }

    public class SessionLaunchEvent
    {
        private readonly string configURL;
        private readonly string serviceRecordId;
        private readonly string userName;
        private readonly bool isStoreAnalyticsEnabled;

        public SessionLaunchEvent(Analytics.CtxAnalytics analytics, string configURL, string serviceRecordId, string userName, bool isStoreAnalyticsEnabled)
        {
            this.configURL = configURL;
            this.serviceRecordId = serviceRecordId;
            this.userName = userName;
            this.isStoreAnalyticsEnabled = isStoreAnalyticsEnabled;
        }

        public void SendAADAccessTokenFetchCasEvent(SessionLaunchAnalyticsProperties properties, bool accessTokenSet)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                name = "AADAccessTokenFetch",
                properties,
                configURL,
                serviceRecordId,
                userName,
                isStoreAnalyticsEnabled,
                accessTokenSet
            }));
        }
    }
}

namespace Shared
{
    public class CWAHelper
    {
        public string GetAppVersionForWindows()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }

        public string GetOSTypeForWindows()
        {
            return Environment.OSVersion.ToString();
        }
    }
}
