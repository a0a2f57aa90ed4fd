// Stand-in for the host's embedded browser: it plays the page and the sign-in service. The page
// reaches the controller through the scripting object the host hands it (window.external),
// late-bound as script would, on another thread as the page's callbacks come.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dazzle.BaseClassLibrary.AADSSO;
using Newtonsoft.Json;

namespace Dazzle.BaseClassLibrary.AADSSO
{
    public class AADSSOAuthCodeEventArgs : EventArgs
    {
        public string authCode { get; set; }
    }
}

namespace Dazzle.Browsers
{
    public interface ICtxWebBrowser
    {
        EventHandler GetAADOAuthHandler();

        void SetAADOAuthHandler(EventHandler handler);
    }

    public interface ICallsToJavascript
    {
        void invokeScriptAsync(string functionName, object[] args);
    }

    public class StandInBrowser : ICtxWebBrowser, ICallsToJavascript
    {
        private EventHandler aadOAuthHandler;
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> requestsByAuthCode = new ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// What the page sees as window.external; with none, the page's answers reach nobody.
        /// </summary>
        public object ObjectForScripting { get; set; }

        public EventHandler GetAADOAuthHandler()
        {
            return aadOAuthHandler;
        }

        public void SetAADOAuthHandler(EventHandler handler)
        {
            aadOAuthHandler = handler;
        }

        public void invokeScriptAsync(string functionName, object[] args)
        {
            var data = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)args[0]);
            if (functionName == "ctxs_async_getAADAccessToken")
            {
                Task.Run(() => GetAADAccessToken(data));
            }
            else if (functionName == "ctxs_async_setAADData")
            {
                Task.Run(() => SetAADData(data));
            }
        }

        /// <summary>
        /// Signs the device in: issues an auth code for the request and raises the OAuth handler.
        /// </summary>
        private void GetAADAccessToken(Dictionary<string, string> request)
        {
            dynamic external = ObjectForScripting;
            if (string.IsNullOrEmpty(request["deviceId"]))
            {
                external?.SetAADError(JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "error", "No device id: the device is not \"AzureAdJoined\"." },
                    { "correlationId", request["correlationId"] },
                }));
                return;
            }
            string authCode = Guid.NewGuid().ToString("N");
            requestsByAuthCode[authCode] = request;
            aadOAuthHandler?.Invoke(this, new AADSSOAuthCodeEventArgs { authCode = authCode });
        }

        /// <summary>
        /// Redeems an auth code once, for a token made from its request and a fresh nonce.
        /// </summary>
        private void SetAADData(Dictionary<string, string> data)
        {
            Dictionary<string, string> request;
            if (!requestsByAuthCode.TryRemove(data["authcode"], out request))
            {
                return;
            }
            dynamic external = ObjectForScripting;
            external?.SetAADResponse(JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "correlationId", request["correlationId"] },
                { "accessToken", string.Join(".", request["deviceId"], request["clientId"], request["cnf"]) },
                { "aadNonce", Guid.NewGuid().ToString("N") },
            }));
        }
    }
}
