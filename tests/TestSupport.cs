/*
 * Sets up a test run: a module initializer creates a fresh temp data folder and points
 * XDG_DATA_HOME at it before other code in the module runs. Helpers open scene files, optionally
 * writing an edited copy of plant.json into that folder, and find items in the active document by
 * display name. They also start a licence server process on a free loopback port. Tests run one at
 * a time because of the assembly attribute.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.Navisworks.Api;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by its full name, so declaring it here lets
    /// Initialize act as a module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    /// <summary>
    /// Gives the tests their own local data folder (config.json, logs) before any add-in code runs.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));

        public static string BinDir => Path.GetDirectoryName(typeof(TestSupport).Assembly.Location)!;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(DataRoot);
            // Setting the variable inside this process means anything here that resolves its data
            // folder from XDG_DATA_HOME finds DataRoot.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        }

        /// <summary>
        /// Opens tests/scenes/&lt;name&gt; in the Navisworks stand-in as the active document.
        /// </summary>
        public static Document OpenScene(string name)
        {
            return StandInHost.OpenScene(Path.Combine(BinDir, "scenes", name));
        }

        /// <summary>
        /// Opens tests/scenes/plant.json after <paramref name="edit"/> has changed a copy of it.
        /// </summary>
        public static Document OpenPlant(Action<JObject> edit)
        {
            var scene = JObject.Parse(File.ReadAllText(Path.Combine(BinDir, "scenes", "plant.json")));
            edit(scene);
            // A new GUID per call keeps each edited scene in its own file, leaving the plant.json
            // in the bin folder unchanged.
            string path = Path.Combine(DataRoot, "scene-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, scene.ToString());
            return StandInHost.OpenScene(path);
        }

        public static ModelItem Item(string displayName)
        {
            // First throws if no item matches; with duplicate names, it returns the first in
            // traversal order.
            return Application.ActiveDocument.Models
                .SelectMany(model => model.RootItem.DescendantsAndSelf)
                .First(item => item.DisplayName == displayName);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port; stopping the listener releases it so
            // the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the licence server stand-in (stubs/LicenseServer) on a free port of this machine.
        /// </summary>
        public static Process StartLicenseServer(out string url)
        {
            int port = FreePort();
            url = $"http://127.0.0.1:{port}/api/entitlement";
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(BinDir, "LicenseServer.exe")}\" {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            })!;
            // Blocks until the server prints its first line, which serves as its ready signal.
            process.StandardOutput.ReadLine();
            return process;
        }
    }
}
