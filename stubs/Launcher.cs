// Stand-in for the host's session launcher: the device id it is given, and a printed launch that
// returns a new session handle.
using System;
using System.Threading;

namespace Dazzle.LaunchUtils.Launcher
{
    public interface IICALauncher
    {
        int Launch(string launchedFrom, string transactionId);

        string GetAzureDeviceId();
    }

    public class StandInLauncher : IICALauncher
    {
        private static int lastHandleGiven;
        private readonly string deviceId;

        /// <summary>
        /// The handle of the session launched last, which the host's session asks CCM with.
        /// </summary>
        public int LastHandle { get; private set; }

        public StandInLauncher(string deviceId)
        {
            this.deviceId = deviceId;
        }

        public int Launch(string launchedFrom, string transactionId)
        {
            LastHandle = Interlocked.Increment(ref lastHandleGiven);
            Console.WriteLine($"Launched session {LastHandle} for {transactionId} from {launchedFrom}");
            return LastHandle;
        }

        public string GetAzureDeviceId()
        {
            return deviceId;
        }
    }
}
