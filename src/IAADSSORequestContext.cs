/*
 * Defines one pending token request: set Response, then call SetAccessTokenResponse to complete
 * the task that WaitForAccessToken returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AADSSO
{
    public interface IAADSSORequestContext
    {
        Dictionary<String,String> Response { get; set; }

        TaskCompletionSource<Dictionary<String, String>> responseCompletion { get; }

        void SetAccessTokenResponse();

        Task<Dictionary<String, String>> WaitForAccessToken();

        TaskStatus GetStatus();
    }
}
