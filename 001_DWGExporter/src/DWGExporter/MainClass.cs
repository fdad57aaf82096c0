/*
 * Handles the plugin's ribbon commands inside Navisworks and turns selected model geometry into
 * DWG, IFC, NWC or NWD output. ExecuteCommand first drops a repeat of the same command within two
 * seconds, using a session mutex and timestamps kept in AppDomain data. It then checks entitlement
 * before the export and selection-export commands. The main path opens an export window whose
 * ExportConfirmed event calls ExportElements, which groups the chosen instances, picks each item's
 * fragments by bounding-box overlap, triangulates them into world-space millimetre meshes, streams
 * one mesh per group into a temporary DXF and converts that to DWG. Selection export loads a
 * companion assembly by reflection, with a static AppDomain resolver guarded by a lock.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.ComApi;
using g4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using ComApiBridge = Autodesk.Navisworks.Api.ComApi.ComApiBridge;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.Forms.MessageBox;
using DWGExporter;
using ZenteRix;

namespace DWGExporter
{
    /// <summary>
    /// Registers the plugin, its ribbon layout and tab, and the commands the ribbon can invoke.
    /// Each Command name string is exactly what ExecuteCommand receives and switches on. Renaming
    /// one here without changing the matching case leaves that button doing nothing, because the
    /// switch has no default branch.
    /// </summary>
    [Plugin(
     "TELMEREN DWG Exporter",
     "DaldeLin",
     DisplayName = "IxnoRio")]
    [RibbonLayout("DWGExporter.xaml")]
    [RibbonTab("DaldeLinTab")]
    [Command("DWG Export",
     Icon = "Images/AppIcon_Exportx32.png",
     LargeIcon = "Images/AppIcon_Exportx32.png")]
    [Command("Support",
     Icon = "Images/AppIcon_Servicex32.png",
     LargeIcon = "Images/AppIcon_Servicex32.png")]
    [Command("About",
     Icon = "Images/AppIcon_Infox32.png",
     LargeIcon = "Images/AppIcon_Infox32.png")]
    [Command("ID_C8_DeleteSets",
     Icon = "Images/AppIcon_ClearSetx32.png",
     LargeIcon = "Images/AppIcon_ClearSetx32.png",
     ToolTip = "Clear all selection and search sets")]
    [Command("ID_C8_DeleteViewpoints",
     Icon = "Images/AppIcon_ClearViewpointsx32.png",
     LargeIcon = "Images/AppIcon_ClearViewpointsx32.png",
     ToolTip = "Clear all saved viewpoints")]
    [Command("ID_C8_SectionExporter",
     Icon = "Images/AppIcon_SectionExportx32.png",
     LargeIcon = "Images/AppIcon_SectionExportx32.png",
     ToolTip = "Launch Selection Export")]
    [Command("ID_C8_IfcExporter",
     Icon = "Images/AppIcon_IFCExportx32.png",
     LargeIcon = "Images/AppIcon_IFCExportx32.png",
     ToolTip = "Launch IFC Exporter")]
    [Command("ID_C8_IfcExporterSettings",
     Icon = "Images/AppIcon_IFCSettingsx32.png",
     LargeIcon = "Images/AppIcon_IFCSettingsx32.png",
     ToolTip = "IFC Exporter settings")]
    public class MainClass : CommandHandlerPlugin
    {
        /// <summary>
        /// Entry-point type names looked up in the loaded companion assembly, in this order. The
        /// first name that resolves to a type is instantiated, so the first entry takes precedence
        /// when an assembly defines both.
        /// </summary>
        static readonly string[] SectionExporterTypeNames =
        {
            "CustomTabSample.MainClass",
            "DaldeLinNavisworksToolkit.MainClass"
        };
        /// <summary>
        /// Serializes loading the companion assembly and installing the resolver. The three
        /// resolver fields below are static and are read and replaced together.
        /// </summary>
        private static readonly object SectionExporterLoadLock = new object();
        /// <summary>
        /// The AssemblyResolve handler currently attached. It is kept so it can be detached before
        /// a handler for different directories replaces it.
        /// </summary>
        private static ResolveEventHandler? sectionExporterAssemblyResolver;
        /// <summary>
        /// Directories the attached resolver was built for. Together with the next field, they are
        /// compared case-insensitively to decide whether the existing handler can be reused.
        /// </summary>
        private static string? sectionExporterResolverPluginRoot;
        private static string? sectionExporterResolverDependenciesPath;
        /// <summary>
        /// File names probed in each candidate directory, in this order, so the deployed name is
        /// found before the older name when both sit in the same folder. The resolver also treats a
        /// request for either simple name as a request for both files.
        /// </summary>
        static readonly string[] SectionExporterAssemblyNames =
        {
            "DaldeLinNavisworksToolkit.dll",
            "CustomTabSample.dll"
        };
        private const string SectionExporterDeployedAssemblyName = "DaldeLinNavisworksToolkit.dll";
        private const string SectionExporterLegacyAssemblyName = "CustomTabSample.dll";
        /// <summary>
        /// The Local\\ prefix scopes the named mutex to the current logon session. Every plugin
        /// instance in that session therefore waits on the same lock while it reads and writes the
        /// last-run timestamp.
        /// </summary>
        private const string CommandThrottleMutexName = "Local\\DaldeLin.DWGExporter.CommandThrottle";
        /// <summary>
        /// A second request for the same command that arrives less than this long after the last
        /// accepted one is ignored.
        /// </summary>
        private static readonly TimeSpan DuplicateCommandSuppressionWindow = TimeSpan.FromSeconds(2);
        private const string SectionExporterUpgradeMessage = "Selection Export is not included in your current plan. Please contact DaldeLin to upgrade your plan and enable this feature.";

        /// <summary>
        /// Holds the ExportDwgWindow. It is typed dynamic so that MainClass itself loads where WPF
        /// is absent (under Mono); only RunExportDwg creates the window.
        /// </summary>
        private dynamic? _exportWindow;

        /// <summary>
        /// Multiplying a document-unit length by this factor yields millimetres, as the mesh code
        /// uses it. Dividing 1 by it gives document units per millimetre for the tolerances. It is
        /// read from UnitUtils on every access rather than cached.
        /// </summary>
        private double DocToMm => UnitUtils.GetLinearToMillimeterFactor();

        /// <summary>
        /// Constructing the plugin queues the entitlement startup validation, so the validation is
        /// requested once per plugin instance.
        /// </summary>
        public MainClass()
        {
            EntitlementService.QueueStartupValidation();
        }

        /// <summary>
        /// Routes a ribbon command by its name after the duplicate-click filter. The return value
        /// is 0 on every path, including suppressed commands, failed entitlement checks and unknown
        /// names, so the result cannot tell these outcomes apart.
        /// </summary>
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            if (ShouldSuppressDuplicateCommand(name))
            {
                return 0;
            }

            switch (name)
            {
                case "DWG Export":
                    // A cached entitlement result may be used here. EnsureEntitlement forces a
                    // refresh only when the first check fails and a key is stored.
                    if (!EnsureEntitlement())
                    {
                        return 0;
                    }

                    RunExportDwg();
                    break;

                case "Support":
                    // Opens the support web page through the shell, so the system's default
                    // handler for the address opens it.
                    Process.Start(new ProcessStartInfo("https://www.vendor.example/") { UseShellExecute = true });
                    break;

                case "About":
                    ShowAbout();
                    break;

                case "ID_C8_DeleteSets":
                    new DeleteSelectionSetsCommand().Execute();
                    break;

                case "ID_C8_DeleteViewpoints":
                    new DeleteSavedViewpointsCommand().Execute();
                    break;

                case "ID_C8_SectionExporter":
                    // Selection export always revalidates with a forced refresh. It also requires
                    // the entitlement's first feature flag.
                    if (!EnsureSectionExporterEntitlement())
                    {
                        return 0;
                    }

                    RunSectionExporterCommand();
                    break;

                case "ID_C8_IfcExporter":
                    new IfcExporterCommand().Execute();
                    break;

                case "ID_C8_IfcExporterSettings":
                    new IfcExporterSettingsCommand().Execute();
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Returns true when the same command name was accepted less than two seconds ago, so
        /// ExecuteCommand can drop double clicks and repeated invocations. The last accepted time
        /// lives in an AppDomain data slot per command name, and a session mutex guards the
        /// read-compare-write. Example: after a command is accepted at t=0 s, a click at t=1.5 s is
        /// suppressed and does not refresh the stamp, so a click at t=2.0 s is accepted. Blank
        /// names, and mutex waits that time out, are never suppressed.
        /// </summary>
        private static bool ShouldSuppressDuplicateCommand(string? commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return false;
            }

            // The mutex is created without initial ownership. The using statement disposes this
            // handle after the finally block has released any ownership taken below.
            using var suppressionMutex = new Mutex(false, CommandThrottleMutexName);
            bool hasSuppressionLock = false;

            try
            {
                try
                {
                    // Waits up to two seconds. If another holder keeps the mutex longer, the
                    // method falls through to not suppressing, so the command still runs.
                    hasSuppressionLock = suppressionMutex.WaitOne(TimeSpan.FromSeconds(2));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still grants ownership to this thread. It is therefore
                    // treated as acquired and must be released in the finally block.
                    hasSuppressionLock = true;
                }

                if (!hasSuppressionLock)
                {
                    return false;
                }

                // The slot name embeds the command name, so each command has its own timestamp and
                // different commands never suppress each other.
                string slotName = $"DaldeLin.DWGExporter.LastCommandUtc.{commandName}";
                DateTime now = DateTime.UtcNow;
                object? durableValue = AppDomain.CurrentDomain.GetData(slotName);

                // The stored object counts only when it is a DateTime. A missing slot or a value
                // of another type means no prior run, and this run is then recorded.
                if (durableValue is DateTime lastSeen && now - lastSeen < DuplicateCommandSuppressionWindow)
                {
                    return true;
                }

                // Only accepted commands update the stamp, so the window is measured from the last
                // command that actually ran.
                AppDomain.CurrentDomain.SetData(slotName, now);
                return false;
            }
            finally
            {
                if (hasSuppressionLock)
                {
                    try
                    {
                        // A release that throws ApplicationException is ignored, so a release
                        // problem cannot abort command dispatch.
                        suppressionMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Looks through the WPF application's windows for a visible one whose runtime type full
        /// name or title equals the given string (ordinal comparison). It restores a match from
        /// minimized, activates and focuses it, and returns true. Either match alone is enough, so
        /// any visible window with the same title counts as the existing instance. Hidden windows
        /// are skipped. A missing WPF application or any exception yields false, and callers then
        /// create a new window.
        /// </summary>
        private static bool TryActivateExistingWindow(string fullTypeName, string title)
        {
            try
            {
                var windows = System.Windows.Application.Current?.Windows;
                if (windows == null)
                {
                    return false;
                }

                foreach (var itemObj in windows)
                {
                    if (itemObj is not System.Windows.Window item)
                    {
                        continue;
                    }

                    if (!item.IsVisible)
                    {
                        continue;
                    }

                    bool matchesType = string.Equals(item.GetType().FullName, fullTypeName, StringComparison.Ordinal);
                    bool matchesTitle = string.Equals(item.Title, title, StringComparison.Ordinal);

                    if (!matchesType && !matchesTitle)
                    {
                        continue;
                    }

                    // Activating a minimized window would leave it minimized, so it is restored to
                    // Normal first.
                    if (item.WindowState == System.Windows.WindowState.Minimized)
                    {
                        item.WindowState = System.Windows.WindowState.Normal;
                    }

                    item.Activate();
                    item.Focus();
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Loads the companion selection-export assembly from disk and starts it through
        /// reflection, all inside the load lock. The steps run in a fixed order: find the file,
        /// install the resolver for its folders, load it, find the first known entry type, create
        /// it with its parameterless constructor, and call its ExecuteCommand(string, string[]).
        /// Each missing piece shows a dialog and stops. Any exception, including one raised by the
        /// invoked command, is caught and shown with its message.
        /// </summary>
        private static void RunSectionExporterCommand()
        {
            try
            {
                lock (SectionExporterLoadLock)
                {
                    // On failure, the out values still hold the plugin root, the dependencies
                    // directory and every probed path with its result, which the dialog lists.
                    if (!TryResolveSectionExporterAssemblyPath(out string pluginRoot, out string dependenciesDir, out string assemblyPath, out List<string> probeLines))
                    {
                        string expectedNames = string.Join(", ", SectionExporterAssemblyNames);
                        string checkedPaths = string.Join(Environment.NewLine, probeLines);
                        MessageDialog.Show(
                            "Selection Export dependency was not found." + Environment.NewLine +
                            Environment.NewLine +
                            "Expected assembly name(s): " + expectedNames + Environment.NewLine +
                            "Plugin root: " + pluginRoot + Environment.NewLine +
                            "Dependencies path: " + dependenciesDir + Environment.NewLine +
                            Environment.NewLine +
                            "Paths checked:" + Environment.NewLine +
                            checkedPaths,
                            "DWG Exporter");
                        return;
                    }

                    // The resolver must be attached before loading, so that references the
                    // companion assembly requests during load or first use can be found next to
                    // it.
                    EnsureSectionExporterAssemblyResolver(pluginRoot, dependenciesDir);

                    // Loads the assembly by file path. References the runtime cannot locate on its
                    // own are then routed to the resolver attached above.
                    Assembly sectionExporterAssembly = Assembly.LoadFrom(assemblyPath);

                    // GetType with throwOnError false returns null for an absent name, so this
                    // picks the first name in SectionExporterTypeNames that the assembly actually
                    // defines.
                    Type? sectionExporterType = SectionExporterTypeNames
                        .Select(typeName => sectionExporterAssembly.GetType(typeName, throwOnError: false))
                        .FirstOrDefault(type => type != null);

                    if (sectionExporterType == null)
                    {
                        MessageDialog.Show(
                            "Selection Export command entry point was not found.",
                            "DWG Exporter");
                        return;
                    }

                    object? sectionExporterInstance = Activator.CreateInstance(sectionExporterType);
                    MethodInfo? executeMethod = sectionExporterType.GetMethod(
                        "ExecuteCommand",
                        new[] { typeof(string), typeof(string[]) });

                    if (executeMethod == null)
                    {
                        MessageDialog.Show(
                            "Selection Export command entry point was not found.",
                            "DWG Exporter");
                        return;
                    }

                    // The companion command is called with the name "SettingsCommand" and no
                    // parameters, and its return value is discarded.
                    executeMethod.Invoke(sectionExporterInstance, new object[] { "SettingsCommand", Array.Empty<string>() });
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show(
                    "Unable to start Selection Export.\n\n" +
                    ex.Message,
                    "DWG Exporter");
            }
        }

        /// <summary>
        /// Probes for the companion assembly file and reports where it looked. The roots are
        /// checked in this order: the plugin's Dependencies folder, the plugin folder, the
        /// application base Dependencies folder, and the application base. Within each root, the
        /// names in SectionExporterAssemblyNames are tried in order, and the first existing file
        /// wins. Example: with only the legacy file present in the plugin folder, the probe lines
        /// show both names missing under Dependencies, the deployed name missing in the plugin
        /// folder, and then the legacy name FOUND.
        /// </summary>
        private static bool TryResolveSectionExporterAssemblyPath(
            out string pluginRoot,
            out string dependenciesDir,
            out string assemblyPath,
            out List<string> probeLines)
        {
            // Falls back to the application base directory when the plugin assembly location has
            // no directory part.
            string pluginAssemblyDir = Path.GetDirectoryName(typeof(MainClass).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;

            pluginRoot = pluginAssemblyDir;
            dependenciesDir = Path.Combine(pluginRoot, "Dependencies");
            assemblyPath = string.Empty;
            probeLines = new List<string>();

            var candidateRoots = new[]
            {
                dependenciesDir,
                pluginRoot,
                Path.Combine(appBaseDir, "Dependencies"),
                appBaseDir
            };

            // Distinct, ignoring case, drops repeated roots, such as when the plugin folder is the
            // application base, so no path is probed or listed twice.
            foreach (string root in candidateRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string expectedAssemblyName in SectionExporterAssemblyNames)
                {
                    string candidatePath = Path.Combine(root, expectedAssemblyName);
                    bool exists = File.Exists(candidatePath);
                    // Each checked path is recorded before returning. On success the list ends
                    // with the FOUND line; on failure it holds every miss.
                    probeLines.Add("- " + candidatePath + " => " + (exists ? "FOUND" : "missing"));

                    if (exists)
                    {
                        assemblyPath = candidatePath;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Attaches one AssemblyResolve handler bound to the given directories, and replaces the
        /// earlier one only when the directories change. Blank inputs leave any existing handler
        /// untouched. The caller must hold SectionExporterLoadLock, because this reads and writes
        /// the shared static resolver fields without locking of its own.
        /// </summary>
        private static void EnsureSectionExporterAssemblyResolver(string pluginRoot, string dependenciesDir)
        {
            if (string.IsNullOrWhiteSpace(pluginRoot))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(dependenciesDir))
            {
                return;
            }

            // When the directories match the attached handler's, ignoring case, that handler is
            // kept, so repeated launches do not stack duplicate handlers on the AppDomain.
            if (sectionExporterAssemblyResolver != null &&
                string.Equals(sectionExporterResolverPluginRoot, pluginRoot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(sectionExporterResolverDependenciesPath, dependenciesDir, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (sectionExporterAssemblyResolver != null)
            {
                // Detaching the old handler before adding the new one keeps at most one resolver
                // from this class attached at a time.
                AppDomain.CurrentDomain.AssemblyResolve -= sectionExporterAssemblyResolver;
            }

            // The lambda captures the directories passed in, so the handler keeps probing the
            // folders it was created for even after the static fields change.
            sectionExporterAssemblyResolver = (_, args) =>
                ResolveSectionExporterAssembly(args, pluginRoot, dependenciesDir);

            sectionExporterResolverPluginRoot = pluginRoot;
            sectionExporterResolverDependenciesPath = dependenciesDir;
            AppDomain.CurrentDomain.AssemblyResolve += sectionExporterAssemblyResolver;
        }

        private static Assembly? ResolveSectionExporterAssembly(ResolveEventArgs args, string pluginRoot, string dependenciesDir)
        {
            try
            {
                string simpleName = new AssemblyName(args.Name).Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(simpleName))
                {
                    return null;
                }

                // Satellite resource requests are declined without probing the folders.
                if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // The request is compared with the file names minus their extension, ignoring
                // case, so a request for either companion assembly is recognised.
                bool isSectionExporterName = SectionExporterAssemblyNames.Any(name => string.Equals(
                    Path.GetFileNameWithoutExtension(name),
                    simpleName,
                    StringComparison.OrdinalIgnoreCase));

                var candidateNames = new List<string>();
                if (isSectionExporterName)
                {
                    // A request for either companion name probes both file names. A reference to
                    // the older name can therefore be satisfied by the deployed file, and the
                    // other way round.
                    candidateNames.AddRange(SectionExporterAssemblyNames);
                }
                else
                {
                    candidateNames.Add(simpleName + ".dll");
                }

                foreach (string candidateName in candidateNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Dependencies is tried before the plugin root. Distinct removes the second
                    // path when both directories are the same.
                    var candidatePaths = new[]
                    {
                        Path.Combine(dependenciesDir, candidateName),
                        Path.Combine(pluginRoot, candidateName)
                    };

                    foreach (var candidatePath in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (File.Exists(candidatePath))
                        {
                            return Assembly.LoadFrom(candidatePath);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Returns whether the user may run the export. The first check may reuse a cached result.
        /// If it fails, no refresh was requested and a key is stored, it checks again with a forced
        /// refresh, so a stale negative result does not block a valid key. On final failure it
        /// shows the failure message and returns false.
        /// </summary>
        private bool EnsureEntitlement(bool forceRefresh = false)
        {
            var entitlement = EntitlementService.CheckEntitlement(forceRefresh);
            if (!entitlement.IsEntitled &&
                !forceRefresh &&
                EntitlementService.HasStoredEntitlementKey())
            {
                entitlement = EntitlementService.CheckEntitlement(forceRefresh: true);
            }

            if (entitlement.IsEntitled)
            {
                return true;
            }

            MessageDialog.Show(
                BuildEntitlementFailureMessage(entitlement),
                "DWG Exporter");
            return false;
        }

        /// <summary>
        /// Always forces a fresh check. A valid entitlement still fails when its first feature flag
        /// is off, and in that case the upgrade message is shown instead of the failure text.
        /// </summary>
        private bool EnsureSectionExporterEntitlement()
        {
            var entitlement = EntitlementService.CheckEntitlement(forceRefresh: true);
            if (!entitlement.IsEntitled)
            {
                MessageDialog.Show(
                    BuildEntitlementFailureMessage(entitlement),
                    "DWG Exporter");
                return false;
            }

            if (!entitlement.IsFeature1Enabled)
            {
                MessageDialog.Show(
                    SectionExporterUpgradeMessage,
                    "Selection Export");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefers the failure text supplied by the entitlement result. A null, empty or whitespace
        /// message falls back to a prompt to enter a key in About.
        /// </summary>
        private static string BuildEntitlementFailureMessage(EntitlementService.EntitlementResult entitlement)
        {
            if (!string.IsNullOrWhiteSpace(entitlement.FailureMessage))
            {
                return entitlement.FailureMessage;
            }

            return "Your entitlement key could not be validated. Please open About to enter a valid key.";
        }

        /// <summary>
        /// Exports the single selected element to the formats enabled in the configuration. It
        /// gathers the element's leaf geometry items and builds each one's millimetre mesh from its
        /// COM path, recording color, transparency and properties per item. It writes an IFC file
        /// that also feeds the NWC and NWD conversion. When DWG is enabled, the DWG is written
        /// separately from the combined mesh. One save dialog supplies the folder and base name for
        /// every output.
        /// </summary>
        private void ExportSingleElementParent()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                MessageDialog.Show("No open document.", "DWG Exporter");
                return;
            }

            // GetSingleSelectedItem returns null unless exactly one item is selected, so a
            // multi-selection is rejected here.
            ModelItem item = GetSingleSelectedItem(doc);
            if (item == null)
            {
                MessageDialog.Show("Select exactly one element.", "DWG Exporter");
                return;
            }

            // The trim bounds are a fixed box of plus or minus one million document units per
            // axis, scaled to millimetres below to match the mesh coordinates.
            double minX = -1e6, minY = -1e6, minZ = -1e6, maxX = 1e6, maxY = 1e6, maxZ = 1e6;

            // Unit scaling
            minX *= DocToMm; maxX *= DocToMm;
            minY *= DocToMm; maxY *= DocToMm;
            minZ *= DocToMm; maxZ *= DocToMm;

            var items = new ModelItemCollection { item };

            // Only items that carry geometry and have no direct child with geometry are kept, so a
            // group and its geometric children are not both emitted.
            var leaf = GetLeafGeometryItems(items);
            if (leaf.Count == 0)
            {
                MessageDialog.Show("No geometry found in element.", "DWG Exporter");
                return;
            }

            NavisPropertiesDumper propDumper = new NavisPropertiesDumper();
            List<SubmeshWithProperties> allSubmeshes = new List<SubmeshWithProperties>();
            DMesh3 combinedMesh = new DMesh3(true, false, false, false);
            var pipeEndpointsList = new List<(Vector3d, Vector3d)>();

            foreach (ModelItem mi in leaf)
            {

                string fullItemPath = GetFullItemPath(mi);
                string itemDisplayName = GetItemDisplayName(mi);
                Dictionary<string, Dictionary<string, string>> navisProps = propDumper.CollectAllPropertiesDict(mi)
                                         ?? new Dictionary<string, Dictionary<string, string>>();

                // Get and normalize base color
                float colorR = 0, colorG = 0, colorB = 0;
                // The item's own active color is preferred. Color from the properties is used only
                // when the item has no geometry object; otherwise the color stays at 0, 0, 0.
                var modelGeom = mi.FindFirstGeometry();
                if (modelGeom != null)
                {
                    colorR = (float)modelGeom.ActiveColor.R;
                    colorG = (float)modelGeom.ActiveColor.G;
                    colorB = (float)modelGeom.ActiveColor.B;
                }
                else
                {
                    if (NavisColorScanner.TryFindRGBInNavisProps(navisProps, out float r, out float g, out float b))
                    {
                        colorR = r;
                        colorG = g;
                        colorB = b;
                    }
                }


                // Build mesh
                DMesh3 submesh = new DMesh3(true, false, false, false);
                // The cast yields null when the COM path is not an InwOaPath3. Such items keep an
                // empty mesh and are skipped by the triangle check below.
                var path = ComApiBridge.ToInwOaPath(mi) as InwOaPath3;
                if (path != null)
                {
                    var subWithProps = BuildSubmeshFromPath(path, propDumper);
                    if (subWithProps != null)
                        MeshEditor.AppendMesh(submesh, subWithProps.Mesh);
                }

                DMesh3 meshClipped = submesh;
                if (meshClipped.TriangleCount == 0)
                    continue;

                // The solidified mesh is used when MakeSolid returns one, otherwise the raw mesh.
                // The same final mesh then feeds the pipe endpoints, the DWG mesh and the IFC
                // submesh.
                DMesh3 finalMesh = MeshSolidifier.MakeSolid(meshClipped) ?? meshClipped;

                if (AppConfigManager.Config.AddPointsToPipe)
                    pipeEndpointsList.Add(DWGExporter.ComputePipeEndpoints(finalMesh));

                // The DWG mesh receives the item split into connected parts, appended one by one,
                // while the IFC submesh keeps the item whole.
                var splitParts = MeshUtils.SplitIntoConnectedComponents(finalMesh);
                foreach (var part in splitParts)
                    MeshEditor.AppendMesh(combinedMesh, part);

                float transparency = ExtractMaterialTransparency(navisProps);

                // An item without an instance GUID gets a new random one, so its IFC identifier
                // differs between runs.
                allSubmeshes.Add(new SubmeshWithProperties
                {
                    Mesh = finalMesh,
                    ItemGuid = mi.InstanceGuid != Guid.Empty ? mi.InstanceGuid.ToString() : Guid.NewGuid().ToString(),
                    NavisProperties = navisProps,
                    // set normalized color
                    ColorR = colorR,
                    ColorG = colorG,
                    ColorB = colorB,
                    TreePath = fullItemPath,
                    ItemName = itemDisplayName,
                    Transparency = transparency
                });
            }

            if (allSubmeshes.Count == 0)
            {
                MessageDialog.Show("No geometry left after clipping.", "DWG Exporter");
                return;
            }

            bool exportIfc = AppConfigManager.Config.ExportIfc;
            bool exportNwc = AppConfigManager.Config.ExportNwc;
            bool exportNwd = AppConfigManager.Config.ExportNwd;
            bool exportDwg = AppConfigManager.Config.ExportDwg;

            // With all four formats off there is nothing to write, so it stops before showing the
            // save dialog.
            if (!exportIfc && !exportNwc && !exportNwd && !exportDwg)
            {
                MessageDialog.Show("No export format selected.", "DWG Exporter");
                return;
            }

            // The suggested file name comes from the element's first name-like property or tree
            // name, with invalid file-name characters replaced.
            string baseName = MakeSafeFileName(GetFirstNameCandidate(item));
            string ifcNameRequest = baseName + ".ifc";

            // Always prompt for one location
            string mainSavePath = GetExportFilePath(ifcNameRequest);
            if (string.IsNullOrEmpty(mainSavePath))
                return;

            string saveDir = Path.GetDirectoryName(mainSavePath);
            string safeBase = Path.GetFileNameWithoutExtension(mainSavePath);

            // IFC path (always needed as intermediate)
            string ifcPath = exportIfc
                ? Path.Combine(saveDir, safeBase + ".ifc")
                : Path.Combine(LocalDataPaths.TempDir, Guid.NewGuid().ToString() + ".ifc");

            // The IFC is written in every case because the NWC and NWD conversion reads it. When
            // IFC output is off, it goes to a temporary file that is deleted afterwards.
            bool deleteIfc = !exportIfc;

            var exporter = new NavisToIFCExporter();
            exporter.ExportAndTrimIFCWithProperties(
                allSubmeshes,
                new Vector3d(minX, minY, minZ),
                new Vector3d(maxX, maxY, maxZ),
                0, 0, 0,
                ifcPath,
                ExportSettings.SingleElementOptions);

            // Called even when both flags are false. The summary below lists the NWC and NWD paths
            // next to the chosen file name.
            IfcBatchConverter.Convert(ifcPath, exportNwc, exportNwd);

            if (exportDwg)
            {
                string dwgPath = Path.Combine(saveDir, safeBase + ".dwg");
                string tempDir = LocalDataPaths.CreateTempWorkingDirectory("NavisDwg");
                // The DWG comes from the combined split mesh plus any pipe endpoints. It uses a
                // fresh working directory, which is removed afterwards with deletion errors
                // ignored.
                DWGExporter.ExportMesh(combinedMesh, dwgPath, "accoreconsole.exe", pipeEndpointsList, tempDir);
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }

            // Cleanup IFC if not requested
            if (deleteIfc && File.Exists(ifcPath))
                File.Delete(ifcPath);

            // Summary
            var exported = new List<string>();
            // The summary is built from the flags and the chosen base name, without checking that
            // the files exist.
            if (exportIfc) exported.Add(ifcPath);
            if (exportNwc) exported.Add(Path.Combine(saveDir, safeBase + ".nwc"));
            if (exportNwd) exported.Add(Path.Combine(saveDir, safeBase + ".nwd"));
            if (exportDwg) exported.Add(Path.Combine(saveDir, safeBase + ".dwg"));

            MessageDialog.Show("Exported:\n" + string.Join("\n", exported), "DWG Exporter");
        }

        /// <summary>
        /// Derives an item's transparency as a fraction from 0 to 1 out of its property dump. Keys
        /// containing "transp" or "opacity" (case-insensitive) are read, except keys that also
        /// contain "fade". Text before a colon is dropped, and a trailing percent sign divides the
        /// value by 100. Only values strictly between 0 and 1 count, and the largest wins. Example:
        /// "35%" gives 0.35 and "0.6" gives 0.6, so the result is 0.6. "100%" and "0" are ignored,
        /// and with no usable value the result is 0.
        /// </summary>
        private float ExtractMaterialTransparency(Dictionary<string, Dictionary<string, string>> navisProps)
        {
            var transparencyValues = new List<float>();

            foreach (var cat in navisProps.Values)
            {
                foreach (var kv in cat)
                {
                    string keyLower = kv.Key.ToLowerInvariant();

                    if (keyLower.Contains("transp") ||
                        keyLower.Contains("opacity") )
                    {
                        if (keyLower.Contains("fade"))
                            continue;

                        string valueStr = kv.Value?.Trim() ?? "";

                        // Remove prefix before colon (e.g. "0 - General:")
                        string numericPart = valueStr.Contains(":")
                            ? valueStr.Substring(valueStr.IndexOf(':') + 1).Trim()
                            : valueStr;

                        bool isPercent = numericPart.EndsWith("%");
                        // float.TryParse uses the current culture, so the accepted decimal
                        // separator depends on the system locale.
                        if (float.TryParse(numericPart.TrimEnd('%').Trim(), out float val))
                        {
                            if (isPercent)
                                val /= 100f;

                            // sanity check (⚠️ skip if equals 1.0 exactly)
                            if (val > 0f && val < 1f)
                                transparencyValues.Add(val);
                        }
                    }
                }
            }

            // Taking the maximum means the most transparent reading among several matching
            // properties sets the item's value.
            return !transparencyValues.Any() ? 0f : transparencyValues.Max();
        }

        /// <summary>
        /// Builds a text report covering every selected item and each of its descendants that has
        /// geometry. For each it lists the active color, the transparency as a percentage with one
        /// decimal (or N/A when zero), and the fragment count. An item selected together with its
        /// ancestor is listed once for each selected root that contains it.
        /// </summary>
        private void ShowFindFirstGeometry()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            NavisPropertiesDumper propDumper = new NavisPropertiesDumper();
            var results = new List<string>() { "=== Geometry + Material Transparency ===" };

            foreach (ModelItem itm in doc.CurrentSelection.SelectedItems)
            {
                foreach (var mi in itm.DescendantsAndSelf)
                {
                    var geom = mi.FindFirstGeometry();
                    if (geom == null) continue;

                    double r = geom.ActiveColor.R;
                    double g = geom.ActiveColor.G;
                    double b = geom.ActiveColor.B;

                    var navisProps = propDumper.CollectAllPropertiesDict(mi)
                                     ?? new Dictionary<string, Dictionary<string, string>>();

                    float mtlTransp = ExtractMaterialTransparency(navisProps);
                    string transpStr = mtlTransp > 0f ? (mtlTransp * 100f).ToString("F1") + "%" : "N/A";

                    results.Add($"'{mi.DisplayName}' → " +
                                $"Color=({r:F2},{g:F2},{b:F2}), " +
                                $"MaterialTransparency={transpStr}, " +
                                $"Frags={geom.FragmentCount}");
                }
            }

            MessageDialog.Show(string.Join(Environment.NewLine, results), "Material Transparency");
        }

        /// <summary>
        /// Lists up to ten distinct name candidates for the first selected item in a dialog,
        /// numbered from 1. The candidates are every non-blank value of a property whose display
        /// name contains "name", in category order, followed by display names from the item up
        /// through its ancestors. Distinct compares exactly, so values that differ only in case
        /// both appear.
        /// </summary>
        private void ShowNameCandidatesDialog()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                MessageDialog.Show("No open document.", "DWG Exporter");
                return;
            }

            var selection = doc.CurrentSelection.SelectedItems;
            if (selection.Count == 0)
            {
                MessageDialog.Show("Select an element first.", "DWG Exporter");
                return;
            }

            var item = selection.First;

            var rawCandidates = new List<string>();

            // DataTools / property values
            if (item.PropertyCategories != null)
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    foreach (DataProperty prop in category.Properties)
                    {
                        if (prop.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string? val = prop.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val))
                                rawCandidates.Add(val.Trim());
                        }
                    }
                }
            }

            // Tree names (Assembly, parents, etc.)
            ModelItem? current = item;
            while (current != null)
            {
                if (!string.IsNullOrWhiteSpace(current.DisplayName))
                    rawCandidates.Add(current.DisplayName.Trim());
                current = current.Parent;
            }

            // Clean up
            var cleaned = rawCandidates
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .Take(10)
                .ToList();

            if (cleaned.Count == 0)
            {
                MessageDialog.Show("No name candidates found.", "DWG Exporter");
                return;
            }

            string display = string.Join(
                Environment.NewLine,
                cleaned.Select((n, i) => $"{i + 1}. {n}")
            );

            MessageDialog.Show(display, "Name Options");
        }

        /// <summary>
        /// Picks the export base name using the same candidate order as the name dialog: name-like
        /// property values first, then tree display names from the item to the root. It returns the
        /// first non-blank candidate and calls GetItemDisplayName only when there is none. Example:
        /// an item with the property Type Name = "Pipe 50" and the tree name "Segment" returns
        /// "Pipe 50".
        /// </summary>
        private string GetFirstNameCandidate(ModelItem item)
        {
            var rawCandidates = new List<string>();

            // Collect property-based name fields
            if (item != null && item.PropertyCategories != null)
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    foreach (DataProperty prop in category.Properties)
                    {
                        if (prop.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string? val = prop.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val))
                                rawCandidates.Add(val.Trim());
                        }
                    }
                }
            }

            // Collect from tree hierarchy as fallback
            ModelItem? current = item;
            while (current != null)
            {
                if (!string.IsNullOrWhiteSpace(current.DisplayName))
                    rawCandidates.Add(current.DisplayName.Trim());
                current = current.Parent;
            }

            // Use first non-empty candidate
            string best = rawCandidates
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .FirstOrDefault();

            return !string.IsNullOrWhiteSpace(best) ? best : GetItemDisplayName(item);
        }

        /// <summary>
        /// Builds a slash-separated tree path by collecting display names from the item up to the
        /// root and then reversing them. Example: a Wall under Level 1 under Model gives
        /// "Model/Level 1/Wall".
        /// </summary>
        private string GetFullItemPath(ModelItem item)
        {
            List<string> pathParts = new List<string>();
            ModelItem current = item;

            // Build bottom-up, then reverse for root→node order
            while (current != null)
            {
                pathParts.Add(current.DisplayName);
                current = current.Parent;
            }
            pathParts.Reverse();

            return string.Join("/", pathParts);
        }

        /// <summary>
        /// Resolves a readable item name in tiers and returns the first non-blank value. The order
        /// is: Name in the Item category; any property whose display name contains "name"; the same
        /// two lookups against the properties dumper's dictionary; the item's DisplayName; and
        /// finally "(unnamed)". Values are trimmed, except the DisplayName fallback.
        /// </summary>
        private string GetItemDisplayName(ModelItem item)
        {
            // 1. First check explicit "Name" property in Item category
            if (item != null && item.PropertyCategories != null)
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    if (cat.DisplayName.Equals("Item", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (DataProperty prop in cat.Properties)
                        {
                            if (prop.DisplayName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            {
                                string val = prop.Value?.ToDisplayString();
                                if (!string.IsNullOrWhiteSpace(val))
                                    return val.Trim();
                            }
                        }
                    }
                }

                // 2. Otherwise check any property that contains "name"
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    foreach (DataProperty prop in cat.Properties)
                    {
                        if (prop.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string val = prop.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val))
                                return val.Trim();
                        }
                    }
                }
            }

            // 3. Use dumper as extra check (covers special sources, e.g. external schedules)
            NavisPropertiesDumper dumper = new NavisPropertiesDumper();
            var navisProps = dumper.CollectAllPropertiesDict(item);
            if (navisProps != null)
            {
                // First prefer Item → Name
                if (navisProps.TryGetValue("Item", out var itemCat) &&
                    itemCat.TryGetValue("Name", out var nameVal) &&
                    !string.IsNullOrWhiteSpace(nameVal))
                {
                    return nameVal.Trim();
                }

                // Otherwise, any category containing "name"
                foreach (var cat in navisProps.Values)
                {
                    foreach (var kv in cat)
                    {
                        if (kv.Key.ToLowerInvariant().Contains("name") &&
                            !string.IsNullOrWhiteSpace(kv.Value))
                        {
                            return kv.Value.Trim();
                        }
                    }
                }
            }

            // 4. Fallback to DisplayName
            string fallback = item.DisplayName;
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;

            return "(unnamed)";
        }

        /// <summary>
        /// Turns a candidate name into a file name. Blank input becomes "Export", and each
        /// character the platform forbids in file names becomes an underscore. Example on Windows:
        /// "Duct: A/B" becomes "Duct_ A_B".
        /// </summary>
        private string MakeSafeFileName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                raw = "Export";

            foreach (char c in Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');

            return raw;
        }

        /// <summary>
        /// Reads the active view's section box from the clipping-plane JSON. It expects
        /// OrientedBox.Box to hold two points, each [x, y, z], taken as min then max, as in
        /// {"OrientedBox":{"Box":[[0,0,0],[10,5,3]]}}. Any other shape, empty text or parse error
        /// returns false with all outputs zero. Only the Box values are read, so any orientation is
        /// not applied.
        /// </summary>
        private bool ReadSectionBox(Document doc,
                                    out double minX, out double minY, out double minZ,
                                    out double maxX, out double maxY, out double maxZ)
        {
            minX = minY = minZ = maxX = maxY = maxZ = 0;
            try
            {
                string json = doc.ActiveView.GetClippingPlanes();
                if (!string.IsNullOrEmpty(json))
                {
                    JToken root = JToken.Parse(json);
                    JToken? box = root["OrientedBox"]?["Box"];
                    if (box != null && box.Count() == 2)
                    {
                        minX = box[0][0].Value<double>();
                        minY = box[0][1].Value<double>();
                        minZ = box[0][2].Value<double>();
                        maxX = box[1][0].Value<double>();
                        maxY = box[1][1].Value<double>();
                        maxZ = box[1][2].Value<double>();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds one item's world-space millimetre mesh from its COM path. It resolves the
        /// ModelItem, reads its properties and color, selects the fragments that match the item's
        /// bounding box, and appends each fragment's triangles. It returns null only when the path
        /// does not map to a ModelItem. An item whose fragments give no triangles yields an empty
        /// mesh. TreePath, ItemName and transparency are left unset.
        /// </summary>
        private SubmeshWithProperties? BuildSubmeshFromPath(InwOaPath3 path, NavisPropertiesDumper propDumper)
        {
            ModelItem mi = ComApiBridge.ToModelItem(path);
            if (mi == null) return null;

            // Collect Navisworks properties once and reuse
            var navisProps = propDumper.CollectAllPropertiesDict(mi)
                             ?? new Dictionary<string, Dictionary<string, string>>();

            // Default color
            float colorR = 0f, colorG = 0f, colorB = 0f;

            var modelGeom = mi?.FindFirstGeometry();
            if (modelGeom != null)
            {
                colorR = (float)modelGeom.ActiveColor.R;
                colorG = (float)modelGeom.ActiveColor.G;
                colorB = (float)modelGeom.ActiveColor.B;
            }
            else
            {
                // Try from reused properties dictionary
                if (NavisColorScanner.TryFindRGBInNavisProps(navisProps, out float r, out float g, out float b))
                {
                    colorR = r;
                    colorG = g;
                    colorB = b;
                }
            }


            DMesh3 mesh = new DMesh3(true, false, false, false);

            // The bounding box and its centre are in document units, the same space as the
            // fragment bounds they are compared with. Only the vertices appended to the mesh are
            // scaled to millimetres.
            var bbox = mi.BoundingBox(true);
            var selectionCenter = new Point3D(
                (bbox.Min.X + bbox.Max.X) / 2,
                (bbox.Min.Y + bbox.Max.Y) / 2,
                (bbox.Min.Z + bbox.Max.Z) / 2
            );

            var frags = SelectFragmentsForItem(path, bbox, selectionCenter);

            foreach (InwOaFragment3 frag in frags)
            {
                PrimitiveCollector collector = new PrimitiveCollector();
                // Per-vertex color is requested, but only positions and triangle indices from the
                // collector go into the mesh.
                frag.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                DMesh3 subMesh = CreateSubMesh(collector, frag);
                MeshEditor.AppendMesh(mesh, subMesh);
            }

            return new SubmeshWithProperties
            {
                Mesh = mesh,
                ItemGuid = mi?.InstanceGuid != Guid.Empty ? mi.InstanceGuid.ToString() : Guid.NewGuid().ToString(),
                NavisProperties = navisProps,
                // store normalized base color
                ColorR = colorR,
                ColorG = colorG,
                ColorB = colorB
            };
        }

        // Append a collector's primitives into an existing destination mesh
        private void AppendCollectorToMesh(DMesh3 destination, PrimitiveCollector collector, InwOaFragment3 frag)
        {
            // Appends a fragment's triangles to the destination. Each vertex is moved to world
            // space with the fragment's local-to-world matrix and scaled to millimetres, and each
            // index triple becomes a triangle with group id -1. An empty vertex or index list
            // appends nothing. Indices are local to the collector and must come in whole triples.
            // They are offset by the destination's vertex count taken before appending, which
            // assumes the destination has no removed vertices, so that this count is the first new
            // vertex ID.
            if (collector.Vertices.Count == 0 || collector.Indices.Count == 0)
                return;

            int vertexOffset = destination.VertexCount;
            InwLTransform3f worldMat = frag.GetLocalToWorldMatrix();
            double[] m = BuildMatrixFromInwLTransform3f(worldMat);

            foreach (var v in collector.Vertices)
            {
                double[] wp = TransformPoint(m, v[0], v[1], v[2]);
                destination.AppendVertex(new Vector3d(wp[0] * DocToMm, wp[1] * DocToMm, wp[2] * DocToMm));
            }

            for (int i = 0; i < collector.Indices.Count; i += 3)
            {
                destination.AppendTriangle(
                    vertexOffset + collector.Indices[i],
                    vertexOffset + collector.Indices[i + 1],
                    vertexOffset + collector.Indices[i + 2],
                    -1);
            }
        }

        /// <summary>
        /// Wraps AppendCollectorToMesh in a fresh mesh, so each fragment can be built on its own
        /// and then appended to the item mesh by the caller.
        /// </summary>
        private DMesh3 CreateSubMesh(PrimitiveCollector collector, InwOaFragment3 frag)
        {
            DMesh3 mesh = new DMesh3(true, false, false, false);
            AppendCollectorToMesh(mesh, collector, frag);
            return mesh;
        }

        /// <summary>
        /// Multiplies the point (x, y, z, 1) by a 4x4 matrix stored column-major, so element (row,
        /// col) is m[col * 4 + row] and the translation sits in m[12], m[13] and m[14]. The w
        /// component is dropped without division. Example: with the identity matrix plus m[12] =
        /// 10, the point (1, 2, 3) becomes (11, 2, 3).
        /// </summary>
        private double[] TransformPoint(double[] m, float x, float y, float z)
        {
            double[] v = new double[] { x, y, z, 1.0 };
            double[] r = new double[4];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    r[row] += m[col * 4 + row] * v[col];
            return new double[] { r[0], r[1], r[2] };
        }

        /// <summary>
        /// Copies the COM transform's 16 matrix values into a flat array in their stored order. The
        /// value array is read with indices 1 to 16, so it is indexed from 1. A null transform
        /// gives the identity, which leaves points unchanged.
        /// </summary>
        private double[] BuildMatrixFromInwLTransform3f(InwLTransform3f xf)
        {
            if (xf == null)
                return Identity4();

            dynamic m = xf.Matrix;
            double[] arr = new double[16];
            for (int i = 0; i < 16; i++)
                arr[i] = Convert.ToDouble(m.GetValue(i + 1));

            return arr;
        }

        private double[] Identity4()
        {
            return new double[] {
                1,0,0,0,
                0,1,0,0,
                0,0,1,0,
                0,0,0,1
            };
        }

        /// <summary>
        /// World-space axis-aligned bounds of one fragment in document units, with the centre
        /// cached for the nearest-fragment rule.
        /// </summary>
        private struct FragmentBounds
        {
            public Point3D Min { get; set; }
            public Point3D Max { get; set; }
            public Point3D Center { get; set; }
        }

        /// <summary>
        /// Pairs a fragment with its computed bounds. Only fragments whose bounds could be computed
        /// get an entry.
        /// </summary>
        private struct FragmentAnalysis
        {
            public InwOaFragment3 Fragment { get; set; }
            public FragmentBounds Bounds { get; set; }
        }

        /// <summary>
        /// Outcome of fragment selection for one item. AllFragments holds only the fragments that
        /// produced bounds, not every fragment on the path. SelectionMethod records which rule
        /// chose SelectedFragments: none, overlap, nearest or all.
        /// </summary>
        private sealed class FragmentSelectionResult
        {
            public List<InwOaFragment3> AllFragments { get; set; } = new();
            public List<InwOaFragment3> SelectedFragments { get; set; } = new();
            public string SelectionMethod { get; set; } = "none";
        }

        /// <summary>
        /// Mesh and counters for one item from BuildMeshFromFragments. The counts are summed from
        /// each fragment's collector, and PrimitiveCount adds all four kinds.
        /// </summary>
        private sealed class MeshBuildResult
        {
            public DMesh3 Mesh { get; } = new DMesh3(true, false, false, false);
            public int FragmentsVisited { get; set; }
            public int FragmentsWithAnyPrimitives { get; set; }
            public int FragmentsWithTriangles { get; set; }
            public int TriangleCount { get; set; }
            public int LineCount { get; set; }
            public int PointCount { get; set; }
            public int SnapPointCount { get; set; }
            public int PrimitiveCount => TriangleCount + LineCount + PointCount + SnapPointCount;
        }

        /// <summary>
        /// Counters for one export run. They are filled from the selection capture and by
        /// ExportElements, then written to the diagnostics log and used for the summary or failure
        /// dialog.
        /// </summary>
        private sealed class ExportRunStats
        {
            public string SessionId { get; set; } = string.Empty;
            public int RawSelectedRootCount { get; set; }
            public int ExpandedDescendantCount { get; set; }
            public int GeometryBearingDescendantCount { get; set; }
            public int UniqueExportCandidateCount { get; set; }
            public int PathsDiscoveredCount { get; set; }
            public int DeduplicatedSelectedCount { get; set; }
            public int DuplicateSelectionCount { get; set; }
            public int MissingComPathCount { get; set; }
            public int RequestedCount { get; set; }
            public int ProcessedCount { get; set; }
            public int CandidatesWithFragments { get; set; }
            public int CandidatesWithPrimitives { get; set; }
            public int CandidatesWithMeshOutput { get; set; }
            public int CandidatesSkippedNoFragments { get; set; }
            public int CandidatesSkippedNoPrimitives { get; set; }
            public int CandidatesSkippedNoTriangles { get; set; }
            public int AnalyzedFragmentCount { get; set; }
            public int CandidateFragmentCount { get; set; }
            public int ItemsRetriedWithAllFragments { get; set; }
            public int ItemsRecoveredByFullPathFallback { get; set; }
            public int FragmentsWithPrimitiveOutput { get; set; }
            public int FragmentsWithTriangleOutput { get; set; }
            public int ExportedCount { get; set; }
            public bool LowMemoryMode { get; set; }
            public bool StreamedFinalStage { get; set; }
            public long FinalStageDxfBytes { get; set; }
            public int OutputTriangleCount { get; set; }
            public bool DestinationDrawingOpen { get; set; }
            public string FailureMessage { get; set; } = string.Empty;
            public TimeSpan Duration { get; set; }
        }

        /// <summary>
        /// Returns only the chosen fragments from the detailed selection, discarding the method and
        /// the list of all analysed fragments.
        /// </summary>
        private List<InwOaFragment3> SelectFragmentsForItem(InwOaPath3 path, BoundingBox3D selectionBox, Point3D selectionCenter)
        {
            return SelectFragmentsForItemDetailed(path, selectionBox, selectionCenter).SelectedFragments;
        }

        /// <summary>
        /// Decides which of a path's fragments belong to the item by comparing fragment bounds with
        /// the item's bounding box. The rules apply in order: first, every fragment whose bounds
        /// overlap the box within tolerance; failing that, every fragment whose centre is nearly as
        /// close to selectionCenter as the closest one; failing that, all analysed fragments. If no
        /// fragment could be analysed, both lists are empty and the method is none.
        /// </summary>
        private FragmentSelectionResult SelectFragmentsForItemDetailed(InwOaPath3 path, BoundingBox3D selectionBox, Point3D selectionCenter)
        {
            var analyses = AnalyzeFragments(path);
            var result = new FragmentSelectionResult
            {
                AllFragments = analyses.Select(a => a.Fragment).ToList(),
                SelectionMethod = "none"
            };

            if (analyses.Count == 0)
            {
                return result;
            }

            double tol = ComputeSelectionTolerance(selectionBox);

            var overlapMatches = analyses
                .Where(a => BoxesOverlap(selectionBox, a.Bounds, tol))
                .Select(a => a.Fragment)
                .ToList();
            if (overlapMatches.Count > 0)
            {
                result.SelectedFragments = overlapMatches;
                result.SelectionMethod = "overlap";
                return result;
            }

            // The nearest rule runs only when nothing overlaps. The smallest squared distance from
            // a fragment centre to the selection centre sets the reference.
            double bestDist = analyses.Min(a => DistanceSquared(a.Bounds.Center, selectionCenter));
            // distTol is in squared units, like bestDist. With tol = 0.005 it is 0.000025, so
            // fragments whose squared centre distance exceeds the best by no more than that are
            // kept. 1e-6 is the smallest allowance.
            double distTol = Math.Max(tol * tol, 1e-6);
            var nearestMatches = analyses
                .Where(a => DistanceSquared(a.Bounds.Center, selectionCenter) <= (bestDist + distTol))
                .Select(a => a.Fragment)
                .ToList();
            if (nearestMatches.Count > 0)
            {
                result.SelectedFragments = nearestMatches;
                result.SelectionMethod = "nearest";
                return result;
            }

            result.SelectedFragments = result.AllFragments.ToList();
            result.SelectionMethod = "all";
            return result;
        }

        /// <summary>
        /// Computes world bounds for each fragment on the path. Fragments that yield no vertices,
        /// or that throw, are left out, so the result can be shorter than the path's fragment list.
        /// </summary>
        private List<FragmentAnalysis> AnalyzeFragments(InwOaPath3 path)
        {
            var analyses = new List<FragmentAnalysis>();

            foreach (InwOaFragment3 frag in path.Fragments())
            {
                try
                {
                    if (!TryCollectFragmentBoundsPrimitives(frag, out var collector))
                    {
                        continue;
                    }

                    var bounds = CalculateFragmentBounds(collector, frag);
                    if (bounds.HasValue)
                    {
                        analyses.Add(new FragmentAnalysis
                        {
                            Fragment = frag,
                            Bounds = bounds.Value
                        });
                    }
                }
                catch
                {
                    // Ignore fragments with errors
                }
            }

            return analyses;
        }

        /// <summary>
        /// Collects a fragment's vertices for its bounds. It first asks for primitives without
        /// vertex properties. If that throws or gives no vertices, it retries with per-vertex color
        /// into a fresh collector, so the retry never mixes with data from the first attempt.
        /// Success means at least one vertex.
        /// </summary>
        private bool TryCollectFragmentBoundsPrimitives(InwOaFragment3 frag, out PrimitiveCollector collector)
        {
            collector = new PrimitiveCollector();

            try
            {
                frag.GenerateSimplePrimitives(nwEVertexProperty.eNONE, collector);
                if (collector.Vertices.Count > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            collector = new PrimitiveCollector();

            try
            {
                frag.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                return collector.Vertices.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects primitives for meshing, trying color first and then no vertex properties, the
        /// reverse of the bounds probe. Success means the collector saw at least one triangle,
        /// line, point or snap point. A retry starts from a fresh collector, so counts are not
        /// doubled.
        /// </summary>
        private bool TryCollectFragmentMeshPrimitives(InwOaFragment3 frag, out PrimitiveCollector collector)
        {
            collector = new PrimitiveCollector();

            try
            {
                frag.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                if (collector.TriangleCount > 0 || collector.LineCount > 0 || collector.PointCount > 0 || collector.SnapPointCount > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            collector = new PrimitiveCollector();

            try
            {
                frag.GenerateSimplePrimitives(nwEVertexProperty.eNONE, collector);
                return collector.TriangleCount > 0 || collector.LineCount > 0 || collector.PointCount > 0 || collector.SnapPointCount > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one mesh from the given fragments and tallies what they produced. Every fragment
        /// counts as visited, and those with primitives add their counts. Only fragments whose
        /// collector has indices are appended to the mesh. Example: with three fragments, where one
        /// throws, one yields only lines with no indices and one yields 12 triangles, the totals
        /// are FragmentsVisited 3, FragmentsWithAnyPrimitives 2, FragmentsWithTriangles 1 and
        /// TriangleCount 12.
        /// </summary>
        private MeshBuildResult BuildMeshFromFragments(IEnumerable<InwOaFragment3> fragments)
        {
            var result = new MeshBuildResult();

            foreach (var frag in fragments)
            {
                result.FragmentsVisited++;

                if (!TryCollectFragmentMeshPrimitives(frag, out var collector))
                {
                    continue;
                }

                result.TriangleCount += collector.TriangleCount;
                result.LineCount += collector.LineCount;
                result.PointCount += collector.PointCount;
                result.SnapPointCount += collector.SnapPointCount;

                if (collector.TriangleCount > 0 || collector.LineCount > 0 || collector.PointCount > 0 || collector.SnapPointCount > 0)
                {
                    result.FragmentsWithAnyPrimitives++;
                }

                // Fragments with primitives but no indices add to the counts but contribute
                // nothing to the mesh.
                if (collector.Indices.Count == 0)
                {
                    continue;
                }

                result.FragmentsWithTriangles++;
                AppendCollectorToMesh(result.Mesh, collector, frag);
            }

            return result;
        }

        /// <summary>
        /// Computes the base matching tolerance in document units from the selection box. It is 1%
        /// of the box diagonal, clamped between 0.25 mm and 5 mm, both converted through 1 /
        /// DocToMm. Example: with DocToMm = 1000, a box with a diagonal of 2 gives 0.02, which is
        /// capped to 0.005; a diagonal of 0.01 gives 0.0001, which is raised to 0.00025.
        /// </summary>
        private double ComputeSelectionTolerance(BoundingBox3D box)
        {
            double dx = box.Max.X - box.Min.X;
            double dy = box.Max.Y - box.Min.Y;
            double dz = box.Max.Z - box.Min.Z;
            double diagonal = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // Document units per millimetre
            double unit = 1.0 / DocToMm;

            // Scale-aware tolerance: use ~1% of selection box diagonal
            double scaled = diagonal * 0.01;

            // Minimum absolute tolerance: 0.25mm to account for curved geometry edges
            double minAbs = 0.25 * unit;

            // Maximum tolerance cap: 5mm to prevent over-selection
            double maxTol = 5.0 * unit;

            // Clamp between min and max
            return Math.Min(Math.Max(scaled, minAbs), maxTol);
        }

        /// <summary>
        /// Tests whether a fragment's bounds and the selection box intersect on all three axes,
        /// with some slack. The slack is the larger of the base tolerance and 1% of the fragment's
        /// own diagonal, clamped to the same 0.25 mm to 5 mm range. Because tol widens both boxes,
        /// a gap of up to twice tol still counts as overlap. Example: with tol 0.005 and a box max
        /// X of 10, a fragment starting at X 10.009 still matches.
        /// </summary>
        private bool BoxesOverlap(BoundingBox3D selectionBox, FragmentBounds fragment, double baseTol)
        {
            // Scale tolerance by fragment size for better matching on small/large fragments
            double fragDiagonal = GetFragmentDiagonal(fragment);
            double unit = 1.0 / DocToMm;

            // Use ~1% of fragment diagonal as additional tolerance, with floor and cap
            double fragTol = fragDiagonal * 0.01;
            fragTol = Math.Max(fragTol, 0.25 * unit);  // at least 0.25mm
            fragTol = Math.Min(fragTol, 5.0 * unit);   // at most 5mm

            // Use maximum of base tolerance and fragment-specific tolerance
            double tol = Math.Max(baseTol, fragTol);

            return selectionBox.Min.X - tol <= fragment.Max.X + tol &&
                   selectionBox.Max.X + tol >= fragment.Min.X - tol &&
                   selectionBox.Min.Y - tol <= fragment.Max.Y + tol &&
                   selectionBox.Max.Y + tol >= fragment.Min.Y - tol &&
                   selectionBox.Min.Z - tol <= fragment.Max.Z + tol &&
                   selectionBox.Max.Z + tol >= fragment.Min.Z - tol;
        }

        private double DistanceSquared(Point3D a, Point3D b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        private double GetFragmentDiagonal(FragmentBounds bounds)
        {
            double dx = bounds.Max.X - bounds.Min.X;
            double dy = bounds.Max.Y - bounds.Min.Y;
            double dz = bounds.Max.Z - bounds.Min.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Transforms every collected vertex to world space in document units, without millimetre
        /// scaling, and takes the per-axis minimum and maximum. It returns null for an empty
        /// collector.
        /// </summary>
        private FragmentBounds? CalculateFragmentBounds(PrimitiveCollector collector, InwOaFragment3 frag)
        {
            if (collector.Vertices.Count == 0)
                return null;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;

            // This is the same local-to-world matrix that AppendCollectorToMesh uses, so the
            // bounds and the mesh agree on placement.
            InwLTransform3f worldMat = frag.GetLocalToWorldMatrix();
            double[] m = BuildMatrixFromInwLTransform3f(worldMat);

            foreach (var v in collector.Vertices)
            {
                double[] wp = TransformPoint(m, v[0], v[1], v[2]);
                minX = Math.Min(minX, wp[0]);
                minY = Math.Min(minY, wp[1]);
                minZ = Math.Min(minZ, wp[2]);
                maxX = Math.Max(maxX, wp[0]);
                maxY = Math.Max(maxY, wp[1]);
                maxZ = Math.Max(maxZ, wp[2]);
            }

            if (double.IsInfinity(minX))
                return null;

            return new FragmentBounds
            {
                Min = new Point3D(minX, minY, minZ),
                Max = new Point3D(maxX, maxY, maxZ),
                Center = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2)
            };
        }

        /// <summary>
        /// Expands each item into itself and all its descendants. It keeps those that have geometry
        /// while none of their direct children do. Example: an assembly with geometry whose child
        /// also has geometry is dropped, and the child is kept. Only direct children are checked.
        /// </summary>
        private List<ModelItem> GetLeafGeometryItems(ModelItemCollection items)
        {
            return items.SelectMany(mi => mi.DescendantsAndSelf)
                        .Where(mi => mi.FindFirstGeometry() != null)
                        .Where(mi => !mi.Children.Any(c => c.FindFirstGeometry() != null))
                        .ToList();
        }

        /// <summary>
        /// Shows a save dialog prefilled with the suggested name and a filter chosen from its
        /// extension; an unknown extension gets All Files. It returns the chosen path, or null when
        /// the dialog is cancelled. Overwrite prompting is off, so choosing an existing file is
        /// accepted without a prompt.
        /// </summary>
        private string GetExportFilePath(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            string filter;

            switch (extension)
            {
                case ".dwg": filter = "DWG Files|*.dwg"; break;
                case ".ifc": filter = "IFC Files|*.ifc"; break;
                case ".nwc": filter = "NWC Files|*.nwc"; break;
                case ".nwd": filter = "NWD Files|*.nwd"; break;
                default: filter = "All Files|*.*"; break;
            }

            var saveDlg = new SaveFileDialog
            {
                FileName = fileName,
                Filter = filter,
                OverwritePrompt = false
            };

            // If AppConfig enabled, default path is preloaded (user can still change it)
            if (AppConfigManager.Config.EnableDefaultExportPath &&
                !string.IsNullOrWhiteSpace(AppConfigManager.Config.DefaultExportPath))
            {
                // A configured default export folder is created first so the dialog can open in
                // it. A failure to create it throws out of this method.
                Directory.CreateDirectory(AppConfigManager.Config.DefaultExportPath);
                saveDlg.InitialDirectory = AppConfigManager.Config.DefaultExportPath;
            }

            if (saveDlg.ShowDialog() != DialogResult.OK) return null;

            return saveDlg.FileName;
        }

        /// <summary>
        /// Reads the current selection while the selection resolution is temporarily set to 5. It
        /// returns the item only when exactly one is selected. The earlier resolution is restored
        /// only when it could be read; if it was null, 5 stays in effect.
        /// </summary>
        private ModelItem GetSingleSelectedItem(Document doc)
        {
            // --- start temporary override: set selection resolution to 5 ---
            int? previousRes = SelectionResolutionHelper.GetSelectionResolution();
            SelectionResolutionHelper.SetSelectionResolution(5);

            ModelItemCollection selection = doc.CurrentSelection.SelectedItems;
            ModelItem result = selection.Count == 1 ? selection.First : null;

            // --- end temporary override: restore original selection resolution ---
            if (previousRes != null)
            {
                SelectionResolutionHelper.SetSelectionResolution(previousRes.Value);
            }

            return result;
        }

        /// <summary>
        /// Opens the export window, or brings an existing one forward. While the window is open,
        /// the selection resolution is held at 5 and the select tool is reactivated whenever the
        /// window loads, renders or activates. The ExportConfirmed handler validates the request
        /// and runs ExportElements with the window as progress reporter. On success it shows a
        /// summary and closes the window; on failure it shows an error and leaves the window open.
        /// </summary>
        private async void RunExportDwg()
        {
            if (Autodesk.Navisworks.Api.Application.ActiveDocument == null)
            {
                MessageDialog.Show(
                    "No open document.",
                    "DWG Exporter");
                return;
            }

// A visible window matched by type name or title is reused first. If it is the tracked instance,
// the select tool is queued again on its dispatcher.
if (TryActivateExistingWindow("DWGExporter.ExportDwgWindow", "Export DWG"))
            {
                if (_exportWindow != null && _exportWindow.IsVisible)
                {
                    QueueActivateSelectTool(_exportWindow.Dispatcher);
                }
                return;
            }

            // Bring existing window to front
            if (_exportWindow != null && _exportWindow.IsVisible)
            {
                // Reached when the tracked window is visible but the lookup above did not find it,
                // such as when no WPF Application object exists or the lookup threw.
                _exportWindow.Activate();
                QueueActivateSelectTool(_exportWindow.Dispatcher);
                return;
            }

            // Switch to select tool on open (ribbon and context menu)
            ActivateSelectTool();

            // --- temporary override: set to 5 while window is open ---
            int? prevRes = SelectionResolutionHelper.GetSelectionResolution();
            // Resolution 5 stays in force for the whole time the window is open. The previous
            // value captured here is restored by the Closed handler, or never restored if it could
            // not be read.
            SelectionResolutionHelper.SetSelectionResolution(5);

            // Open dialog
            var win = new ExportDwgWindow();
            // --- restore when window closes ---
            NavisWindowOwnerHelper.AttachToNavisWindow(win);

            // The window is tracked before it is shown, so a second command while it is open
            // reaches the activation branches above. The Closed handler clears it.
            _exportWindow = win;
            win.Closed += (_, __) =>
            {
                if (prevRes != null)
                {
                    SelectionResolutionHelper.SetSelectionResolution(prevRes.Value);
                }
                _exportWindow = null;
            };
            QueueActivateSelectTool(win.Dispatcher);
            // The select tool is queued again on each of these window events, so it is reapplied
            // after the window appears and whenever it regains focus.
            win.Loaded += (_, __) => QueueActivateSelectTool(win.Dispatcher);
            win.ContentRendered += (_, __) => QueueActivateSelectTool(win.Dispatcher);
            win.Activated += (_, __) => QueueActivateSelectTool(win.Dispatcher);

            // The handler contains no await, so everything in it, including the whole export, runs
            // synchronously while the window raises the event.
            win.ExportConfirmed += async (_, args) =>
{
    var selectedItems = args.Items.ToList();
    if (selectedItems.Count == 0)
    {
        MessageDialog.Show("Select at least one item.", "DWG Exporter");
        return;
    }

    List<SelectedItem> currentSelected = selectedItems;
    string savePath = args.SavePath;
    if (string.IsNullOrWhiteSpace(savePath))
    {
        MessageDialog.Show("No export path was selected.", "DWG Exporter");
        return;
    }

    IProgressReporter progressHandle = win;
    bool exportSucceeded = false;
    var stats = new ExportRunStats { RequestedCount = currentSelected.Count };
    var stopwatch = Stopwatch.StartNew();

    try
    {
        win.BeginExportProgress("Preparing geometry...", "Saving to " + Path.GetFileName(savePath));
        progressHandle.UpdateProgress(
            "Preparing geometry...",
            0,
            Math.Max(currentSelected.Count, 1),
            $"Processing 0 of {currentSelected.Count:n0} selected item(s)."
        );

        // ExportElements reports most failures by returning false with FailureMessage set. The
        // catch below sees only exceptions that escape it.
        exportSucceeded = ExportElements(currentSelected, savePath, args.SelectionStats, out stats, progressHandle, args.AppendToExisting);

         if (exportSucceeded)
         {
             win.RememberSuccessfulExport(savePath);
         }
     }
    catch (Exception ex)
    {
        // The message of a DwgDrawingOpenException is shown unchanged, with a title asking to
        // close the drawing. Other errors get an "Export failed" prefix.
        stats.DestinationDrawingOpen = ex is DwgDrawingOpenException;
        stats.FailureMessage = stats.DestinationDrawingOpen ? ex.Message : "Export failed: " + ex.Message;
    }
    finally
    {
        stopwatch.Stop();
        stats.Duration = stopwatch.Elapsed;
        // This runs on both success and failure, so the window's progress state always ends, with
        // wording chosen by the outcome.
        win.CompleteExportProgress(
            exportSucceeded ? "Finishing export..." : "Ready to export.",
            exportSucceeded ? "Export finished: " + Path.GetFileName(savePath) : "The export did not finish."
        );
    }

    if (exportSucceeded)
    {
        MessageDialog.Show(
            BuildExportSummary(savePath, stats),
            "DWG Items Exported",
            MessageBoxButtons.OK,
            win.IsLoaded ? win : null);
        // The window is used as the dialog owner only while it is still loaded. It is closed after
        // a successful export and stays open after a failure.
        if (win.IsLoaded)
        {
            win.Close();
        }
    }
    else
    {
        MessageDialog.ShowError(
            string.IsNullOrWhiteSpace(stats.FailureMessage) ? "Export failed: unknown error." : stats.FailureMessage,
            stats.DestinationDrawingOpen ? "DaldeLin · Drawing must be closed" : "DaldeLin · DWG Export Error",
            win.IsLoaded ? win : null);
    }
};

            // Show is modeless, so the command returns immediately while the window stays open
            // alongside the application.
            win.Show();

        }

        /// <summary>
        /// Combines the meshes of the given selections using the same fragment choice as the
        /// export, but without the all-fragments retry. An item whose chosen fragments give no
        /// triangles therefore contributes nothing. A mesh is always returned, possibly empty.
        /// </summary>
        public DMesh3? BuildMeshFromSelectedItems(IReadOnlyList<SelectedItem> selections)
        {
            DMesh3 combinedMesh = new DMesh3(true, false, false, false);

            foreach (var sel in selections)
            {
                var path = sel.InstancePath;
                var bbox = sel.Item.BoundingBox(true);

                var selection = SelectFragmentsForItemDetailed(path, bbox, sel.Center);
                var built = BuildMeshFromFragments(selection.SelectedFragments);
                MeshEditor.AppendMesh(combinedMesh, built.Mesh);
            }

            return combinedMesh;
        }

        /// <summary>
        /// Writes the selected items to a DWG at dwgPath and reports counters through stats. Items
        /// are grouped into processing units by logical selection key, and each unit's instances
        /// are meshed and merged. Each non-empty unit is streamed as one mesh into a temporary DXF,
        /// which is then converted to DWG. It returns false with FailureMessage set when there is
        /// no document, nothing is selected, no triangles are written, or any exception occurs
        /// inside the main try. The temporary folder is deleted only after a successful conversion.
        /// </summary>
        private bool ExportElements(
    IReadOnlyList<SelectedItem> selectedItems,
    string dwgPath,
    SelectionCaptureStats? selectionStats,
    out ExportRunStats stats,
    IProgressReporter? progressHandle = null,
    bool appendToExisting = false)
        {
            stats = new ExportRunStats();

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                stats.FailureMessage = "Export failed: no active document.";
                return false;
            }

            // Reuses the capture session ID, so selection and export entries share one diagnostic
            // session. Otherwise it starts a new export session.
            stats.SessionId = string.IsNullOrWhiteSpace(selectionStats?.SessionId)
                ? ExportPipelineDiagnostics.StartSession("export")
                : selectionStats!.SessionId;

            stats.RequestedCount = selectedItems?.Count ?? 0;
            if (selectionStats != null)
            {
                stats.RawSelectedRootCount = selectionStats.RawSelectedRoots;
                stats.ExpandedDescendantCount = selectionStats.ExpandedDescendants;
                stats.GeometryBearingDescendantCount = selectionStats.GeometryBearingDescendants;
                stats.UniqueExportCandidateCount = selectionStats.UniqueExportCandidates;
                stats.PathsDiscoveredCount = selectionStats.PathsDiscovered;
                stats.DeduplicatedSelectedCount = selectionStats.AddedInstances;
                stats.DuplicateSelectionCount = selectionStats.DuplicateInstances;
                stats.MissingComPathCount = selectionStats.ItemsWithoutComPath;
            }

            if (selectedItems == null || selectedItems.Count == 0)
            {
                stats.FailureMessage = "Export failed: nothing selected to export.";
                return false;
            }

            // Instances that share a logical key form one unit and end up as a single DXF mesh.
            // The plain selection key is used when the logical key is blank, and keys are compared
            // ignoring case. Example: five instances, where three share key A and two have
            // distinct keys, give three units.
            List<IGrouping<string, SelectedItem>> processingUnits = selectedItems
                .GroupBy(sel => string.IsNullOrWhiteSpace(sel.LogicalSelectionKey) ? sel.SelectionKey : sel.LogicalSelectionKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int totalToExport = processingUnits.Count;
            // From here on, RequestedCount counts units rather than instances, so the logs and
            // summary describe grouped items.
            stats.RequestedCount = totalToExport;

            ExportPipelineDiagnostics.LogCounters(stats.SessionId, "export.begin",
                new KeyValuePair<string, object?>("rawRoots", stats.RawSelectedRootCount),
                new KeyValuePair<string, object?>("expandedDescendants", stats.ExpandedDescendantCount),
                new KeyValuePair<string, object?>("geometryBearingDescendants", stats.GeometryBearingDescendantCount),
                new KeyValuePair<string, object?>("uniqueExportCandidates", stats.UniqueExportCandidateCount),
                new KeyValuePair<string, object?>("pathsDiscovered", stats.PathsDiscoveredCount),
                new KeyValuePair<string, object?>("deduplicatedSelections", stats.DeduplicatedSelectedCount),
                new KeyValuePair<string, object?>("requestedItems", stats.RequestedCount));

            // These flags record how this run works: the streaming writer is always used, and
            // low-memory mode is never set on this path.
            stats.StreamedFinalStage = true;
            stats.LowMemoryMode = false;

            int processed = 0;
            int errorCount = 0;
            // Every progressInterval-th unit that is exported triggers a size update, a memory log
            // and a forced garbage collection. The interval is 100 units for runs of 1000 or more,
            // and 250 otherwise.
            int progressInterval = totalToExport >= 1000 ? 100 : 250;
            var progressClock = Stopwatch.StartNew();

            string tempDir = LocalDataPaths.CreateTempWorkingDirectory("NavisDwg");
            Directory.CreateDirectory(tempDir);
            // The temporary DXF reuses the DWG's base name inside the working directory; for
            // example, Plant.dwg gives Plant.dxf in tempDir.
            string tempDxfPath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(dwgPath) + ".dxf");

            bool preserveTempDir = false;

            try
            {
                // Checked before any geometry work, so an unavailable destination fails through
                // the catch below before the DXF is built.
                DWGExporter.VerifyDestinationDrawingAvailable(dwgPath);
                // The writer is disposed when this block ends, after Complete has finished the DXF
                // and before conversion starts. On an exception, it is disposed before the catch
                // runs.
                using (var dxfWriter = DWGExporter.CreateDxfStreamWriter(tempDxfPath))
                {
                    ExportPipelineDiagnostics.Log(stats.SessionId, "export.stream", $"Streaming one MESH per item to '{tempDxfPath}' for {totalToExport} selected items.");

                    foreach (var sel in processingUnits)
                    {
                        processed++;
                        // Progress is reported for the first and the last unit, and otherwise only
                        // when at least 75 ms have passed since the last report, so large runs do
                        // not flood the window with updates.
                        if (processed == 1 || processed == totalToExport || progressClock.ElapsedMilliseconds >= 75)
                        {
                            progressHandle?.UpdateProgress(
                                "Preparing geometry...",
                                processed,
                                Math.Max(totalToExport, 1),
                                $"Processing {processed:n0} of {totalToExport:n0} selected item(s)."
                            );

                            progressClock.Restart();
                        }

                        // Collects the meshes of all instances in one unit. Its triangle count
                        // decides whether the unit is written.
                        DMesh3 logicalMesh = new DMesh3(true, false, false, false);

                        foreach (var instance in sel)
                        {
                            var item = instance.Item;
                            var path = instance.InstancePath;
                            var bbox = item.BoundingBox(true);

                            FragmentSelectionResult fragmentSelection = SelectFragmentsForItemDetailed(path, bbox, instance.Center);
                            stats.AnalyzedFragmentCount += fragmentSelection.AllFragments.Count;
                            stats.CandidateFragmentCount += fragmentSelection.SelectedFragments.Count;
                            if (fragmentSelection.AllFragments.Count > 0)
                            {
                                stats.CandidatesWithFragments++;
                            }

                            MeshBuildResult built = BuildMeshFromFragments(fragmentSelection.SelectedFragments);
                            // When the chosen fragments give no triangles but some analysed
                            // fragments were left out, the mesh is rebuilt from every analysed
                            // fragment. The retry replaces the result only if it produces
                            // triangles.
                            if (built.Mesh.TriangleCount == 0 && fragmentSelection.AllFragments.Count > fragmentSelection.SelectedFragments.Count)
                            {
                                stats.ItemsRetriedWithAllFragments++;
                                var fallback = BuildMeshFromFragments(fragmentSelection.AllFragments);
                                if (fallback.Mesh.TriangleCount > 0)
                                {
                                    built = fallback;
                                    stats.ItemsRecoveredByFullPathFallback++;
                                    ExportPipelineDiagnostics.Log(stats.SessionId, "export.fallback",
                                        $"Recovered '{instance.FullItemPath}' using all {fragmentSelection.AllFragments.Count} fragments after {fragmentSelection.SelectionMethod} selection returned no mesh.");
                                }
                            }

                            if (built.PrimitiveCount > 0)
                            {
                                stats.CandidatesWithPrimitives++;
                            }

                            // Each skipped instance is classed by the first reason that applies:
                            // no analysed fragments, then no primitives, then primitives without
                            // triangles. The summary adds the three counts together as skipped
                            // empty items.
                            if (built.Mesh.TriangleCount == 0)
                            {
                                if (fragmentSelection.AllFragments.Count == 0)
                                {
                                    stats.CandidatesSkippedNoFragments++;
                                }
                                else if (built.PrimitiveCount == 0)
                                {
                                    stats.CandidatesSkippedNoPrimitives++;
                                }
                                else
                                {
                                    stats.CandidatesSkippedNoTriangles++;
                                }

                                // At most 50 skip lines are logged per run. Later skips still
                                // update the counters.
                                if (errorCount < 50)
                                {
                                    errorCount++;
                                    string skipReason = fragmentSelection.AllFragments.Count == 0
                                        ? "no fragments"
                                        : built.PrimitiveCount == 0
                                            ? "no primitive callbacks"
                                            : "no triangles";
                                    ExportPipelineDiagnostics.Log(stats.SessionId, "export.skip", $"Skipped root='{instance.RootFullItemPath}', item='{instance.FullItemPath}', name='{item.DisplayName}', guid={instance.InstanceGuid}, hash={instance.InstanceHashCode}, path='{instance.PathIdentity}', capturedFragments={instance.CapturedFragmentCount}, analyzedFragments={fragmentSelection.AllFragments.Count}, candidateFragments={fragmentSelection.SelectedFragments.Count}, primitives={built.PrimitiveCount}, triangles={built.TriangleCount}, lines={built.LineCount}, points={built.PointCount}, snapPoints={built.SnapPointCount}, method={fragmentSelection.SelectionMethod}, reason={skipReason}");
                                }
                                continue;
                            }

                            stats.FragmentsWithPrimitiveOutput += built.FragmentsWithAnyPrimitives;
                            stats.FragmentsWithTriangleOutput += built.FragmentsWithTriangles;

                            stats.CandidatesWithMeshOutput++;
                            ExportPipelineDiagnostics.Log(stats.SessionId, "export.item", $"Exported root='{instance.RootFullItemPath}', item='{instance.FullItemPath}', name='{item.DisplayName}', guid={instance.InstanceGuid}, hash={instance.InstanceHashCode}, path='{instance.PathIdentity}', fragments={fragmentSelection.AllFragments.Count}, primitives={built.PrimitiveCount}, triangles={built.TriangleCount}");

                            MeshEditor.AppendMesh(logicalMesh, built.Mesh);
                        }

                        // A unit whose instances were all skipped writes nothing and is not
                        // counted as exported.
                        if (logicalMesh.TriangleCount == 0)
                        {
                            continue;
                        }

                        // The writer may decline a mesh, and comparing MeshCount before and after
                        // detects that. A declined unit gets no pipe points and no exported count.
                        long meshCountBefore = dxfWriter.MeshCount;
                        dxfWriter.AppendMesh(logicalMesh);
                        if (dxfWriter.MeshCount == meshCountBefore)
                        {
                            continue;
                        }

                        if (AppConfigManager.Config.AddPointsToPipe)
                        {
                            // Pipe endpoints are computed from the unit's whole merged mesh and
                            // written as point entities right after it.
                            var pipeEndpoints = DWGExporter.ComputePipeEndpoints(logicalMesh);
                            dxfWriter.AppendPointEntities(new[] { pipeEndpoints });
                        }

                        stats.ExportedCount++;

                        if (progressInterval > 0 && processed % progressInterval == 0)
                        {
                            stats.FinalStageDxfBytes = dxfWriter.GetCurrentLengthBytes();
                            progressHandle?.UpdateProgress(
                                "Preparing geometry...",
                                processed,
                                Math.Max(totalToExport, 1),
                                $"Processing {processed:n0} of {totalToExport:n0} selected item(s)."
                            );
                            LogMemorySnapshot(stats.SessionId, processed, totalToExport, stats.FinalStageDxfBytes);
                            // Forces a full collection and waits for finalizers. This runs only
                            // when the current unit was exported and its number is a multiple of
                            // the interval.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                    }

                    dxfWriter.Complete();
                    // The writer's triangle total is converted with overflow checking. A total
                    // above int.MaxValue raises an OverflowException, which the catch below
                    // reports as a failure.
                    stats.OutputTriangleCount = checked((int)dxfWriter.TriangleCount);
                    stats.FinalStageDxfBytes = dxfWriter.GetCurrentLengthBytes();
                }

                stats.ProcessedCount = processed;
                ExportPipelineDiagnostics.LogCounters(stats.SessionId, "export.processed",
                    new KeyValuePair<string, object?>("processed", stats.ProcessedCount),
                    new KeyValuePair<string, object?>("candidatesWithFragments", stats.CandidatesWithFragments),
                    new KeyValuePair<string, object?>("candidatesWithPrimitives", stats.CandidatesWithPrimitives),
                    new KeyValuePair<string, object?>("candidatesWithMeshOutput", stats.CandidatesWithMeshOutput),
                    new KeyValuePair<string, object?>("candidatesSkippedNoFragments", stats.CandidatesSkippedNoFragments),
                    new KeyValuePair<string, object?>("candidatesSkippedNoPrimitives", stats.CandidatesSkippedNoPrimitives),
                    new KeyValuePair<string, object?>("candidatesSkippedNoTriangles", stats.CandidatesSkippedNoTriangles),
                    new KeyValuePair<string, object?>("analyzedFragments", stats.AnalyzedFragmentCount),
                    new KeyValuePair<string, object?>("candidateFragments", stats.CandidateFragmentCount),
                    new KeyValuePair<string, object?>("retriedWithAllFragments", stats.ItemsRetriedWithAllFragments),
                    new KeyValuePair<string, object?>("fallbackRecovered", stats.ItemsRecoveredByFullPathFallback),
                    new KeyValuePair<string, object?>("fragmentsWithPrimitives", stats.FragmentsWithPrimitiveOutput),
                    new KeyValuePair<string, object?>("fragmentsWithTriangles", stats.FragmentsWithTriangleOutput),
                    new KeyValuePair<string, object?>("outputTriangles", stats.OutputTriangleCount),
                    new KeyValuePair<string, object?>("dxfBytes", stats.FinalStageDxfBytes));

                // If no unit wrote any triangles, the export fails here, before conversion, and
                // the temporary folder is left in place.
                if (stats.OutputTriangleCount == 0)
                {
                    stats.FailureMessage = "Export failed: no valid geometry remained after processing all picks.";
                    return false;
                }

                progressHandle?.UpdateProgress(
                    "Exporting DWG...",
                    5,
                    100,
                    "Creating the DWG file..."
                );

                DWGExporter.ConvertDxfToDwg(
                    tempDxfPath,
                    dwgPath,
                    "accoreconsole.exe",
                    tempDir,
                    progress =>
                    {
                        if (progress == null)
                        {
                            return;
                        }

                        // Converter progress is clamped to the range 5 to 94, over a total of at
                        // least 100. The bar therefore never drops below the earlier 5 or reaches
                        // the end before the final update. Example: Current 120 with Total 100
                        // shows 94 of 100, and Current 2 shows 5.
                        double current = Math.Max(5, Math.Min(progress.Current, 94));
                        double total = Math.Max(progress.Total, 100);

                        progressHandle?.UpdateProgress(
                            progress.StatusMessage,
                            current,
                            total,
                            progress.DetailMessage
                        );
                    },
                    stats.SessionId,
                    AppConfigManager.Config.AddPointsToPipe,
                    appendToExisting
                );
                // Set only after conversion returns. The finally block deletes the working folder
                // when this is true; otherwise it keeps the folder and logs its path.
                preserveTempDir = true;

                progressHandle?.UpdateProgress(
                    "Finishing export...",
                    100,
                    100,
                    "Wrapping up the export."
                );

                ExportPipelineDiagnostics.Log(stats.SessionId, "export.complete", $"DWG created at '{dwgPath}'. triangles={stats.OutputTriangleCount}, exportedItems={stats.ExportedCount}, dxfBytes={stats.FinalStageDxfBytes}");
                return true;
            }
            catch (Exception ex)
            {
                stats.DestinationDrawingOpen = ex is DwgDrawingOpenException;
                stats.FailureMessage = stats.DestinationDrawingOpen
                    ? ex.Message
                    : "Export failed during DWG creation:" + Environment.NewLine + ex.Message;
                ExportPipelineDiagnostics.Log(stats.SessionId, "export.fail", ex.GetType().Name + ": " + ex.Message + ". tempDir='" + tempDir + "', dxf='" + tempDxfPath + "'");
                return false;
            }
            finally
            {
                if (preserveTempDir)
                {
                    try { Directory.Delete(tempDir, true); } catch { }
                }
                else
                {
                    ExportPipelineDiagnostics.Log(stats.SessionId, "export.tempdir", "Preserved temp export files at '" + tempDir + "' for investigation.");
                }
            }
        }

        /// <summary>
        /// Formats the success dialog text. The skipped count is the sum of the three skip
        /// counters. The DXF size is shown in MiB rounded to a whole number, so 10,485,760 bytes
        /// shows 10 MB and 400,000 bytes shows 0 MB. The duration uses hh:mm:ss, which drops whole
        /// days.
        /// </summary>
        private string BuildExportSummary(string savePath, ExportRunStats stats)
        {
            return
                $"Exported items: {stats.ExportedCount:n0}\n\n" +
                $"File: {savePath}\n" +
                $"Skipped empty items: {(stats.CandidatesSkippedNoFragments + stats.CandidatesSkippedNoPrimitives + stats.CandidatesSkippedNoTriangles):n0}\n" +
                $"Prepared data size: {(stats.FinalStageDxfBytes / 1048576.0):n0} MB\n" +
                $"Total time: {stats.Duration:hh\\:mm\\:ss}\n" +
                $"Debug log: {ExportPipelineDiagnostics.CurrentLogPath}";
        }

        /// <summary>
        /// Logs the managed heap size, read without forcing a collection, and the process working
        /// set. If reading the working set fails, it is logged as 0 and the export continues.
        /// </summary>
        private void LogMemorySnapshot(string sessionId, int processed, int total, long dxfBytes)
        {
            long managedBytes = GC.GetTotalMemory(false);
            long workingSetBytes = 0;
            try
            {
                using var process = Process.GetCurrentProcess();
                workingSetBytes = process.WorkingSet64;
            }
            catch
            {
            }

            ExportPipelineDiagnostics.Log(sessionId, "export.memory", $"processed={processed}/{total}, managedBytes={managedBytes}, workingSetBytes={workingSetBytes}, dxfBytes={dxfBytes}");
        }

        /// <summary>
        /// Tries to switch the viewer to a box-selection tool through the COM state object by
        /// calling SetCurrentTool with each candidate name in turn. The first call that does not
        /// throw wins and is logged. If all fail, it tries plain Select and then SelectTool, and a
        /// later success replaces an earlier one. Every failure, including a missing state object,
        /// is ignored.
        /// </summary>
        private void ActivateSelectTool()
        {
            try
            {
                dynamic state = ComApiBridge.State;
                if (state != null)
                {
                    bool switchedTool = false;
                    string[] candidateTools =
                    {
                        "RoamerGUI_MODE_SELECT_BOX",
                        "SelectBox",
                        "SelectBoxTool",
                        "SelectionBox",
                        "SelectionBoxTool",
                        "SelectWindow",
                        "SelectWindowTool",
                        "Select Box"
                    };

                    foreach (var candidateTool in candidateTools)
                    {
                        try
                        {
                            state.SetCurrentTool(candidateTool);
                            switchedTool = true;
                            ExportPipelineDiagnostics.Log("ui", "selectiontool", "Activated selection tool via COM state: " + candidateTool);
                            break;
                        }
                        catch
                        {
                        }
                    }

                    if (!switchedTool)
                    {
                        // Fallback: try the plain Select tool names.
                        try { state.SetCurrentTool("Select"); } catch { }
                        try { state.SetCurrentTool("SelectTool"); } catch { }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Queues ActivateSelectTool three times on the window's dispatcher, at Loaded, Input and
        /// ApplicationIdle priority. It therefore runs again after layout, after pending input, and
        /// when the dispatcher goes idle. A null dispatcher or a failed BeginInvoke does nothing.
        /// </summary>
        private void QueueActivateSelectTool(Dispatcher dispatcher)
        {
            if (dispatcher == null)
            {
                return;
            }

            try
            {
                dispatcher.BeginInvoke(new Action(ActivateSelectionBox), DispatcherPriority.Loaded);
                dispatcher.BeginInvoke(new Action(ActivateSelectionBox), DispatcherPriority.Input);
                dispatcher.BeginInvoke(new Action(ActivateSelectionBox), DispatcherPriority.ApplicationIdle);
            }
            catch
            {
            }

            void ActivateSelectionBox()
            {
                ActivateSelectTool();
            }
        }

        /// <summary>
        /// Brings forward a visible About window when one is found. Otherwise it opens a new one
        /// with NavisWindowOwnerHelper and blocks until it closes.
        /// </summary>
        private void ShowAbout()
        {
            if (TryActivateExistingWindow("DWGExporter.AboutWindow", "About"))
            {
                return;
            }

            var win = new AboutWindow();
            NavisWindowOwnerHelper.AttachToNavisWindow(win);
            win.ShowDialog();
        }

        /// <summary>
        /// Returns a handle to a loading window with the given status and empty detail text, or
        /// null if showing it throws, so callers must allow for having no window.
        /// </summary>
        private LoadingWindowHandle? ShowLoadingWindow(string statusMessage = "Preparing export...")
        {
            try
            {
                return LoadingWindowHandle.Show(statusMessage, string.Empty);
            }
            catch
            {
                return null;
            }
        }
    }
}
