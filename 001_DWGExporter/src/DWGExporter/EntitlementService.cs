using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DWGExporter
{
    /// <summary>
    /// Checks the stored entitlement key against the licence server. Only an answer from the server
    /// can pass the check: the last result stored in AppConfig is kept for display in About and is
    /// never taken as a pass by itself.
    /// </summary>
    public static class EntitlementService
    {
        private const string ProductName = "DWGExporter";
        private const int RequestTimeoutMilliseconds = 15000;
        private const string EnterKeyHint = "Please open About to enter a valid key.";

        private static readonly object SyncRoot = new object();
        private static EntitlementResult? _cachedResult;
        private static int _startupValidationQueued;

        /// <summary>
        /// The outcome of one entitlement check.
        /// </summary>
        public sealed class EntitlementResult
        {
            public EntitlementResult(bool isEntitled, bool isFeature1Enabled, string failureMessage)
            {
                IsEntitled = isEntitled;
                IsFeature1Enabled = isFeature1Enabled;
                FailureMessage = failureMessage ?? string.Empty;
            }

            public bool IsEntitled { get; }

            public bool IsFeature1Enabled { get; }

            /// <summary>
            /// Empty when the check passed.
            /// </summary>
            public string FailureMessage { get; }
        }

        /// <summary>
        /// Queues one check on the thread pool, so the caller (the plug-in constructor, while the
        /// ribbon loads) is never held up. Later calls do nothing.
        /// </summary>
        public static void QueueStartupValidation()
        {
            if (Interlocked.Exchange(ref _startupValidationQueued, 1) == 1)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    CheckEntitlement();
                }
                catch
                {
                    // Best effort only; the real gate runs when a command executes.
                }
            });
        }

        public static bool HasStoredEntitlementKey()
        {
            return !string.IsNullOrWhiteSpace(AppConfigManager.Config.EntitlementKey);
        }

        /// <summary>
        /// Forgets the answer held by this process, so the next check asks the server again.
        /// </summary>
        public static void ResetCache()
        {
            lock (SyncRoot)
            {
                _cachedResult = null;
            }
        }

        /// <summary>
        /// Without a stored key, refuses at once without a request. With a key, returns the answer
        /// this process already holds unless a flag asks for a fresh one; otherwise asks the licence
        /// server and records the check in AppConfig. An expired trial, an unreachable server and a
        /// refusal each refuse with their own message.
        /// </summary>
        public static EntitlementResult CheckEntitlement(bool forceRefresh = false, bool attemptCloudSync = false, bool forceVerifyAttempt = false)
        {
            AppConfigManager.EnsureLatest();
            AppConfig config = AppConfigManager.Config;
            string key = (config.EntitlementKey ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                return new EntitlementResult(false, false, "No entitlement key is stored. " + EnterKeyHint);
            }

            lock (SyncRoot)
            {
                if (_cachedResult != null && !forceRefresh && !attemptCloudSync && !forceVerifyAttempt)
                {
                    return _cachedResult;
                }

                DateTime? expiryUtc = null;
                bool answered = false;
                EntitlementResult result;
                try
                {
                    JObject answer = RequestEntitlement(config.EntitlementServerUrl, key);
                    answered = true;
                    expiryUtc = answer.Value<DateTime?>("expiry")?.ToUniversalTime();
                    string serverMessage = answer.Value<string>("message") ?? string.Empty;
                    if (answer.Value<bool?>("entitled") != true)
                    {
                        result = new EntitlementResult(false, false, string.IsNullOrWhiteSpace(serverMessage)
                            ? "The licence server refused the entitlement key. " + EnterKeyHint
                            : serverMessage);
                    }
                    else if (expiryUtc.HasValue && expiryUtc.Value <= DateTime.UtcNow)
                    {
                        result = new EntitlementResult(false, false,
                            "Your trial expired on " + expiryUtc.Value.ToLocalTime().ToString("g") + ". " + EnterKeyHint);
                    }
                    else
                    {
                        result = new EntitlementResult(true, answer.Value<bool?>("feature1") == true, string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    result = new EntitlementResult(false, false,
                        "The licence server could not be reached to validate the entitlement key (" + ex.Message + "). Please try again later.");
                }

                config.LastEntitlementCheckUtc = DateTime.UtcNow;
                config.LastEntitlementCheckResult = result.IsEntitled;
                config.LastEntitlementCheckMessage = result.IsEntitled ? "Entitled" : result.FailureMessage;
                config.LastEntitlementExpiryUtc = expiryUtc;
                AppConfigManager.Save();

                // Only an answer from the server is held; an unreachable server is asked again.
                _cachedResult = answered ? result : null;
                return result;
            }
        }

        /// <summary>
        /// Posts the key and product as JSON and returns the server's JSON answer.
        /// </summary>
        private static JObject RequestEntitlement(string serverUrl, string key)
        {
            var request = (HttpWebRequest)WebRequest.Create(serverUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = RequestTimeoutMilliseconds;
            request.ReadWriteTimeout = RequestTimeoutMilliseconds;

            byte[] body = Encoding.UTF8.GetBytes(new JObject { ["key"] = key, ["product"] = ProductName }.ToString(Formatting.None));
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
