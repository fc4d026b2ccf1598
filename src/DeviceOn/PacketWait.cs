using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;

using System;

namespace ServerSample.DeviceOn
{
    /// <summary>
    /// Matches replies to requests by sessionID. A second wait under the same ID replaces the
    /// first, which then can only time out.
    /// </summary>
    internal class PacketWait
    {
        private Dictionary<string, TaskCompletionSource<string>> tcs = new Dictionary<string, TaskCompletionSource<string>>();

        public async Task<string> WaitForMqttMessageWithTimeout(string sessionID, TimeSpan timeout)
        {
            TaskCompletionSource<string> wait = new TaskCompletionSource<string>();

            lock (tcs)
            {
                tcs[sessionID] = wait;
            }
            // Finishes on whichever comes first. The delay is not cancelled when the reply wins.
            await Task.WhenAny(wait.Task, Task.Delay(timeout));

            // On timeout the entry is removed, so a late reply finds no waiter and is dropped.
            if (!wait.Task.IsCompleted)
            {
                lock (tcs)
                {
                    tcs.Remove(sessionID);
                }
                return null;
            }
            return wait.Task.Result;
        }

        public bool CheckSetResult(string payload)
        {
            bool result = false;
            if (payload == null) return result;
            // Extract the value
            string sessionid = ExtractSessionID(payload);
            // Complete the wait registered for this session ID, if there is one.
            lock (tcs)
            {
                // Removing on completion lets each waiter be completed at most once. A reply
                // without a sessionID is looked up under an empty key, which GUID-based waits
                // never use.
                if (tcs.Remove(sessionid, out TaskCompletionSource<string>? wait))
                {
                    result = wait.TrySetResult(payload);
                }
            }
            return result;
        }
        private static string ExtractSessionID(string input)
        {
            string pattern = @"""sessionID"":\s*""([^""]+)""";

            // Match the pattern against the input string
            Match match = Regex.Match(input, pattern);

            // If the match is successful, extract the captured value
            if (match.Success)
            {
                // The captured value is in the first capturing group (index 1)
                return match.Groups[1].Value;
            }

            return "";
        }
    }
}
