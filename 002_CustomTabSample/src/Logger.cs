/*
 * Appends a line stamped with the local time to the plugin log file, creating the log folder first
 * on every call.
 */
using Autodesk.Navisworks.Api;
using System;
using System.IO;

namespace CustomTabSample
{
    public static class Logger
    {
        private static readonly string logFile = LocalDataPaths.PluginLogFile;

        public static void Log(string message)
        {
            string logMessage = $"{DateTime.Now:HH:mm:ss} - {message}\r\n";
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            File.AppendAllText(logFile, logMessage);
        }

    }
}
