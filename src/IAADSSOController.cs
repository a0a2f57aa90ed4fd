/*
 * Defines the controller: a caller requests a token by transaction id, and script callbacks
 * deliver a response or an error into that pending request. HandleAADSSOLaunch runs the whole
 * sequence of fetching the token and then launching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dazzle.LaunchUtils;
using Dazzle.LaunchUtils.Launcher;
using Dazzle.Model;
using UtilityDotNet;

namespace AADSSO
{
    public interface IAADSSOController
    {
        Task<Dictionary<String, String>> GetAADAccessToken(String transactionId,string deviceId);

        void SetAADResponse(String jsonObj);

        void SetAADError(string jsonObj);

        string GetAADSSOPublicKey();
        void HandleAADSSOLaunch(IICALauncher launcher, string transactionId, bool isIcaFileTobeSaved, string launchedFrom, IProvider store);
    }
}
