/*
 * Holds one pending token request: the constructor creates a completion source, and
 * WaitForAccessToken hands its task to the waiter. SetAccessTokenResponse completes that task with
 * whatever Response currently holds, so Response must be assigned first. GetStatus lets callers
 * skip requests already completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AADSSO
{
    public class AADSSORequestContext : IAADSSORequestContext
    {
        public Dictionary<String, String> Response { get; set; }

        public TaskCompletionSource<Dictionary<string, string>> responseCompletion { get; private set; }

        public AADSSORequestContext()
        {
            responseCompletion = new TaskCompletionSource<Dictionary<string, string>>();
        }

        public void SetAccessTokenResponse()
        {
            responseCompletion?.SetResult(Response);
        }

        public Task<Dictionary<String, String>> WaitForAccessToken()
        {
            return responseCompletion?.Task;
        }

        public TaskStatus GetStatus()
        {
            return responseCompletion.Task.Status;
        }
    }
}
