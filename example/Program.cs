// Does the host's part with the stand-ins of stubs/, so that an SSO launch runs end to end:
//   Example <transactionId> <sessionAttributesFile> [deviceId]
using AADSSO;
using Dazzle;
using Dazzle.Browsers;
using Dazzle.LaunchUtils.Launcher;
using Dazzle.LaunchUtils.Utils;
using Dazzle.Model;

public static class Program
{
    public static void Main(string[] args)
    {
        Config.ObrotroICAPath = args[1];
        var browser = new StandInBrowser();
        var controller = new AADSSOController(browser, browser);
        browser.ObjectForScripting = AADSSOController.GetInstance();
        var launcher = new StandInLauncher(args.Length > 2 ? args[2] : null);
        var store = new StandInStore("https://store.example/config", "example-store", "example-user", "https://store.example/analytics");
        controller.HandleAADSSOLaunch(launcher, args[0], false, "example", store);
        CcmLaunchHandler.RaiseAADSSOEvent(launcher.LastHandle);
    }
}
