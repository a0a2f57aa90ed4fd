// Stand-in for the host's store: the values it is given.
namespace Dazzle.Model
{
    public interface IProvider
    {
        string ConfigURL { get; }
        string ServiceRecordId { get; }
        string UserName { get; }

        string GetAnalyticsStoreURL();
    }

    public class StandInStore : IProvider
    {
        private readonly string analyticsStoreURL;

        public string ConfigURL { get; }
        public string ServiceRecordId { get; }
        public string UserName { get; }

        public StandInStore(string configURL, string serviceRecordId, string userName, string analyticsStoreURL)
        {
            ConfigURL = configURL;
            ServiceRecordId = serviceRecordId;
            UserName = userName;
            this.analyticsStoreURL = analyticsStoreURL;
        }

        public string GetAnalyticsStoreURL()
        {
            return analyticsStoreURL;
        }
    }
}
