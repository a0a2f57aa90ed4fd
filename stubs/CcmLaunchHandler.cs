// Stand-in for the host's CCM launch handlers: kept by session handle; RaiseAADSSOEvent is what the
// session does when it asks for its token.
using System;
using System.Collections.Concurrent;

namespace Dazzle.LaunchUtils.Utils
{
    public class CcmLaunchHandler
    {
        private static readonly ConcurrentDictionary<int, CcmLaunchHandler> handlers = new ConcurrentDictionary<int, CcmLaunchHandler>();

        public event EventHandler OnAADSSOEvent;

        public static void Add(int handle, CcmLaunchHandler handler)
        {
            handlers[handle] = handler;
        }

        public static void RaiseAADSSOEvent(int handle)
        {
            CcmLaunchHandler handler;
            if (handlers.TryGetValue(handle, out handler))
            {
                handler.OnAADSSOEvent?.Invoke(handler, EventArgs.Empty);
            }
        }
    }
}
