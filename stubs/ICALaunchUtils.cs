// Stand-in for the host's launch utilities: there is no window manager here, so it only traces.
using Dazzle.Logger;

namespace Dazzle.LaunchUtils
{
    public static class ICALaunchUtils
    {
        public static void AllowSetForegroundWindowToWfcrun32()
        {
            Tracer.Launch.Trace("AllowSetForegroundWindowToWfcrun32: no window manager here.");
        }
    }
}
