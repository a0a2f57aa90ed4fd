using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dazzle;
using Dazzle.Browsers;
using Dazzle.LaunchUtils.Launcher;
using Dazzle.LaunchUtils.Utils;
using Dazzle.Model;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AADSSO.Tests
{
    /// <summary>
    /// The real controller joined to the host's stand-ins as a host joins them; what the stand-ins
    /// print is read back.
    /// </summary>
    public class AADSSOControllerTests : IDisposable
    {
        private const string DefaultClientId = "00000000-0000-0000-0000-000000000000";
        private const string PageError = "No device id: the device is not \"AzureAdJoined\".";
        /// <summary>
        /// The original writers are kept so Dispose can put them back; xUnit makes a new instance
        /// for each test, so each test saves and restores its own.
        /// </summary>
        private readonly TextWriter stdout = Console.Out;
        private readonly TextWriter stderr = Console.Error;
        private readonly StringWriter output = new StringWriter();
        private readonly StringWriter errors = new StringWriter();
        private readonly StandInBrowser browser = new StandInBrowser();
        private readonly AADSSOController controller;
        private readonly string transactionId = Guid.NewGuid().ToString();

        public AADSSOControllerTests()
        {
            Console.SetOut(TextWriter.Synchronized(output));
            Console.SetError(TextWriter.Synchronized(errors));
            // Each test gets a fresh file; its thumbprint "thumb-1" is what the tests expect as
            // the last part of a token.
            Config.ObrotroICAPath = AttributesFile("ClientName=test", "AADPublicKeyJwkThumbprint=thumb-1");
            controller = new AADSSOController(browser, browser);
            // The page's answers reach the controller only through this object; the timeout test
            // clears it so that no answer arrives.
            browser.ObjectForScripting = AADSSOController.GetInstance();
        }

        public void Dispose()
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }

        private static string AttributesFile(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public async Task TokenFetchReturnsWhatThePageAnswers()
        {
            var response = await controller.GetAADAccessToken(transactionId, "device-1");

            Assert.Equal($"device-1.{DefaultClientId}.thumb-1", response["accessToken"]);
            Assert.Equal(transactionId, response["correlationId"]);
            Assert.NotEmpty(response["aadNonce"]);
        }

        [Fact]
        public async Task PageErrorCompletesTheRequest()
        {
            // A null device id makes the page report an error; the result is expected to hold only
            // the error text and not the correlationId the page sent with it.
            var response = await controller.GetAADAccessToken(transactionId, null);

            Assert.Equal(new Dictionary<string, string> { { "error", PageError } }, response);
        }

        [Fact]
        public void PublicKeyIsTheSessionsThumbprint()
        {
            Assert.Equal("thumb-1", controller.GetAADSSOPublicKey());
        }

        [Fact]
        public void SsoLaunchHandsTheTokenToTheSessionThenSendsTheEvent()
        {
            var launcher = new StandInLauncher("device-1");

            // With the saved flag false the launch goes through the launcher, and RaiseAADSSOEvent
            // then plays the session asking for its token, using the handle that launch returned.
            controller.HandleAADSSOLaunch(launcher, transactionId, false, "test", new StandInStore("config", "record", "user", "analytics"));
            CcmLaunchHandler.RaiseAADSSOEvent(launcher.LastHandle);

            string text = output.ToString();
            Assert.Contains($"Launched session {launcher.LastHandle} for {transactionId} from test", text);
            Assert.Matches($"CCM handed session {transactionId}: accessToken=device-1\\.{DefaultClientId}\\.thumb-1 aadNonce=\\w+", text);
            Assert.Contains($"\"TransactionId\":\"{transactionId}\"", text);
            // The store here has an analytics URL, and the expected event marks analytics enabled;
            // the page-error test passes a null URL and expects false.
            Assert.Contains("\"isStoreAnalyticsEnabled\":true,\"accessTokenSet\":true", text);
        }

        [Fact]
        public async Task RequestTimesOutAfter30SecondsAndIgnoresUnmatchedResponses()
        {
            // With no scripting object, the page's callbacks reach nobody, so the request can end
            // only by timing out.
            browser.ObjectForScripting = null;
            var watch = Stopwatch.StartNew();

            var pending = Task.Run(() => controller.GetAADAccessToken(transactionId, "device-1"));
            // A response with an unknown correlation id, and the JSON literal null, are both
            // expected to be ignored rather than to complete the pending request or throw.
            controller.SetAADResponse("{\"correlationId\":\"unknown\",\"accessToken\":\"token\"}");
            controller.SetAADResponse("null");

            Assert.Equal(new Dictionary<string, string> { { "error", "Time out error while fetching the AAD access token" } }, await pending);
            // The range leaves slack around the 30-second timeout for thread scheduling.
            Assert.InRange(watch.Elapsed.TotalSeconds, 29.5, 45);
        }

        [Fact]
        public async Task DeviceIdRedirectUriAndClientIdComeFromTheRegistry()
        {
            string[] names = { "DeviceId", "RedirectUri", "ClientId" };
            string[] values = { "registry-device", "https://localhost/aadj.html", "registry-client" };
            for (int i = 0; i < names.Length; i++)
            {
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\Obrotro\\Dazzle\\", names[i], values[i]);
            }
            try
            {
                // With no device id argument, the device id comes from the registry value, as does
                // the client id in the token's middle part.
                var response = await controller.GetAADAccessToken(transactionId, null);

                Assert.Equal("registry-device.registry-client.thumb-1", response["accessToken"]);
                Assert.Equal("https://localhost/aadj.html", Config.redirectUri);
            }
            finally
            {
                // Only the three values are deleted; the key itself is left in place.
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\Obrotro\\Dazzle", true))
                {
                    foreach (string name in names)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
        }

        [Fact]
        public void PublicKeyIsEmptyWithoutTheAttributeAndADuplicateNameIsCaught()
        {
            Config.ObrotroICAPath = AttributesFile("ClientName=test");
            Assert.Equal("", controller.GetAADSSOPublicKey());

            Config.ObrotroICAPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Equal("", controller.GetAADSSOPublicKey());

            Config.ObrotroICAPath = AttributesFile("AADPublicKeyJwkThumbprint=thumb-1", "AADPublicKeyJwkThumbprint=thumb-2");
            Assert.Equal("thumb-1", controller.GetAADSSOPublicKey());
            Assert.Contains("[AADSSO] Error: Failed to fetch AADPublicKeyJwkThumbprint.", errors.ToString());
        }

        [Fact]
        public void SavedIcaFileIsNotLaunchedItsHandlerIsUnderZeroAndNoStoreSendsNoEvent()
        {
            // With the saved flag true nothing is launched, and the handler is expected under
            // handle 0. A null store means no analytics event is sent.
            controller.HandleAADSSOLaunch(new StandInLauncher("device-1"), transactionId, true, "test", null);
            CcmLaunchHandler.RaiseAADSSOEvent(0);

            string text = output.ToString();
            Assert.DoesNotContain("Launched session", text);
            Assert.Contains($"CCM handed session {transactionId}: accessToken=device-1.", text);
            Assert.DoesNotContain("AADAccessTokenFetch", text);
        }

        [Fact]
        public void PageErrorIsHandedToTheSessionWithItsCorrelationId()
        {
            var launcher = new StandInLauncher(null);

            controller.HandleAADSSOLaunch(launcher, transactionId, false, "test", new StandInStore("config", "record", "user", null));
            CcmLaunchHandler.RaiseAADSSOEvent(launcher.LastHandle);

            string text = output.ToString();
            // The session is expected to receive the page's error as JSON, with " Correlation Id :
            // " and the transaction id appended to the text, and an empty nonce.
            Assert.Contains($"accessToken={{\"error\":\"{PageError.Replace("\"", "\\\"")} Correlation Id : {transactionId}\"}} aadNonce=" + Environment.NewLine, text);
            Assert.Contains("\"isStoreAnalyticsEnabled\":false,\"accessTokenSet\":false", text);
        }
    }
}
