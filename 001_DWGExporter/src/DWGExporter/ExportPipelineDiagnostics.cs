/*
 * Appends timestamped diagnostic lines for export sessions to one shared log file. StartSession
 * builds a session id and writes its first line. Callers then pass that id to Log or LogCounters
 * so the lines of one run can be grouped. Writes are serialized by a static lock, and any I/O
 * failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DWGExporter
{
    internal static class ExportPipelineDiagnostics
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Falls back to the logs directory when the log file path has no directory part.
        /// </summary>
        private static readonly string LogDirectory = Path.GetDirectoryName(LocalDataPaths.SelectionExportLogFile) ?? LocalDataPaths.LogsDir;
        private static readonly string LogFilePath = LocalDataPaths.SelectionExportLogFile;

        public static string CurrentLogPath => LogFilePath;

        public static string StartSession(string purpose)
        {
            // The id is a UTC timestamp to the millisecond, the first 8 hex digits of a new GUID,
            // and the sanitized purpose, so two sessions started in the same millisecond still
            // differ.
            string sessionId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)
                + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)
                + "_" + SanitizeToken(purpose);

            Log(sessionId, purpose, "Session started.");
            return sessionId;
        }

        public static void Log(string sessionId, string stage, string message)
        {
            // Line timestamps use local time while session ids use UTC. A blank session or stage
            // becomes a placeholder, so every line keeps the same four-field shape.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                DateTime.Now,
                string.IsNullOrWhiteSpace(sessionId) ? "no-session" : sessionId,
                string.IsNullOrWhiteSpace(stage) ? "stage" : stage,
                message ?? string.Empty);

            try
            {
                lock (SyncRoot)
                {
                    // The directory is created again on every write, so logging keeps working if
                    // the folder is removed during a session.
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Best-effort diagnostics should never stop a Navisworks export.
            }
        }

        public static void LogCounters(string sessionId, string stage, params KeyValuePair<string, object>[] counters)
        {
            if (counters == null)
            {
                Log(sessionId, stage, "(no counters)");
                return;
            }

            // A pair such as ("items", 3) renders as items=3, and a null value renders as <null>;
            // pairs are joined with ", ".
            string payload = string.Join(", ", counters.Select(kvp => string.Format(
                CultureInfo.InvariantCulture,
                "{0}={1}",
                kvp.Key,
                kvp.Value ?? "<null>")));

            Log(sessionId, stage, payload);
        }

        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "session";
            }

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Each character that is not a letter or digit becomes an underscore, so "dwg
                // export" becomes "dwg_export".
                builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }

            return builder.ToString();
        }
    }
}
