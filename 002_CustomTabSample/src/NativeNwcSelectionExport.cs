/*
 * Builds one native NWC model from selected items through the NWCreate interop layer and can
 * convert it into an NWD. Callers construct the exporter, call Append once per item, then call
 * Complete, and dispose it in every case. Append starts the scene on first use, recreates the
 * item's ancestor groups from its tree path, and adds an item group with material, properties and
 * geometry. Geometry definitions and whole assemblies are shared across items by key, and each
 * distinct non-identity transform gets its own group. Complete writes the scene once, verifies the
 * file, converts it to NWD when asked (keeping a recovery NWC if that fails) and removes temporary
 * files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Automation;
using Document = Autodesk.Navisworks.Api.Document;

namespace CustomTabSample
{
    /// <summary>
    /// Single-use exporter: once Complete succeeds or Dispose runs, ThrowIfClosed rejects Append
    /// and Complete. The working directory and runtime are taken in the constructor, so Dispose is
    /// needed even when nothing is appended.
    /// </summary>
    internal sealed class NativeNwcSelectionExport : IDisposable
    {
        /// <summary>
        /// Unit code passed to the scene's linear-units setter; vertex and transform values are
        /// written without any conversion.
        /// </summary>
        private const int MillimeterUnits = 2;
        /// <summary>
        /// Status the scene write must return; FinalizeActiveScene treats any other value as
        /// failure.
        /// </summary>
        private const int WriteOk = 0;

        private readonly ExportOptions options;
        private readonly string baseName;
        private readonly string nwcOutputPath;
        private readonly string nwdOutputPath;
        private readonly double[] worldUpVector;
        private readonly double[] worldFrontVector;
        private readonly string temporaryDirectory;
        /// <summary>
        /// Paths written by FinalizeActiveScene; Complete passes them to the NWD conversion and
        /// deletes them when no NWC output path was requested.
        /// </summary>
        private readonly List<string> nwcChunkPaths = new List<string>();
        private readonly Action<string> log;
        private readonly Action<string, string> reportStage;
        private readonly NativeNwcRuntime runtime;

        /// <summary>
        /// Zero whenever no scene is active: EnsureActiveScene sets it and rootGroup, and
        /// DestroyActiveScene resets both to zero.
        /// </summary>
        private IntPtr scene;
        private IntPtr rootGroup;
        /// <summary>
        /// Geometry handles keyed by each mesh instance's GeometryKey, shared by every later
        /// instance with the same key across all items; they stay alive until DestroyActiveScene.
        /// </summary>
        private readonly Dictionary<string, IntPtr> geometryByKey = new Dictionary<string, IntPtr>(StringComparer.Ordinal);
        /// <summary>
        /// Assembly groups kept alive under the caller's assemblyKey so later items with that key
        /// attach the same group instead of rebuilding it.
        /// </summary>
        private readonly Dictionary<string, NativeAssemblyEntry> assemblyByKey = new Dictionary<string, NativeAssemblyEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Ancestor groups keyed by the slash-joined identity path, so items under the same
        /// ancestors share one group chain.
        /// </summary>
        private readonly Dictionary<string, IntPtr> hierarchyByKey = new Dictionary<string, IntPtr>(StringComparer.Ordinal);

        /// <summary>
        /// Per-scene statistics for the progress report and log; EnsureActiveScene resets them for
        /// each new scene.
        /// </summary>
        private int activeItemCount;
        private long activePlacedTriangles;
        private long activeUniqueTriangles;
        private long reusedSourceGeometryInstances;
        private long reusedAssemblyInstances;
        private long storedGeometryReferences;
        private long storedPlacementGroups;
        private long directIdentityGeometryReferences;
        /// <summary>
        /// Set to 1 when a scene starts, so SceneCount is 0 until the first Append that carries
        /// triangles.
        /// </summary>
        private int batchNumber;
        private bool completed;
        private bool disposed;
        /// <summary>
        /// Set when the recovery copy fails, so Dispose keeps the working directory that then holds
        /// the only NWC.
        /// </summary>
        private bool preserveTemporaryDirectory;

        public int ExportedItemCount { get; private set; }
        public int SceneCount { get { return batchNumber; } }
        public IReadOnlyList<string> NwcChunkPaths { get { return nwcChunkPaths; } }

        /// <summary>
        /// Cached assembly plus the triangle count it places, so a reuse can add those triangles to
        /// the placed total.
        /// </summary>
        private sealed class NativeAssemblyEntry
        {
            public IntPtr Group { get; set; }
            public long PlacedTriangles { get; set; }
        }

        /// <summary>
        /// Up defaults to +Z when missing or degenerate, and front defaults from the normalized up.
        /// Output paths may be blank: an empty NWC path sends the model to the working directory,
        /// and an empty NWD path skips conversion.
        /// </summary>
        public NativeNwcSelectionExport(
            ExportOptions options,
            string baseName,
            string nwcOutputPath,
            string nwdOutputPath,
            IReadOnlyList<double> worldUpVector,
            IReadOnlyList<double> worldFrontVector,
            Action<string> log,
            Action<string, string> reportStage)
        {
            this.options = options ?? throw new ArgumentNullException("options");
            this.baseName = string.IsNullOrWhiteSpace(baseName) ? "NavisExport" : baseName;
            this.nwcOutputPath = nwcOutputPath;
            this.nwdOutputPath = nwdOutputPath;
            this.worldUpVector = NormalizeDirection(worldUpVector, new[] { 0d, 0d, 1d });
            // Up is normalized first because BuildDefaultFront reads its z component to choose the
            // fallback front.
            this.worldFrontVector = NormalizeDirection(worldFrontVector, BuildDefaultFront(this.worldUpVector));
            this.log = log;
            this.reportStage = reportStage;
            this.temporaryDirectory = LocalDataPaths.CreateWorkingDirectory("NativeNwc");
            this.runtime = NativeNwcRuntime.Acquire(log);
        }

        /// <summary>
        /// One per distinct placement key inside a single assembly; every geometry node sharing
        /// that transform and reversal flag goes under the same group.
        /// </summary>
        private sealed class NativeGeometryPlacement
        {
            public NativeGeometryPlacement(double[] transform, bool reverses, int firstFragmentNumber)
            {
                // Copied so the placement keeps the values that produced its key even if the
                // instance's array is later changed.
                Transform = (double[])transform.Clone();
                Reverses = reverses;
                FirstFragmentNumber = firstFragmentNumber;
            }

            public double[] Transform { get; }
            public bool Reverses { get; }
            public int FirstFragmentNumber { get; }
            public List<IntPtr> GeometryNodes { get; } = new List<IntPtr>();
        }

        /// <summary>
        /// Adds one item under its ancestor groups. An assemblyKey turns on assembly reuse: the
        /// first call with a key stores the built assembly and later calls attach it, ignoring
        /// their own mesh instances. The optional item transform goes on the item group, above the
        /// assembly.
        /// </summary>
        public void Append(
            SubmeshWithProperties metadata,
            IReadOnlyList<NativeNwcMeshInstance> meshInstances,
            string assemblyKey = null,
            double[] itemPlacementTransform = null,
            bool itemPlacementReverses = false)
        {
            ThrowIfClosed();
            if (metadata == null) throw new ArgumentNullException("metadata");
            // Items with no triangles return before a scene is started and are not counted in
            // ExportedItemCount.
            if (meshInstances == null || meshInstances.Count == 0 || meshInstances.All(instance => instance.TriangleCount == 0)) return;

            EnsureActiveScene();

            IntPtr itemGroup = NativeNwcInterop.LiNwcGroupCreate();
            if (itemGroup == IntPtr.Zero) throw CreateNativeException("creating an item group");

            try
            {
                NativeNwcInterop.LiNwcNodeSetName(itemGroup, GetItemName(metadata));
                NativeNwcInterop.LiNwcNodeSetClassName(itemGroup, "Navisworks Toolkit Item", "c8_navisworks_toolkit_item");
                NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(itemGroup, false);
                // Leave the container as a normal insert group so item transforms can be added below it.
                NativeNwcInterop.LiNwcGroupSetInsert(itemGroup, true);
                // The item transform sits on the item group, not on the shared assembly, so one
                // assembly can appear under items at different positions.
                if (itemPlacementTransform != null)
                    AddNodeTransform(itemGroup, itemPlacementTransform, itemPlacementReverses);
                AddMaterial(itemGroup, metadata);
                AddProperties(itemGroup, metadata);

                NativeAssemblyEntry reusableAssembly;
                // Reuse needs a non-blank key that is already stored. Placed triangles grow by the
                // stored count, but unique triangles do not, since no new geometry is written.
                if (!string.IsNullOrWhiteSpace(assemblyKey) && assemblyByKey.TryGetValue(assemblyKey, out reusableAssembly))
                {
                    // A repeated item: reuse its original complete geometry assembly instead of
                    // copying the same geometry for every item.
                    NativeNwcInterop.LiNwcGroupAddNode(itemGroup, reusableAssembly.Group);
                    activePlacedTriangles += reusableAssembly.PlacedTriangles;
                    reusedAssemblyInstances++;
                }
                else
                {
                    IntPtr assemblyGroup = NativeNwcInterop.LiNwcGroupCreate();
                    if (assemblyGroup == IntPtr.Zero) throw CreateNativeException("creating a reusable geometry assembly");
                    // Becomes true only once the assembly is stored in assemblyByKey; otherwise
                    // the finally block releases the local handle after attaching it.
                    bool assemblyOwnershipTransferred = false;
                    long itemReferencedTriangles = 0L;

                    try
                    {
                        NativeNwcInterop.LiNwcNodeSetName(assemblyGroup, "Geometry");
                        NativeNwcInterop.LiNwcNodeSetClassName(assemblyGroup, "Geometry Assembly", "c8_geometry_assembly");
                        NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(assemblyGroup, false);

                        // Counts only instances with triangles. With counts 12, 0, 8 the fragments
                        // are numbered 1 and 2, and these numbers name new geometry and placement
                        // groups.
                        int fragmentNumber = 0;
                        Dictionary<string, NativeGeometryPlacement> placementsByTransform =
                            new Dictionary<string, NativeGeometryPlacement>(StringComparer.Ordinal);

                        foreach (NativeNwcMeshInstance instance in meshInstances)
                        {
                            if (instance.TriangleCount == 0) continue;
                            fragmentNumber++;
                            IntPtr geometryNode = GetOrCreateGeometry(instance, metadata.ItemName, fragmentNumber, out bool geometryWasCreated);
                            // Instances whose rounded transforms and reversal flag match share one
                            // key and therefore one placement group.
                            string placementKey = BuildPlacementKey(instance.Transform, instance.Reverses);
                            if (!placementsByTransform.TryGetValue(placementKey, out NativeGeometryPlacement placement))
                            {
                                // The first instance with a key supplies the stored transform and
                                // the fragment number used in the group's name.
                                placement = new NativeGeometryPlacement(instance.Transform, instance.Reverses, fragmentNumber);
                                placementsByTransform.Add(placementKey, placement);
                            }

                            placement.GeometryNodes.Add(geometryNode);
                            itemReferencedTriangles += instance.TriangleCount;
                            activePlacedTriangles += instance.TriangleCount;
                            storedGeometryReferences++;
                            // Unique triangles are counted only when GetOrCreateGeometry built the
                            // definition during this call; reused definitions add to the placed
                            // total only.
                            if (geometryWasCreated) activeUniqueTriangles += instance.TriangleCount;
                        }

                        // Keep one native geometry definition and emit one transform-owning container per
                        // distinct placement; identity placements are added directly.
                        foreach (NativeGeometryPlacement placement in placementsByTransform.Values)
                        {
                            // Identity placements that do not reverse are added straight to the
                            // assembly, so no transform group is written for them.
                            if (IsIdentityTransform(placement.Transform) && !placement.Reverses)
                            {
                                foreach (IntPtr geometryNode in placement.GeometryNodes)
                                    NativeNwcInterop.LiNwcGroupAddNode(assemblyGroup, geometryNode);
                                directIdentityGeometryReferences += placement.GeometryNodes.Count;
                            }
                            else
                            {
                                AddGeometryPlacementGroup(assemblyGroup, placement);
                                storedPlacementGroups++;
                            }
                        }

                        NativeNwcInterop.LiNwcGroupAddNode(itemGroup, assemblyGroup);

                        // A blank key leaves the assembly unstored, so the same geometry is
                        // rebuilt for each such item, though the definitions in geometryByKey are
                        // still shared.
                        if (!string.IsNullOrWhiteSpace(assemblyKey))
                        {
                            assemblyByKey.Add(assemblyKey, new NativeAssemblyEntry
                            {
                                Group = assemblyGroup,
                                PlacedTriangles = itemReferencedTriangles
                            });
                            assemblyOwnershipTransferred = true;
                        }
                    }
                    finally
                    {
                        if (!assemblyOwnershipTransferred) NativeNwcInterop.LiNwcGroupDestroy(assemblyGroup);
                    }
                }

                // Ancestors are resolved after the item is fully built; the item is attached to
                // the deepest ancestor or to the root.
                IntPtr hierarchyParent = GetOrCreateHierarchyParent(metadata);
                NativeNwcInterop.LiNwcGroupAddNode(hierarchyParent, itemGroup);
            }
            finally
            {
                // The item handle is released on every path, including failures; the code keeps no
                // item handle after this call.
                NativeNwcInterop.LiNwcGroupDestroy(itemGroup);
            }

            // Counted only after the item was attached, so items that threw midway are not
            // included.
            activeItemCount++;
            ExportedItemCount++;
        }

        /// <summary>
        /// Writes the scene, optionally converts it to NWD and cleans up. If conversion fails,
        /// completed stays false and the exception reports where the recovery NWC is.
        /// </summary>
        public void Complete()
        {
            ThrowIfClosed();
            FinalizeActiveScene();

            // Reached when no item carried triangles, because FinalizeActiveScene writes nothing
            // without a scene and items.
            if (nwcChunkPaths.Count == 0) throw new InvalidOperationException("No native NWC geometry was created.");

            if (!string.IsNullOrWhiteSpace(nwdOutputPath))
            {
                reportStage?.Invoke("Finalizing NWD...", "Converting the single native NWC model into the final NWD...");
                log?.Invoke("NativeNwcSelectionExport: converting the single NWC model into '" + nwdOutputPath + "'.");

                try
                {
                    IfcBatchConverter.CombineNwcFilesToNwd(nwcChunkPaths, nwdOutputPath, log);
                }
                catch (Exception ex)
                {
                    // Protect the completed Selection Export from a failure in NWD publication by keeping the NWC.
                    string recoveryPath = PreserveCompletedNwcForRecovery(nwcChunkPaths[0]);
                    throw new InvalidOperationException(
                        "NWD publishing failed after the Selection Export geometry was completed. " +
                        "The completed NWC was preserved at '" + recoveryPath + "' so the export is not lost.", ex);
                }
            }

            // Set only after the NWD step succeeded or was skipped; this later lets Dispose delete
            // the working directory.
            completed = true;

            // With no requested NWC path the model lived only in the working directory, so it is
            // deleted once the NWD exists.
            if (string.IsNullOrWhiteSpace(nwcOutputPath))
            {
                foreach (string nwcPath in nwcChunkPaths)
                    TryDeleteFile(nwcPath);
            }

            NavisworksRecentFileCleaner.RemoveTemporaryEntries(GetTemporaryRoot(), log);
            TryDeleteDirectory(temporaryDirectory);
        }

        /// <summary>
        /// Safe to call more than once. It releases the scene and all cached handles, then the
        /// runtime. It deletes the working directory only after success or when no NWC path was
        /// requested, and never after a failed recovery copy.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            DestroyActiveScene();
            runtime.Dispose();
            if (!preserveTemporaryDirectory && (completed || string.IsNullOrWhiteSpace(nwcOutputPath)))
            {
                NavisworksRecentFileCleaner.RemoveTemporaryEntries(GetTemporaryRoot(), log);
                TryDeleteDirectory(temporaryDirectory);
            }
        }

        /// <summary>
        /// Returns the path of a file that keeps the finished model. The requested NWC path is used
        /// first, then a timestamped copy beside the NWD, and the temporary source as a last
        /// resort.
        /// </summary>
        private string PreserveCompletedNwcForRecovery(string sourcePath)
        {
            // GetNwcOutputPath prefers the requested NWC path, so an existing file there is the
            // written model itself.
            if (!string.IsNullOrWhiteSpace(nwcOutputPath) && File.Exists(nwcOutputPath))
            {
                log?.Invoke("NativeNwcSelectionExport: requested NWC already provides recovery output => '" + nwcOutputPath + "'.");
                return nwcOutputPath;
            }

            string directory = Path.GetDirectoryName(nwdOutputPath ?? string.Empty) ?? temporaryDirectory;
            string safeBase = string.IsNullOrWhiteSpace(baseName) ? "SelectionExport" : baseName;
            // Each invalid file-name character becomes an underscore, so a base name such as "A:B"
            // yields "A_B".
            foreach (char invalid in Path.GetInvalidFileNameChars()) safeBase = safeBase.Replace(invalid, '_');
            // With base name "Tower" the file is "Tower_Recovery_" followed by the local time as
            // yyyyMMdd_HHmmss and ".nwc".
            string recoveryPath = Path.Combine(directory, string.Format("{0}_Recovery_{1:yyyyMMdd_HHmmss}.nwc", safeBase, DateTime.Now));
            try
            {
                Directory.CreateDirectory(directory);
                // Overwrite is off, so an existing file of the same name sends control to the
                // fallback below.
                File.Copy(sourcePath, recoveryPath, false);
                log?.Invoke("NativeNwcSelectionExport: preserved completed NWC recovery output => '" + recoveryPath + "'.");
                return recoveryPath;
            }
            catch (Exception copyEx)
            {
                preserveTemporaryDirectory = true;
                log?.Invoke("NativeNwcSelectionExport: could not copy recovery NWC; preserving temporary source instead. Source='" + sourcePath + "', Error=" + copyEx.GetType().FullName + ": " + copyEx.Message);
                return sourcePath;
            }
        }

        /// <summary>
        /// Does nothing while a scene exists. Otherwise it clears statistics and lookup tables and
        /// creates a scene with one export root that every item or ancestor group hangs from.
        /// </summary>
        private void EnsureActiveScene()
        {
            if (scene != IntPtr.Zero) return;

            batchNumber = 1;
            activeItemCount = 0;
            activePlacedTriangles = 0L;
            activeUniqueTriangles = 0L;
            reusedSourceGeometryInstances = 0L;
            reusedAssemblyInstances = 0L;
            storedGeometryReferences = 0L;
            storedPlacementGroups = 0L;
            directIdentityGeometryReferences = 0L;
            geometryByKey.Clear();
            assemblyByKey.Clear();
            hierarchyByKey.Clear();

            scene = NativeNwcInterop.LiNwcSceneCreate();
            rootGroup = NativeNwcInterop.LiNwcGroupCreate();
            // Either creation can fail alone; DestroyActiveScene releases whichever handle was
            // created before the exception.
            if (scene == IntPtr.Zero || rootGroup == IntPtr.Zero)
            {
                DestroyActiveScene();
                throw CreateNativeException("creating a native NWC scene");
            }

            NativeNwcInterop.LiNwcSceneSetLinearUnits(scene, MillimeterUnits);
            NativeNwcInterop.LiNwcSceneSetWorldUpVector(scene, worldUpVector[0], worldUpVector[1], worldUpVector[2]);
            NativeNwcInterop.LiNwcSceneSetWorldFrontVector(scene, worldFrontVector[0], worldFrontVector[1], worldFrontVector[2]);
            NativeNwcInterop.LiNwcNodeSetName(rootGroup, baseName);
            NativeNwcInterop.LiNwcNodeSetClassName(rootGroup, "Navisworks Toolkit Export", "c8_navisworks_toolkit_export");
            NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(rootGroup, false);
            // The root is a collection group, unlike the item groups, which are insert groups.
            NativeNwcInterop.LiNwcGroupSetCollection(rootGroup, true);
            NativeNwcInterop.LiNwcSceneAddNode(scene, rootGroup);
            log?.Invoke("NativeNwcSelectionExport: started one native NWC scene with a single export root; " +
                string.Format("up=({0:G17},{1:G17},{2:G17}), ",
                    worldUpVector[0], worldUpVector[1], worldUpVector[2]) +
                string.Format("front=({0:G17},{1:G17},{2:G17}).",
                    worldFrontVector[0], worldFrontVector[1], worldFrontVector[2]));
        }

        /// <summary>
        /// Writes the active scene to its output path, destroys the scene and records the file. It
        /// returns early without writing when there is no scene or no items.
        /// </summary>
        private void FinalizeActiveScene()
        {
            if (scene == IntPtr.Zero || activeItemCount == 0) return;

            string outputPath = GetNwcOutputPath();
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? temporaryDirectory);
            // Any older file at the path is removed first so the existence and size checks below
            // see only this write.
            if (File.Exists(outputPath)) File.Delete(outputPath);

            reportStage?.Invoke(
                "Saving native NWC model...",
                string.Format("Saving one model tree: {0:N0} items, {1:N0} placed triangles, {2:N0} unique triangles...",
                    activeItemCount, activePlacedTriangles, activeUniqueTriangles));

            log?.Invoke(string.Format(
                "NativeNwcSelectionExport: writing one NWC model; items={0:N0}, ", activeItemCount) +
                string.Format(
                "placed triangles={0:N0}, unique triangles={1:N0}, ", activePlacedTriangles, activeUniqueTriangles) +
                string.Format(
                "source geometry references reused={0:N0}, ", reusedSourceGeometryInstances) +
                string.Format(
                "complete assemblies reused={0:N0}, ", reusedAssemblyInstances) +
                string.Format(
                "stored geometry references={0:N0}, ", storedGeometryReferences) +
                string.Format(
                "stored transform groups={0:N0}, ", storedPlacementGroups) +
                string.Format(
                "identity references without transform groups={0:N0}; path='{1}'.",
                directIdentityGeometryReferences, outputPath));
            int result;
            try
            {
                // The blank string and two zero pointers are passed unchanged to the native write
                // call.
                result = NativeNwcInterop.LiNwcSceneWriteCache(scene, string.Empty, outputPath, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                // The scene and every cached handle are released whether the write returns or
                // throws, so later checks cannot leak native memory.
                DestroyActiveScene();
            }

            if (result != WriteOk)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Autodesk NWCreate failed to write the NWC model with status {0}. {1}", result, NativeNwcRuntime.GetLastNativeMessages()));
            }

            // A missing file, or one under 1024 bytes, is treated as a failed write even when the
            // status was WriteOk.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length < 1024L)
                throw new InvalidOperationException("The native NWC model was not created correctly at '" + outputPath + "'.");

            // Recorded only after all checks pass, so Complete never converts a file that failed
            // them.
            nwcChunkPaths.Add(outputPath);
            log?.Invoke(string.Format(
                "NativeNwcSelectionExport: completed the single NWC model; size={0:N0} bytes.", new FileInfo(outputPath).Length));
        }

        /// <summary>
        /// Returns the group an item attaches to, creating missing ancestors. Only tree-path
        /// segments before the last are ancestors; a path with zero or one segment puts the item
        /// under the root.
        /// </summary>
        private IntPtr GetOrCreateHierarchyParent(SubmeshWithProperties metadata)
        {
            string[] rawParts = SplitTreePath(metadata.TreePath);
            if (rawParts.Length <= 1) return rootGroup;

            string[] identityParts = SplitTreePath(metadata.TreeIdentityPath);
            IntPtr parent = rootGroup;
            string accumulatedKey = string.Empty;
            // Ancestor structure mirrors the original selection tree. The final exported item is appended by the caller.
            for (int index = 0; index < rawParts.Length - 1; index++)
            {
                // An identity segment is used when present and non-blank at the same position;
                // otherwise the display segment is the key part.
                string identityPart = index < identityParts.Length && !string.IsNullOrWhiteSpace(identityParts[index])
                    ? identityParts[index]
                    : rawParts[index];
                // For TreePath "Site/Level 1/Wall" with identity "a/b/c", the keys are "a" then
                // "a/b", the groups are named "Site" and "Level 1", and the "Level 1" group is
                // returned.
                string nextKey = string.IsNullOrEmpty(accumulatedKey) ? identityPart : accumulatedKey + "/" + identityPart;
                if (!hierarchyByKey.TryGetValue(nextKey, out IntPtr existing))
                {
                    existing = NativeNwcInterop.LiNwcGroupCreate();
                    if (existing == IntPtr.Zero) throw CreateNativeException("creating the original selection-tree hierarchy");

                    bool ownershipTransferred = false;
                    try
                    {
                        NativeNwcInterop.LiNwcNodeSetName(existing, rawParts[index]);
                        NativeNwcInterop.LiNwcNodeSetClassName(existing, "Navisworks Tree Group", "c8_navisworks_tree_group");
                        NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(existing, false);
                        // Ancestors are collection containers.
                        NativeNwcInterop.LiNwcGroupSetCollection(existing, true);
                        // The group is attached to its parent before it is cached, so a failure in
                        // between destroys it and leaves no half-registered entry.
                        NativeNwcInterop.LiNwcGroupAddNode(parent, existing);
                        hierarchyByKey.Add(nextKey, existing);
                        ownershipTransferred = true;
                    }
                    finally
                    {
                        if (!ownershipTransferred) NativeNwcInterop.LiNwcGroupDestroy(existing);
                    }
                }

                parent = existing;
                accumulatedKey = nextKey;
            }

            return parent;
        }

        /// <summary>
        /// Returns the shared geometry for the instance's GeometryKey and sets created only when it
        /// was built here. The first instance seen for a key must carry vertex data; later ones may
        /// carry only the key.
        /// </summary>
        private IntPtr GetOrCreateGeometry(NativeNwcMeshInstance instance, string itemName, int fragmentNumber, out bool created)
        {
            if (geometryByKey.TryGetValue(instance.GeometryKey, out IntPtr existingGeometry))
            {
                created = false;
                reusedSourceGeometryInstances++;
                return existingGeometry;
            }

            if (!instance.HasGeometryData)
                throw new InvalidOperationException("A repeated geometry reference '" + instance.GeometryKey + "' was used before its source definition was created.");

            IntPtr geometry = NativeNwcInterop.LiNwcGeometryCreate();
            if (geometry == IntPtr.Zero) throw CreateNativeException("creating native geometry");

            IntPtr stream = IntPtr.Zero;
            try
            {
                NativeNwcInterop.LiNwcNodeSetName(geometry, string.Format("{0} Geometry {1}", itemName, fragmentNumber));
                NativeNwcInterop.LiNwcNodeSetClassName(geometry, "Geometry", "c8_geometry");
                // Unlike the structural groups, geometry nodes leave auto-merge on.
                NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(geometry, true);

                stream = NativeNwcInterop.LiNwcGeometryOpenStream(geometry);
                if (stream == IntPtr.Zero) throw CreateNativeException("opening a native geometry stream");

                // All vertices are streamed before any triangle index, and each index refers to a
                // position in instance.Vertices.
                NativeNwcInterop.LiNwcGeometryStreamBegin(stream, 0u);
                foreach (float[] vertex in instance.Vertices)
                    NativeNwcInterop.LiNwcGeometryStreamIndexedVertex(stream, vertex[0], vertex[1], vertex[2]);

                foreach (int index in instance.Indices)
                    NativeNwcInterop.LiNwcGeometryStreamTriangleIndex(stream, index);
                NativeNwcInterop.LiNwcGeometryStreamEnd(stream);

                NativeNwcInterop.LiNwcGeometryCloseStream(geometry, stream);
                // Cleared after closing so the catch block does not close the stream a second
                // time.
                stream = IntPtr.Zero;
            }
            catch
            {
                if (stream != IntPtr.Zero)
                {
                    try { NativeNwcInterop.LiNwcGeometryCloseStream(geometry, stream); } catch { }
                }
                // A failed build never reaches geometryByKey, so a later instance with the same
                // key needs its own data again.
                NativeNwcInterop.LiNwcGeometryDestroy(geometry);
                throw;
            }

            geometryByKey.Add(instance.GeometryKey, geometry);
            created = true;
            return geometry;
        }

        /// <summary>
        /// Produces "R" or "N" then 16 hex-encoded values joined by ':'. The transform needs at
        /// least 16 entries. Values under 1e-10 in magnitude become +0, so -0 and +0 share a key,
        /// and values are rounded to 9 decimals, so 1.0000000004 and 1.0 match.
        /// </summary>
        private static string BuildPlacementKey(IReadOnlyList<double> transform, bool reverses)
        {
            string[] parts = new string[17];
            parts[0] = reverses ? "R" : "N";
            for (int i = 0; i < 16; i++)
            {
                // Normalise near-zero values. Use bit patterns for an exact, culture-independent match.
                double value = Math.Abs(transform[i]) < 1e-10 ? 0d : Math.Round(transform[i], 9, MidpointRounding.AwayFromZero);
                parts[i + 1] = BitConverter.DoubleToInt64Bits(value).ToString("X16", CultureInfo.InvariantCulture);
            }
            return string.Join(":", parts);
        }

        /// <summary>
        /// Treats the list as a 4x4 matrix in row-major order, so element (row, col) is at
        /// row*4+col. Null or any length other than 16 counts as non-identity, and each element may
        /// differ by at most 1e-9.
        /// </summary>
        private static bool IsIdentityTransform(IReadOnlyList<double> transform)
        {
            if (transform == null || transform.Count != 16) return false;
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                {
                    double expected = row == col ? 1d : 0d;
                    if (Math.Abs(transform[row * 4 + col] - expected) > 1e-9d) return false;
                }
            return true;
        }

        /// <summary>
        /// Wraps all geometry sharing one placement in a new group that carries the affine
        /// transform and reversal flag, then attaches it to the assembly.
        /// </summary>
        private static void AddGeometryPlacementGroup(IntPtr assemblyGroup, NativeGeometryPlacement placement)
        {
            IntPtr placementGroup = NativeNwcInterop.LiNwcGroupCreate();
            if (placementGroup == IntPtr.Zero) throw new InvalidOperationException("Autodesk NWCreate could not create a geometry instance group.");

            try
            {
                NativeNwcInterop.LiNwcNodeSetName(placementGroup, string.Format(
                    "Geometry Placement {0}", placement.FirstFragmentNumber));
                // Non-identity placements are kept as normal structural groups that own their transform.
                NativeNwcInterop.LiNwcNodeSetEnableAutoMerge(placementGroup, false);

                IntPtr transform = NativeNwcInterop.LiNwcTransformCreateAffine(placement.Transform, placement.Reverses);
                if (transform == IntPtr.Zero) throw new InvalidOperationException("Autodesk NWCreate could not create a geometry transform.");
                // The transform handle is released after being added, and also when adding throws.
                try { NativeNwcInterop.LiNwcNodeAddAttribute(placementGroup, transform); }
                finally { NativeNwcInterop.LiNwcTransformDestroy(transform); }

                foreach (IntPtr geometryNode in placement.GeometryNodes)
                    NativeNwcInterop.LiNwcGroupAddNode(placementGroup, geometryNode);

                NativeNwcInterop.LiNwcGroupAddNode(assemblyGroup, placementGroup);
            }
            finally
            {
                // The local group handle is released on every path; placement groups are not
                // cached.
                NativeNwcInterop.LiNwcGroupDestroy(placementGroup);
            }
        }

        /// <summary>
        /// Adds an affine transform attribute to the node and releases the temporary transform
        /// handle either way.
        /// </summary>
        private static void AddNodeTransform(IntPtr node, double[] transformMatrix, bool reverses)
        {
            IntPtr transform = NativeNwcInterop.LiNwcTransformCreateAffine(transformMatrix, reverses);
            if (transform == IntPtr.Zero) throw new InvalidOperationException("Autodesk NWCreate could not create an item placement transform.");
            try { NativeNwcInterop.LiNwcNodeAddAttribute(node, transform); }
            finally { NativeNwcInterop.LiNwcTransformDestroy(transform); }
        }

        /// <summary>
        /// Nothing is added unless colors or transparency are exported. With only transparency on,
        /// the color is white (1, 1, 1).
        /// </summary>
        private void AddMaterial(IntPtr itemGroup, SubmeshWithProperties metadata)
        {
            if (!options.ExportColors && !options.ExportTransparency) return;

            double red = options.ExportColors ? Clamp01(metadata.ColorR) : 1d;
            double green = options.ExportColors ? Clamp01(metadata.ColorG) : 1d;
            double blue = options.ExportColors ? Clamp01(metadata.ColorB) : 1d;

            IntPtr material = NativeNwcInterop.LiNwcMaterialCreate();
            if (material == IntPtr.Zero) throw CreateNativeException("creating a material");
            try
            {
                NativeNwcInterop.LiNwcMaterialSetDiffuseColor(material, red, green, blue);
                // Ambient is a quarter of diffuse, so diffuse (0.8, 0.4, 0) gives ambient (0.2,
                // 0.1, 0).
                NativeNwcInterop.LiNwcMaterialSetAmbientColor(material, red * 0.25d, green * 0.25d, blue * 0.25d);
                if (options.ExportTransparency)
                    NativeNwcInterop.LiNwcMaterialSetTransparency(material, Clamp01(metadata.Transparency));
                NativeNwcInterop.LiNwcNodeAddAttribute(itemGroup, material);
            }
            finally
            {
                NativeNwcInterop.LiNwcMaterialDestroy(material);
            }
        }

        /// <summary>
        /// Adds one property category to the item group, built from the flattened property list; no
        /// category is added when properties are off, absent or flatten to nothing.
        /// </summary>
        private void AddProperties(IntPtr itemGroup, SubmeshWithProperties metadata)
        {
            if (!options.ExportProperties || metadata.NavisProperties == null) return;

            List<KeyValuePair<string, string>> flatProperties = IFCPropertyAttacher.FlattenProperties(metadata.NavisProperties);
            if (flatProperties.Count == 0) return;

            IntPtr attribute = NativeNwcInterop.LiNwcPropertyAttributeCreate();
            if (attribute == IntPtr.Zero) throw CreateNativeException("creating the TELMEREN Data Properties category");
            try
            {
                NativeNwcInterop.LiNwcAttributeSetName(attribute, "TELMEREN Data Properties");
                NativeNwcInterop.LiNwcAttributeSetClassName(attribute, "TELMEREN Data Properties", "c8_data_properties");

                for (int index = 0; index < flatProperties.Count; index++)
                {
                    IntPtr data = NativeNwcInterop.LiNwcDataCreate();
                    if (data == IntPtr.Zero) throw CreateNativeException("creating a property value");
                    try
                    {
                        KeyValuePair<string, string> property = flatProperties[index];
                        // Null values are stored as empty strings so every flattened key still
                        // appears.
                        NativeNwcInterop.LiNwcDataSetWideString(data, property.Value ?? string.Empty);
                        // Internal names follow list position, starting at 1, so the third
                        // property gets "c8_property_3".
                        NativeNwcInterop.LiNwcPropertyAttributeAddProperty(attribute, property.Key, string.Format("c8_property_{0}", index + 1), data);
                    }
                    finally
                    {
                        NativeNwcInterop.LiNwcDataDestroy(data);
                    }
                }

                NativeNwcInterop.LiNwcNodeAddAttribute(itemGroup, attribute);
            }
            finally
            {
                NativeNwcInterop.LiNwcPropertyAttributeDestroy(attribute);
            }
        }

        /// <summary>
        /// Releases the scene, then the root, then cached assemblies, ancestor groups and geometry,
        /// ignoring native errors so one failure does not stop the rest. Every handle is zeroed or
        /// cleared, so calling it twice is harmless.
        /// </summary>
        private void DestroyActiveScene()
        {
            if (scene != IntPtr.Zero)
            {
                try { NativeNwcInterop.LiNwcSceneDestroy(scene); } catch { }
                scene = IntPtr.Zero;
            }

            if (rootGroup != IntPtr.Zero)
            {
                try { NativeNwcInterop.LiNwcGroupDestroy(rootGroup); } catch { }
                rootGroup = IntPtr.Zero;
            }

            foreach (NativeAssemblyEntry assembly in assemblyByKey.Values)
                try { NativeNwcInterop.LiNwcGroupDestroy(assembly.Group); } catch { }
            assemblyByKey.Clear();

            foreach (IntPtr group in hierarchyByKey.Values)
                try { NativeNwcInterop.LiNwcGroupDestroy(group); } catch { }
            hierarchyByKey.Clear();

            foreach (IntPtr geometry in geometryByKey.Values)
                try { NativeNwcInterop.LiNwcGeometryDestroy(geometry); } catch { }
            geometryByKey.Clear();
            activeItemCount = 0;
            activePlacedTriangles = 0L;
            activeUniqueTriangles = 0L;
            storedGeometryReferences = 0L;
            storedPlacementGroups = 0L;
            directIdentityGeometryReferences = 0L;
        }

        /// <summary>
        /// The requested NWC path wins; otherwise the model is written to the working directory as
        /// baseName plus ".nwc".
        /// </summary>
        private string GetNwcOutputPath()
        {
            if (!string.IsNullOrWhiteSpace(nwcOutputPath)) return nwcOutputPath;
            return Path.Combine(temporaryDirectory, baseName + ".nwc");
        }

        /// <summary>
        /// Falls back to the last '/' segment of the tree path, then to a fixed label.
        /// </summary>
        private static string GetItemName(SubmeshWithProperties metadata)
        {
            if (!string.IsNullOrWhiteSpace(metadata.ItemName)) return metadata.ItemName;
            if (!string.IsNullOrWhiteSpace(metadata.TreePath)) return metadata.TreePath.Split(new[] { '/' }).LastOrDefault() ?? "Exported Item";
            return "Exported Item";
        }

        /// <summary>
        /// Null gives an empty array; segments are trimmed and blanks dropped, so " A / /B " gives
        /// ["A", "B"].
        /// </summary>
        private static string[] SplitTreePath(string path)
        {
            return (path ?? string.Empty)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// Returns a unit vector, such as (0, 0, 5) becoming (0, 0, 1). A copy of the fallback is
        /// returned for a null input, a length other than three, or a zero, NaN or infinite length.
        /// </summary>
        private static double[] NormalizeDirection(IReadOnlyList<double> direction, double[] fallback)
        {
            if (direction == null || direction.Count != 3) return (double[])fallback.Clone();

            double x = direction[0], y = direction[1], z = direction[2];
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-12) return (double[])fallback.Clone();

            return new[] { x / length, y / length, z / length };
        }

        /// <summary>
        /// Up (0, 0, 1) gives front (0, 1, 0); up (0, 1, 0) gives front (0, 0, -1).
        /// </summary>
        private static double[] BuildDefaultFront(IReadOnlyList<double> up)
        {
            return Math.Abs(up[2]) > .9 ? new[] { 0d, 1d, 0d } : new[] { 0d, 0d, -1d };
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (value < 0d) return 0d;
            if (value > 1d) return 1d;
            return value;
        }

        /// <summary>
        /// Adds the runtime's latest native messages to the text when there are any.
        /// </summary>
        private static InvalidOperationException CreateNativeException(string operation)
        {
            string nativeError = NativeNwcRuntime.GetLastNativeMessages();
            return new InvalidOperationException(string.IsNullOrWhiteSpace(nativeError)
                ? "Autodesk NWCreate failed while " + operation + "."
                : "Autodesk NWCreate failed while " + operation + ". " + nativeError);
        }

        /// <summary>
        /// Root of the working area used for this export's temporary folders; the recent-file
        /// cleaner is given this root, not the single working directory.
        /// </summary>
        private static string GetTemporaryRoot()
        {
            return LocalDataPaths.GetWorkingDirectory("NativeNwc");
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch { }
        }

        /// <summary>
        /// Both completion and disposal close the exporter, so a second Complete after success also
        /// throws.
        /// </summary>
        private void ThrowIfClosed()
        {
            if (disposed || completed) throw new InvalidOperationException("The native NWC export has already been completed or disposed.");
        }
    }
}
