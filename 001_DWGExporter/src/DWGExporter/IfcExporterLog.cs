/*
 * Writes timestamped, leveled lines to the IFC exporter log file and creates its folder when
 * constructed. All instances share one static lock, so lines from concurrent writers are not
 * interleaved. Dispose does nothing.
 */
using System;
using System.IO;

namespace DWGExporter
{
    internal sealed class IfcExporterLog : IDisposable
    {
        private static readonly object SyncRoot = new object();

        public IfcExporterLog()
        {
            string path = LocalDataPaths.IfcExporterLogFile;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? LocalDataPaths.LogsDir);
            Path = path;
        }

        public string Path { get; }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message, Exception ex = null)
        {
            // An exception is appended on a new line through its ToString, which carries the type,
            // message and stack trace.
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);
        }

        private void Write(string level, string message)
        {
            lock (SyncRoot)
            {
                // Errors from AppendAllText are not caught here and reach the caller.
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }

        public void Dispose()
        {
        }
    }
}
