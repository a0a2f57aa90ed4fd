/*
 * Fetches an Azure AD access token for a session launch by a round trip through script in a hosted
 * web view, then hands the token or an error to the launch. GetAADAccessToken registers a request
 * context under the transaction id in the static request map, sends device, client, redirect and
 * public-key data to a script function, and blocks up to thirty seconds on that context's task.
 * Script reports back through SetAADResponse or SetAADError, which look up the same context and
 * complete it. Browser OAuth events send auth codes back to script through SetAuthCode.
 * HandleAADSSOLaunch runs the fetch, launches the session, registers a per-handle event handler
 * carrying the token and nonce, and sends an analytics event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Dazzle;
using Dazzle.BaseClassLibrary.AADSSO;
using Dazzle.BaseClassLibrary.SessionLaunchEvent;
using Dazzle.Browsers;
using Dazzle.Logger;
using Dazzle.LaunchUtils;
using Dazzle.LaunchUtils.Launcher;
using Dazzle.LaunchUtils.Utils;
using Dazzle.Model;
using Analytics;
using Newtonsoft.Json;
using Shared;
using UtilityDotNet;


namespace AADSSO
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AADSSOController : IAADSSOController
    {
        /// <summary>
        /// Response dictionary keys read by ProcessAADSSOTokenResponse and written by
        /// SetAADResponse. They hold the same strings as the private aad_ constants below, so
        /// either name finds the same entry.
        /// </summary>
        public static readonly string accessToken = "accessToken";
        public static readonly string error = "error";
        public static readonly string aadNonce = "aadNonce";
        private const string AADPublicKeyJwkThumbprint = "AADPublicKeyJwkThumbprint";
        /// <summary>
        /// The last constructed controller, returned by GetInstance; it is null until the
        /// constructor first runs.
        /// </summary>
        private static IAADSSOController _instance;
        /// <summary>
        /// Pending requests keyed by transaction id. An entry exists only from its registration in
        /// GetAADAccessToken until that wait ends, so callbacks for unknown or finished ids find
        /// nothing. The map is static and is replaced on every constructor call.
        /// </summary>
        private static ConcurrentDictionary<string, IAADSSORequestContext> requestMap;
        /// <summary>
        /// Overwritten by each GetAADAccessToken call and read by SetAuthCode, so auth codes go out
        /// with the key from the most recent request, or with null before any request.
        /// </summary>
        private static string publicKey;
        private static System.Timers.Timer aadSsoAccessTokenTimer = new System.Timers.Timer();
        private ICallsToJavascript callsToJavascript;
        private const string aad_accessToken = "accessToken";
        private const string aad_deviceId = "deviceId";
        private const string aad_Nonce = "aadNonce";
        private const string aad_correlationId = "correlationId";
        private const string aad_error = "error";
        private const string aad_authcode = "authcode";
        private const string aad_cnf = "cnf";
        private const string aad_clientId = "clientId";
        private const string aad_redirectUri = "redirectUri";
        /// <summary>
        /// The wait limit in milliseconds: thirty seconds.
        /// </summary>
        private const int AAD_SSO_TIMEOUT = 30 * 1000;

        /// <summary>
        /// Names of the script functions called through callsToJavascript: the first starts a token
        /// request and the second passes an auth code.
        /// </summary>
        private const string callToJS_ctxs_async_getAADAccessToken = "ctxs_async_getAADAccessToken";
        private const string callToJS_ctxs_async_setAADData = "ctxs_async_setAADData";
        private ICtxWebBrowser aadSsoWebView;
        private event EventHandler browserEventHandler;

        private string GenerateRequestId()
        {
            return Guid.NewGuid().ToString();
        }

        public static IAADSSOController GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Reads the web view's OAuth handler, appends SetAuthCode and writes the handler back, so
        /// earlier subscribers still run. Constructing also replaces the shared request map, which
        /// drops any pending contexts.
        /// </summary>
        public AADSSOController(ICtxWebBrowser mainView, ICallsToJavascript mainView_comms)
        {
            this.aadSsoWebView = mainView;
            requestMap = new ConcurrentDictionary<string, IAADSSORequestContext>();
            browserEventHandler = aadSsoWebView.GetAADOAuthHandler();
            browserEventHandler += ((sender, e) => SetAuthCode(sender, e));
            aadSsoWebView.SetAADOAuthHandler(browserEventHandler);
            _instance = this;
            callsToJavascript = mainView_comms;
        }

        /// <summary>
        /// Response is assigned before completion because completing the task hands Response to the
        /// waiter. The RanToCompletion check stops a second reply for the same id from completing
        /// the task again. A reply with no pending entry also takes the else branch and is only
        /// logged.
        /// </summary>
        public void SetAccessTokenResponse(Dictionary<string, string> dict, string transactionId)
        {
            IAADSSORequestContext context;
            requestMap.TryGetValue(transactionId, out context);
            // Ignore the response if the task is already completed
            if (context != null && context.GetStatus() != TaskStatus.RanToCompletion)
            {
                context.Response = dict;
                context.SetAccessTokenResponse();
                Tracer.AADSSO.Trace($"TransactionID:{dict[aad_correlationId]}. In SetAccessTokenResponse(). Token Task Response set.");
            }
            else
            {
                Tracer.AADSSO.Trace($"TransactionID:{dict[aad_correlationId]}. In SetAccessTokenResponse(). Token Task Response is already set. Hence ignoring this response.");
            }
        }

        /// <summary>
        /// Completes a pending request with a dictionary whose only key is error, so
        /// GetAADAccessToken returns it through its error branch instead of waiting out the
        /// timeout. Does nothing when no unfinished request exists for the id.
        /// </summary>
        private void CancelAccessTokenFlow(string transactionId, string error)
        {
            IAADSSORequestContext context;
            requestMap.TryGetValue(transactionId, out context);
            if (context != null && context.GetStatus() != TaskStatus.RanToCompletion)
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                d[aad_error] = error;
                context.Response = d;
                context.SetAccessTokenResponse();
                Tracer.AADSSO.Trace($"TransactionID:{transactionId}. In CancelAccessTokenFlow(). AAD SSO task cancelled.");
            }
        }

        /// <summary>
        /// Runs the whole round trip on the calling thread: it contains no await, so the returned
        /// task is already finished. Returns the script's dictionary when it has accessToken or
        /// error. On a timeout, an exception, or a reply with neither key, it returns a dictionary
        /// holding only error, with an empty message in the last case.
        /// </summary>
        async public Task<Dictionary<string, string>> GetAADAccessToken(string transactionId,string deviceId)
        {
            string err = String.Empty;
            IAADSSORequestContext requestContext = new AADSSORequestContext();
            
            try
            {
                // The public key is fetched and the context registered before script is called, so
                // a fast callback finds its context in the map. The key is empty when the session
                // attribute is absent.
                Tracer.AADSSO.Trace($"TransactionID:{transactionId}. Inside GetAADAccessToken()");
                // First retrieve the public key 
                publicKey = GetAADSSOPublicKey();
                // Add request context in request map
                requestMap.TryAdd(transactionId, requestContext);
                // Read the device Id from registry if it's not provided
                if (String.IsNullOrEmpty(deviceId))
                {
                    // The device id comes from the argument when one is given, otherwise from the
                    // current user's registry. A missing registry value leaves Config.deviceId
                    // null.
                    Config.deviceId=(string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Obrotro\\Dazzle\\", "DeviceId", null);
                }
                else
                {
                    Config.deviceId = deviceId;
                }
                // Get the redirect URI from registry
                Config.redirectUri = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Obrotro\\Dazzle\\", "RedirectUri", null);

                if (String.IsNullOrEmpty(Config.redirectUri))
                {
                    // Fallback redirect URI, used when the registry value is absent or empty.
                    Config.redirectUri = "https://client.wvd.microsoft.com/arm/webclient/aadj.html";
                }

                Config.clientId = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Obrotro\\Dazzle\\", "ClientId", null);

                if (String.IsNullOrEmpty(Config.clientId))
                {
                    // Fallback client id, used when the registry value is absent or empty.
                    Config.clientId = "00000000-0000-0000-0000-000000000000";
                }
                
                Tracer.AADSSO.Trace($"TransactionID:{transactionId}, DeviceID: {Config.deviceId}, RedirectUri: {Config.redirectUri}, ClientID: {Config.clientId}");

                // Serialized as a flat JSON object of strings. For example, transaction t1 gives
                // correlationId t1 next to the resolved device id, client id and redirect URI,
                // with cnf holding the public key.
                var jsonArgument = JsonConvert.SerializeObject(
               new Dictionary<string, string>
               {
                           {aad_correlationId,transactionId },
                           {aad_deviceId, Config.deviceId},
                           {aad_clientId, Config.clientId},
                           {aad_redirectUri,Config.redirectUri},
                           {aad_cnf, publicKey},
               });
                // Call javascript function via comms to get the access token
                callsToJavascript.invokeScriptAsync(callToJS_ctxs_async_getAADAccessToken, new object[] { jsonArgument });
                // Await for the response
                var completionTask = requestContext.WaitForAccessToken();
                // This blocks the calling thread for up to the timeout.
                var responseReceived = completionTask.Wait(AAD_SSO_TIMEOUT);
                // Remove the transactionId and AADSSORequestContext pair in all cases here
                if (!requestMap.TryRemove(transactionId, out requestContext))
                {
                    Tracer.AADSSO.Trace($"TransactionID:{transactionId}. Failed to remove AAD context from request map.");
                }
                // The entry was already removed above, before the result is read, so a reply
                // arriving after a timeout finds no context and is dropped.
                if (responseReceived)
                {
                    Dictionary<string, string> dict = completionTask.Result;
                    // The token is checked before the error. A reply from SetAADResponse always
                    // carries the accessToken key, so it returns here even when its value is null.
                    if (dict != null && dict.ContainsKey(aad_accessToken))
                    {
                        Tracer.AADSSO.Trace($"TransactionID:{transactionId}. AccessToken received");
                        return dict;
                    }
                    else if (dict != null && dict.ContainsKey(aad_error))
                    {
                        Tracer.AADSSO.Trace($"TransactionID:{transactionId}. Error while getting the AAD AccessToken");
                        return dict;
                    }
                }
                else
                {
                    // On timeout this message becomes the error entry of the dictionary returned
                    // at the end.
                    err = "Time out error while fetching the AAD access token";
                    Tracer.AADSSO.Trace($"TransactionID:{transactionId}" + ".Get access token task timed out.");
                }
            }
            // Catch unhandled exceptions and log it
            catch (Exception e)
            {
                err = "Exception in getting Azure AD Access Token. ";
                Tracer.AADSSO.Trace($"TransactionID:{transactionId}" + "." + err + e);
            }
            return new Dictionary<string, string> { { aad_error, err } };
        }

        /// <summary>
        /// Subscribed to the web view's OAuth event, with its arguments read as
        /// AADSSOAuthCodeEventArgs. Sends the auth code and the stored public key to script as
        /// JSON.
        /// </summary>
        private void SetAuthCode(object sender, EventArgs eventArgs)
        {
            AADSSOAuthCodeEventArgs args = eventArgs as AADSSOAuthCodeEventArgs;
            Tracer.AADSSO.Trace($"In SetAuthCode.");

            var jsonArgument = JsonConvert.SerializeObject(
                new Dictionary<string, string>
                {
                       { aad_authcode, args.authCode },
                       {aad_cnf, publicKey}
                });

            callsToJavascript.invokeScriptAsync(callToJS_ctxs_async_setAADData, new object[] { jsonArgument });
        }

        /// <summary>
        /// Called by Javascript to set the AAD token response. Will do nothing if the response can't be deserialized
        /// {
        ///     correlationId : correlationIdValue,
        ///     accessToken : AccessTokenValue,
        ///     aadNonce : aadNonceValue
        /// }
        /// </summary>
        /// <param name="jsonObj">json data returned from javascript</param>
        public void SetAADResponse(string jsonObj)
        {
            // The non-generic overload gives a dynamic object, so fields are read by name. A null
            // result is logged and the response is dropped.
            dynamic jsonResponse = JsonConvert.DeserializeObject(jsonObj);
            if (jsonResponse == null)
            {
                Tracer.AADSSO.Trace("SetAADResponse : Error in deserializing the AAD token response. Response received : " + jsonObj);
                return;
            }
            var accessToken = (string)jsonResponse.accessToken;
            var aadNonce = (string)jsonResponse.aadNonce;
            var transactionId = (string)jsonResponse.correlationId;
            // All three keys are always added, even for values the JSON lacked. This keeps the
            // accessToken key present for GetAADAccessToken and ProcessAADSSOTokenResponse.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add(AADSSOController.accessToken, accessToken);
            dict.Add(AADSSOController.aadNonce, aadNonce);
            dict.Add(aad_correlationId, transactionId);
            SetAccessTokenResponse(dict, transactionId);
        }

        /// <summary>
        /// Takes a JSON object of strings holding error and correlationId, and missing fields stay
        /// empty strings. Without correlationId the empty id normally matches no pending request,
        /// so the waiter runs until its timeout. Without error the request completes with an empty
        /// message, which ProcessAADSSOTokenResponse replaces with its default text.
        /// </summary>
        public void SetAADError(string jsonObj)
        {
            string err = string.Empty;
            string transactionId = string.Empty;
            var response = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonObj);
            if (response == null)
            {
                Tracer.AADSSO.Trace($"TransactionID:{transactionId}" + ". SetAADError : Error in deserializing the AAD error response.");
                return;
            }
            if (response.ContainsKey(aad_error))
            {
                err = response[aad_error];
            }
            if (response.ContainsKey(aad_correlationId))
            {
                transactionId = response[aad_correlationId];
            }
            CancelAccessTokenFlow(transactionId, err);
            Tracer.AADSSO.Trace($"TransactionID:{transactionId}. Error in getting Azure AD access token. " + err);
        }


        /// <summary>
        /// Returns the session attribute named AADPublicKeyJwkThumbprint. Returns an empty string
        /// when that attribute is absent or the attributes could not be read.
        /// </summary>
        public string GetAADSSOPublicKey()
        {
            string publicKey = string.Empty;
            var ccmAttributes = GetCCMAttributes();
            if (ccmAttributes.ContainsKey(AADPublicKeyJwkThumbprint))
            {
                publicKey = ccmAttributes[AADPublicKeyJwkThumbprint];
            }
            return publicKey;
        }

        /// <summary>
        /// Reads session attributes through a native call that returns a count and two arrays of
        /// pointers to ANSI strings. Every string and both arrays are released with FreeCoTaskMem,
        /// so the native side must allocate them with the COM task allocator. A zero count or a
        /// null array yields an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetCCMAttributes()
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            int attrCount = 0;
            IntPtr attrNames = IntPtr.Zero;
            IntPtr attrValues = IntPtr.Zero;

            CCM.GetSessionAttribute(Config.ObrotroICAPath, 0, out attrCount, out attrNames, out attrValues);

            if (attrCount > 0 && attrNames != IntPtr.Zero && attrValues != IntPtr.Zero)
            {
                try
                {
                    IntPtr[] names = new IntPtr[attrCount];
                    IntPtr[] values = new IntPtr[attrCount];
                    // The native pointer arrays are copied into managed arrays so each string
                    // pointer can be read and freed by index.
                    Marshal.Copy(attrNames, names, 0, attrCount);
                    Marshal.Copy(attrValues, values, 0, attrCount);
                    for (int i = 0; i < attrCount; i++)
                    {
                        string name = Marshal.PtrToStringAnsi(names[i]);
                        string value = Marshal.PtrToStringAnsi(values[i]);
                        // Dictionary.Add throws on a repeated name. The catch then logs it, and
                        // the method returns the pairs added before that point.
                        attributes.Add(name, value);
                        Marshal.FreeCoTaskMem(names[i]);
                        names[i] = IntPtr.Zero;
                        Marshal.FreeCoTaskMem(values[i]);
                        values[i] = IntPtr.Zero;
                    }
                }
                catch (Exception e)
                {
                    Tracer.AADSSO.Error("Failed to fetch AADPublicKeyJwkThumbprint. " + e.Message);
                    Tracer.AADSSO.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityLaunch + " Failed to fetch public key thumbprint for AAD joined resource. AAD SSO won't work. " + e.Message);
                }
                finally
                {
                    // The outer arrays are freed whether or not reading the strings succeeded.
                    Marshal.FreeCoTaskMem(attrNames);
                    attrNames = IntPtr.Zero;
                    Marshal.FreeCoTaskMem(attrValues);
                    attrValues = IntPtr.Zero;
                }
            }
            return attributes;
        }

        /// <summary>
        /// Launches the session unless only the ICA file is being saved. In that case handle stays
        /// 0 and the handler is registered under 0. The handler passes the token and nonce on when
        /// the session raises its AAD SSO event. Returns true only when a non-empty token was
        /// received.
        /// </summary>
        private bool ProcessAADSSOTokenResponse(Task<Dictionary<string, string>> task, bool isIcaFileTobeSaved, IICALauncher launcher, string launchedFrom, string transactionId)
        {
            bool accessTokenSet = false;
            var response = new Dictionary<string, string>();
            // A cancelled or faulted task leaves response empty, so the token and the nonce both
            // stay empty strings below.
            if(task.IsCanceled || task.IsFaulted)
            {
                Tracer.Launch.Error(transactionId + ": Failed to get AzureAD access token");
                Tracer.Launch.AOLogUserActivityError($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} {transactionId} Failed to get AzureAD access token. AAD SSO won't work.");
            }
            else
            {
                response = task.Result;
            }
            int handle = 0;
            if (!isIcaFileTobeSaved)
            {
                handle = launcher.Launch(launchedFrom, transactionId);
            }
            string accessToken = string.Empty;
            string aadNonce = string.Empty;
           
            if (response.ContainsKey(AADSSOController.accessToken))
            {
                accessToken = response[AADSSOController.accessToken];
                if(!string.IsNullOrEmpty(accessToken))
                    accessTokenSet = true;
            }
            else if (response.ContainsKey(AADSSOController.error))
            {
                string errMessage = String.Empty;
                // Example: error x with id t1 gives x Correlation Id : t1, and the value passed on
                // as the token becomes {"error":"x Correlation Id : t1"}. An empty error gets the
                // default text with the id appended.
                if(String.IsNullOrEmpty(response[AADSSOController.error]))
                    errMessage= "Error in fetching AAD access token. Correlation Id : " + transactionId;
                else
                    errMessage = response[AADSSOController.error] + " Correlation Id : " + transactionId;

                // An error is passed in place of the token as a small JSON object, with the
                // message escaped as a JSON string.
                accessToken = string.Format("{{\"error\":{0}}}", JsonConvert.ToString(errMessage));
            }

            if (response.ContainsKey(AADSSOController.aadNonce))
            {
                aadNonce = response[AADSSOController.aadNonce];
            }

            CcmLaunchHandler aadSsoHandler = new CcmLaunchHandler();
            // The lambda captures transactionId, accessToken and aadNonce, so the later session
            // event receives the values computed here.
            aadSsoHandler.OnAADSSOEvent += ((sender, e ) => CCM.HandleAADSSOnEvent(sender, e, transactionId, accessToken,aadNonce));

            CcmLaunchHandler.Add(handle, aadSsoHandler);
            ICALaunchUtils.AllowSetForegroundWindowToWfcrun32();
            return accessTokenSet;

        }

        /// <summary>
        /// Fetches the token with the launcher's device id and blocks until GetAADAccessToken
        /// returns. It then launches the session and, when a store is given, reports through
        /// analytics whether a token was set.
        /// </summary>
        public void HandleAADSSOLaunch(IICALauncher launcher, string transactionId, bool isIcaFileTobeSaved, string launchedFrom, IProvider store)
        {
            // Get the device Id from PC
            string deviceId = launcher.GetAzureDeviceId();
            // Trigger the AAD SSO wait call here 
            var task = GetAADAccessToken(transactionId, deviceId);
            task.Wait();
            bool accessTokenSet = ProcessAADSSOTokenResponse(task, isIcaFileTobeSaved, launcher, launchedFrom, transactionId);
            if(store!=null)
            {
                Analytics.CtxAnalytics analytics;
                analytics = Analytics.CtxAnalytics.GetAnalytics();
                // Store analytics count as enabled whenever the store returns any analytics URL
                // that is not null.
                bool isStoreAnalyticsEnabled = store.GetAnalyticsStoreURL() != null;
  
                var sessionLaunchEvent = new Dazzle.BaseClassLibrary.SessionLaunchEvent.SessionLaunchEvent(analytics, store.ConfigURL, store.ServiceRecordId, store.UserName, isStoreAnalyticsEnabled);
                CWAHelper cwaHelper = new CWAHelper();

                SessionLaunchAnalyticsProperties sessionLaunchAnalyticsProperties = new SessionLaunchAnalyticsProperties
                {
                    TransactionId = transactionId,
                    UserSAMAccountName = store.UserName,
                    CwaVersion = cwaHelper.GetAppVersionForWindows(),
                    WindowsVersion = cwaHelper.GetOSTypeForWindows(),
                };

                sessionLaunchEvent.SendAADAccessTokenFetchCasEvent(sessionLaunchAnalyticsProperties, accessTokenSet);
            }
        }
    }
}
