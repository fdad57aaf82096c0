/*
 * Loads the NWCreate native library once and shares its initialized API among all holders through
 * a process-wide reference count. The first Acquire finds the library file, loads it, installs a
 * native error callback and initializes the API; later calls only raise the count. Each returned
 * instance is disposed once, and the last Dispose terminates the API. Messages collected by the
 * callback go into a static list, which feeds exception text and GetLastNativeMessages. One lock
 * guards all of this shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CustomTabSample
{
    /// <summary>
    /// Reference-counted loader for Autodesk's native NWCreate runtime (nwcreate_22.dll).
    /// </summary>
    internal sealed class NativeNwcRuntime : IDisposable
    {
        /// <summary>
        /// Windows flag for LoadLibraryEx that makes the loaded library's own folder part of the
        /// search for the libraries it depends on.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 0x00000008;
        private static readonly object Sync = new object();
        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable and cannot
        /// be garbage-collected while native code may still call it.
        /// </summary>
        private static readonly NativeNwcInterop.ErrorCallbackWide ErrorHandler = HandleError;
        private static readonly List<string> NativeMessages = new List<string>();
        private static IntPtr moduleHandle;
        private static int referenceCount;
        /// <summary>
        /// Only the first acquirer's log is kept; later Acquire calls ignore their log argument.
        /// </summary>
        private static Action<string> logger;
        private bool disposed;

        private NativeNwcRuntime() { }

        public static NativeNwcRuntime Acquire(Action<string> log)
        {
            lock (Sync)
            {
                // Only the first reference loads and initializes. A failure below throws before
                // the count is raised, so the next Acquire starts the setup again.
                if (referenceCount == 0)
                {
                    logger = log;
                    string path = ResolveRuntimePath();
                    moduleHandle = LoadLibraryEx(path, IntPtr.Zero, LoadWithAlteredSearchPath);
                    if (moduleHandle == IntPtr.Zero)
                    {
                        throw new InvalidOperationException(
                            $"Unable to load the Autodesk NWCreate runtime '{path}'. Windows error {Marshal.GetLastWin32Error()}.");
                    }

                    // The list is cleared only on a fresh initialization, so it collects every
                    // message from then on.
                    NativeMessages.Clear();
                    NativeNwcInterop.LiNwcApiErrorInitialise();
                    // The handler is installed before initialization, so errors raised during
                    // initialization are captured for the exception below.
                    NativeNwcInterop.LiNwcApiSetErrorHandlerWide(ErrorHandler, IntPtr.Zero);
                    int status = NativeNwcInterop.LiNwcApiInitialise();
                    if (status != 0)
                    {
                        string nativeMessage = NativeMessages.Count == 0
                            ? "No additional NWCreate error was reported."
                            : string.Join(" | ", NativeMessages);
                        NativeNwcInterop.LiNwcApiErrorTerminate();
                        throw new InvalidOperationException(
                            $"Autodesk NWCreate initialization failed with status {status}. {nativeMessage}");
                    }

                    if (log != null) log($"NativeNwcRuntime: initialized Autodesk NWCreate from '{path}'.");
                }

                referenceCount++;
                return new NativeNwcRuntime();
            }
        }

        public static string GetLastNativeMessages()
        {
            lock (Sync)
            {
                return NativeMessages.Count == 0 ? string.Empty : string.Join(" | ", NativeMessages);
            }
        }

        public void Dispose()
        {
            // The per-instance flag stops a second Dispose from releasing the shared count twice.
            if (disposed) return;
            disposed = true;
            lock (Sync)
            {
                referenceCount--;
                // Other holders remain, so the runtime stays initialized.
                if (referenceCount > 0) return;
                referenceCount = 0;
                try
                {
                    // The API is terminated first and the error subsystem after it, the reverse of
                    // the setup order in Acquire.
                    NativeNwcInterop.LiNwcApiTerminate();
                    NativeNwcInterop.LiNwcApiErrorTerminate();
                }
                finally
                {
                    if (logger != null) logger("NativeNwcRuntime: Autodesk NWCreate terminated cleanly.");
                    logger = null;
                }
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr fileHandle, uint flags);

        private static string ResolveRuntimePath()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string parentDirectory = System.IO.Directory.GetParent(assemblyDirectory)?.FullName;
            // Searched in order: the add-in's folder, its parent folder, then the NWCreate folder
            // of the Navisworks install under Program Files. The first file that exists is used.
            string[] candidates =
            {
                Path.Combine(assemblyDirectory, "nwcreate_22.dll"),
                Path.Combine(parentDirectory ?? string.Empty, "nwcreate_22.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Navisworks Manage 2025", "api", "nwcreate", "bin", "x64", "nwcreate_22.dll")
            };

            foreach (string candidate in candidates)
                if (File.Exists(candidate)) return candidate;

            throw new FileNotFoundException("The Autodesk NWCreate runtime 'nwcreate_22.dll' is missing. Reinstall the Navisworks Toolkit.", candidates[0]);
        }

        private static void HandleError(int severity, string message, IntPtr userData)
        {
            try
            {
                // Monitor locks are reentrant, so a callback raised on the same thread while
                // Acquire holds the lock does not deadlock.
                lock (Sync)
                {
                    // Native messages are recorded untrimmed so the exact native cause is preserved.
                    string nativeMessage = $"severity={severity}: {message}";
                    NativeMessages.Add(nativeMessage);
                    if (logger != null) logger("NativeNwcRuntime: " + nativeMessage);
                }
            }
            catch { /* Never allow logging to alter a native error path. */ }
        }
    }
}
