/*
 * Tests how EntitlementService.CheckEntitlement decides against the settings in
 * AppConfigManager.Config, and what it leaves in the saved configuration file. Each test first
 * sets the key and server URL through UseConfig. UseConfig also clears the recorded check and
 * resets the service cache, so no result can carry over from an earlier test. Server URLs point
 * either at a port from TestSupport.FreePort, which the tests treat as having no listener, or at
 * the licence server that TestSupport.StartLicenseServer runs for the test. The last test loads a
 * truncated file and fires the manager's exit handler by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DWGExporter;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class EntitlementTests
    {
        /// <summary>
        /// Clears both the time and the result of the last check, so assertions on them see only
        /// what this test's check records. The settings are saved before the cache is reset, so the
        /// next check starts from the file as written.
        /// </summary>
        private static void UseConfig(string key, string serverUrl)
        {
            AppConfigManager.Config.EntitlementKey = key;
            AppConfigManager.Config.EntitlementServerUrl = serverUrl;
            AppConfigManager.Config.LastEntitlementCheckUtc = null;
            AppConfigManager.Config.LastEntitlementCheckResult = null;
            AppConfigManager.Save();
            EntitlementService.ResetCache();
        }

        [Fact]
        public void NoKeyRefusesWithoutAskingTheServer()
        {
            // A null check time afterwards shows that an empty key ends the check before anything
            // is recorded, even with forceRefresh set.
            UseConfig(string.Empty, $"http://127.0.0.1:{TestSupport.FreePort()}/");

            var result = EntitlementService.CheckEntitlement(forceRefresh: true);

            Assert.False(result.IsEntitled);
            Assert.Contains("open About to enter a valid key", result.FailureMessage);
            Assert.False(EntitlementService.HasStoredEntitlementKey());
            Assert.Null(AppConfigManager.Config.LastEntitlementCheckUtc);
        }

        [Fact]
        public void StandInServerRefusesTheKeyAndTheCheckIsRecorded()
        {
            using var server = TestSupport.StartLicenseServer(out string url);
            try
            {
                UseConfig("ABCD-1234", url);

                var result = EntitlementService.CheckEntitlement(attemptCloudSync: true);

                Assert.False(result.IsEntitled);
                Assert.False(result.IsFeature1Enabled);
                Assert.Equal("This entitlement key is not valid. Please open About to enter a valid key.", result.FailureMessage);
                // Reads the file on disk rather than the in-memory config, so these assertions
                // prove the refusal and its message were persisted.
                var saved = JObject.Parse(File.ReadAllText(AppConfigManager.ConfigPath));
                Assert.False(saved.Value<bool>("LastEntitlementCheckResult"));
                Assert.Equal(result.FailureMessage, saved.Value<string>("LastEntitlementCheckMessage"));
                Assert.NotNull(AppConfigManager.Config.LastEntitlementCheckUtc);
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void UnreachableServerRefuses()
        {
            // Nothing listens on the free port, so the request fails, and the recorded result must
            // be false rather than left null.
            UseConfig("ABCD-1234", $"http://127.0.0.1:{TestSupport.FreePort()}/api/entitlement");

            var result = EntitlementService.CheckEntitlement(forceRefresh: true);

            Assert.False(result.IsEntitled);
            Assert.Contains("could not be reached", result.FailureMessage);
            Assert.False(AppConfigManager.Config.LastEntitlementCheckResult);
        }

        [Fact]
        public void ConfigFileClaimingAPassedCheckDoesNotPass()
        {
            // The file records a passed check made just now, with an expiry a year ahead. The
            // check must still refuse, so a stored pass alone is not enough.
            var claimed = new JObject
            {
                ["EntitlementKey"] = "ABCD-1234",
                ["EntitlementServerUrl"] = $"http://127.0.0.1:{TestSupport.FreePort()}/api/entitlement",
                ["LastEntitlementCheckUtc"] = DateTime.UtcNow,
                ["LastEntitlementCheckResult"] = true,
                ["LastEntitlementExpiryUtc"] = DateTime.UtcNow.AddYears(1),
            };
            File.WriteAllText(AppConfigManager.ConfigPath, claimed.ToString());
            AppConfigManager.Load();
            // Reset after Load so the service cannot reuse a result cached by an earlier test.
            EntitlementService.ResetCache();

            var result = EntitlementService.CheckEntitlement();

            Assert.False(result.IsEntitled);
            Assert.False(result.IsFeature1Enabled);
        }

        [Fact]
        public void DamagedConfigFileIsNotOverwrittenWithDefaultsOnExit()
        {
            // Kept so the finally block can restore the real configuration for the tests that
            // follow.
            string before = File.ReadAllText(AppConfigManager.ConfigPath);
            // The JSON is cut off in the middle of a literal, so it cannot be parsed.
            const string damaged = "{\n  \"EntitlementKey\": \"ABCD-1234\",\n  \"ExportDwg\": tr";
            try
            {
                File.WriteAllText(AppConfigManager.ConfigPath, damaged);
                AppConfigManager.Load();
                // The ProcessExit handler registered by the static constructor.
                var handlers = typeof(AppConfigManager).GetNestedTypes(BindingFlags.NonPublic).Single(t => t.GetField("<>9") != null);
                // Passes a null sender and EventArgs.Empty, as the process exit event would, to
                // the handler's instance, read from the static <>9 field.
                handlers.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name.Contains(".cctor"))
                    .Invoke(handlers.GetField("<>9")!.GetValue(null), new object?[] { null, EventArgs.Empty });

                // The handler must leave the unreadable text exactly as it was, rather than
                // replacing it with default settings.
                Assert.Equal(damaged, File.ReadAllText(AppConfigManager.ConfigPath));
            }
            finally
            {
                File.WriteAllText(AppConfigManager.ConfigPath, before);
                AppConfigManager.Load();
            }
        }
    }
}
