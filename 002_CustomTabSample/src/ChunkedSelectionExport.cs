/*
 * Splits one long selection export into numbered IFC checkpoint files and, when an NWC or NWD is
 * requested, converts groups of checkpoints into NWC or NWD batch files. Callers feed items
 * through Append, call Complete once, then Dispose. Append opens a streaming IFC session from the
 * exporter only when needed, and closes it as a checkpoint when an item or triangle limit is hit.
 * Closed checkpoints wait in a queue until they hold at least 10,000 items, and the whole queue
 * then becomes one batch. Complete flushes whatever remains and merges the NWD batches into the
 * requested NWD. After success it removes the temporary files and the Navisworks recent-file
 * entries under the chunk working root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Navisworks.Api;

namespace CustomTabSample
{
    /// <summary>
    /// Writes a selected-item export into bounded native files. Each generation batch receives up to
    /// 10,000 tessellated items. A 2,000,000-triangle IFC safety limit commits large models before
    /// they become one monolithic geometry file.
    /// </summary>
    internal sealed class ChunkedSelectionExport : IDisposable
    {
        // IFC chunks are committed by item or triangle count; NWC batches follow the requested item count.
        private const int ItemsPerExportBatch = 10000;
        /// <summary>
        /// Example: if every item has 500 triangles, this limit is reached after 4,000 items. Each
        /// checkpoint then holds 4,000 items, and the third one lifts the queued count to 12,000,
        /// which triggers one batch of three checkpoints.
        /// </summary>
        private const int TrianglesPerIfcCheckpoint = 2000000;

        private readonly NavisToIFCExporter _exporter;
        private readonly ExportOptions _options;
        private readonly string _baseName;
        private readonly string _ifcOutputPath;
        private readonly string _nwcOutputPath;
        private readonly string _nwdOutputPath;
        private readonly string _temporaryDirectory;
        private readonly Action<string> _log;
        private readonly Action<string, string> _reportStage;
        /// <summary>
        /// Checkpoint paths kept as the user's IFC output; this list is filled only when an IFC
        /// output path was given.
        /// </summary>
        private readonly List<string> _ifcChunkPaths = new List<string>();
        /// <summary>
        /// Finished batch files. NWD batches are later merged by Complete and then deleted. NWC
        /// batches are deleted after success only when no NWC output path was given, because only
        /// then do they sit in the temporary directory.
        /// </summary>
        private readonly List<string> _nwcChunkPaths = new List<string>();
        private readonly List<string> _nwdChunkPaths = new List<string>();
        /// <summary>
        /// Saved checkpoints not yet converted; _pendingIfcItemCount holds the sum of their item
        /// counts.
        /// </summary>
        private readonly List<string> _pendingIfcPaths = new List<string>();
        /// <summary>
        /// Open streaming session for the active checkpoint. It is null between checkpoints, which
        /// tells EnsureActiveChunk to start a new one.
        /// </summary>
        private NavisToIFCExporter.StreamingIfcExportSession _session;
        private string _activeIfcPath;
        private int _activeItemCount;
        private int _activeTriangleCount;
        /// <summary>
        /// Items in checkpoints that were saved successfully; ExportedItemCount adds the active
        /// checkpoint's items to this.
        /// </summary>
        private int _completedItemCount;
        private int _chunkNumber;
        private int _nwcBatchNumber;
        private int _pendingIfcItemCount;
        /// <summary>
        /// Set by Complete; it blocks further Append and Complete calls and lets Dispose delete the
        /// temporary directory.
        /// </summary>
        private bool _completed;
        private bool _disposed;

        public int ExportedItemCount { get; private set; }
        public int ChunkCount => _chunkNumber;
        public IReadOnlyList<string> IfcChunkPaths => _ifcChunkPaths;
        public IReadOnlyList<string> NwcChunkPaths => _nwcChunkPaths;
        public IReadOnlyList<string> NwdChunkPaths => _nwdChunkPaths;

        public ChunkedSelectionExport(
            NavisToIFCExporter exporter,
            ExportOptions options,
            string baseName,
            string ifcOutputPath,
            string nwcOutputPath,
            string nwdOutputPath,
            Action<string> log,
            Action<string, string> reportStage)
        {
            _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // A blank base name falls back to a fixed stem used in temporary file names.
            _baseName = string.IsNullOrWhiteSpace(baseName) ? "NavisExport" : baseName;
            _ifcOutputPath = ifcOutputPath;
            _nwcOutputPath = nwcOutputPath;
            _nwdOutputPath = nwdOutputPath;
            _log = log;
            _reportStage = reportStage;
            // The working directory is created at construction, before any item arrives, and it
            // receives every temporary checkpoint and batch.
            _temporaryDirectory = LocalDataPaths.CreateWorkingDirectory("Chunks");
        }

        public void Append(SubmeshWithProperties submesh)
        {
            ThrowIfClosed();
            // Items with no mesh or no triangles are skipped and count toward neither limit, so
            // appending only empty items never opens a checkpoint.
            if (submesh?.Mesh == null || submesh.Mesh.TriangleCount == 0)
                return;

            EnsureActiveChunk();
            _session.Append(submesh);
            _activeItemCount++;
            _activeTriangleCount += submesh.Mesh.TriangleCount;
            // The running total includes the open checkpoint, so it grows on each Append and not
            // only when a checkpoint is saved.
            ExportedItemCount = _completedItemCount + _activeItemCount;

            // The active IFC geometry chunk is committed when either the item target or the triangle
            // safety limit is reached, so no single multi-GB IFC is created.
            if (_activeItemCount >= ItemsPerExportBatch || _activeTriangleCount >= TrianglesPerIfcCheckpoint)
                FinalizeActiveChunk();
        }

        public void Complete()
        {
            ThrowIfClosed();
            // The partial checkpoint is saved first so that its items join the queue. The queued
            // batch is then converted even when it holds fewer than 10,000 items.
            FinalizeActiveChunk();
            FinalizePendingOutputBatch();

            if (!string.IsNullOrWhiteSpace(_nwdOutputPath))
            {
                // An NWD request that produced no batch, for instance because every appended item
                // was empty, fails here instead of producing an empty NWD.
                if (_nwdChunkPaths.Count == 0)
                    throw new InvalidOperationException("No NWD batches were created for the requested NWD export.");

                _reportStage?.Invoke(
                    "Finalizing NWD...",
                    $"Combining {_nwdChunkPaths.Count:N0} temporary NWD batches into the final NWD...");
                _log?.Invoke($"ChunkedSelectionExport: combining {_nwdChunkPaths.Count} NWD batches into '{_nwdOutputPath}'.");
                // The inputs are the NWD batch files written by FinalizePendingOutputBatch.
                IfcBatchConverter.CombineNwcFilesToNwd(_nwdChunkPaths, _nwdOutputPath, _log);
            }

            // Final user-facing artifacts are left in place; temporary entries are removed from the
            // Navisworks recent-file list.
            _completed = true;
            // _completed is set before cleanup, so Dispose still treats the export as finished and
            // removes the temporary directory even if a cleanup step throws.
            CleanupTemporaryPublishedChunksAfterSuccess();
            NavisworksRecentFileCleaner.RemoveTemporaryEntries(GetTemporaryChunkRoot(), _log);
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
                return;

            _disposed = true;
            // An open checkpoint left by an abandoned export is disposed here without being saved,
            // because only the session's Complete writes the IFC.
            _session?.Dispose();
            _session = null;

            if (_completed)
            {
                NavisworksRecentFileCleaner.RemoveTemporaryEntries(GetTemporaryChunkRoot(), _log);
                TryDeleteDirectory(_temporaryDirectory);
            }
            // A failed or abandoned export retains its leaf directories for diagnosis.
        }

        private void EnsureActiveChunk()
        {
            if (_session != null)
                return;

            // Checkpoint numbers start at 1 and rise across the whole export. They feed the D4
            // file suffix, so checkpoint 3 becomes part 0003.
            _chunkNumber++;
            _activeItemCount = 0;
            _activeTriangleCount = 0;
            _activeIfcPath = GetIfcChunkPath(_chunkNumber);
            _session = _exporter.BeginStreamingExport(_activeIfcPath, _options);
            _log?.Invoke(
                $"ChunkedSelectionExport: started IFC geometry checkpoint {_chunkNumber}; " +
                $"item target={ItemsPerExportBatch:N0}, triangle safety limit={TrianglesPerIfcCheckpoint:N0}; path='{_activeIfcPath}'.");
        }

        private void FinalizeActiveChunk()
        {
            if (_session == null || string.IsNullOrWhiteSpace(_activeIfcPath))
                return;

            // The session and its counters are detached before saving. If the save throws, no
            // half-closed session remains, a later Append starts a fresh checkpoint, and the
            // failed checkpoint's items never reach the completed count.
            var chunk = _session;
            string chunkPath = _activeIfcPath;
            int chunkNumber = _chunkNumber;
            int chunkItemCount = _activeItemCount;
            int chunkTriangleCount = _activeTriangleCount;
            _session = null;
            _activeIfcPath = null;
            _activeItemCount = 0;
            _activeTriangleCount = 0;

            _reportStage?.Invoke(
                "Saving geometry checkpoint...",
                $"Saving checkpoint {chunkNumber:N0}: {chunkItemCount:N0} items, {chunkTriangleCount:N0} triangles. " +
                $"NWC conversion waits for {ItemsPerExportBatch:N0} items...");
            _log?.Invoke(
                $"ChunkedSelectionExport: saving IFC geometry checkpoint {chunkNumber}; " +
                $"items={chunkItemCount}, triangles={chunkTriangleCount}. NWC conversion remains queued until {ItemsPerExportBatch:N0} items.");
            try
            {
                chunk.Complete();
            }
            finally
            {
                chunk.Dispose();
            }

            // Reached only after a successful save.
            _completedItemCount += chunkItemCount;
            ExportedItemCount = _completedItemCount;

            if (!string.IsNullOrWhiteSpace(_ifcOutputPath))
                _ifcChunkPaths.Add(chunkPath);

            // Checkpoints are queued only when an NWC or NWD is wanted. Once the queued items
            // reach 10,000, the whole queue is converted as one batch.
            if (NeedsNwcChunks)
            {
                _pendingIfcPaths.Add(chunkPath);
                _pendingIfcItemCount += chunkItemCount;
                if (_pendingIfcItemCount >= ItemsPerExportBatch)
                    FinalizePendingOutputBatch();
            }
            else if (string.IsNullOrWhiteSpace(_ifcOutputPath))
            {
                // With no conversion and no IFC output requested, the saved checkpoint has no
                // further use.
                TryDeleteFile(chunkPath, "temporary IFC chunk");
            }
            // When an IFC is also requested, the checkpoint remains the user-facing IFC output.
            // Temporary NWC batch inputs are deleted after each successful batch conversion.
        }

        /// <summary>
        /// True when either an NWC or an NWD path was given.
        /// </summary>
        private bool NeedsNwcChunks =>
            !string.IsNullOrWhiteSpace(_nwcOutputPath) || !string.IsNullOrWhiteSpace(_nwdOutputPath);

        private void FinalizePendingOutputBatch()
        {
            // Complete calls this even when nothing is queued; an empty queue creates no batch and
            // uses up no batch number.
            if (_pendingIfcPaths.Count == 0)
                return;

            _nwcBatchNumber++;
            int batchNumber = _nwcBatchNumber;
            int batchItemCount = _pendingIfcItemCount;
            // The queue is copied and cleared before conversion, so the conversion works on a
            // fixed list.
            var batchPaths = new List<string>(_pendingIfcPaths);
            _pendingIfcPaths.Clear();
            _pendingIfcItemCount = 0;

            try
            {
                // An NWD request takes precedence. When an NWD path is set, each batch is written
                // as a temporary NWD and no NWC batch is made, even if an NWC path is also set.
                if (!string.IsNullOrWhiteSpace(_nwdOutputPath))
                {
                    string batchNwd = GetNwdChunkPath(batchNumber);
                    _reportStage?.Invoke(
                        "Publishing NWD batch...",
                        $"Publishing NWD batch {batchNumber:N0}: {batchItemCount:N0} items from {batchPaths.Count:N0} geometry checkpoints...");
                    _log?.Invoke(
                        $"ChunkedSelectionExport: publishing NWD batch {batchNumber}; items={batchItemCount}, " +
                        $"IFC checkpoints={batchPaths.Count}, target='{batchNwd}'.");
                    IfcBatchConverter.CombineIfcFilesToNwd(batchPaths, batchNwd, _log);
                    _nwdChunkPaths.Add(batchNwd);
                }
                else
                {
                    string batchNwc = GetNwcChunkPath(batchNumber);
                    _reportStage?.Invoke(
                        "Creating NWC batch...",
                        $"Creating NWC batch {batchNumber:N0}: {batchItemCount:N0} items from {batchPaths.Count:N0} geometry checkpoints...");
                    IfcBatchConverter.CombineIfcFilesToNwc(batchPaths, batchNwc, _log);
                    _nwcChunkPaths.Add(batchNwc);
                }
            }
            catch
            {
                // On failure the queue, its item count and the batch number are restored, so a
                // retry converts the same checkpoints under the same number and path. The
                // exception still propagates.
                _pendingIfcPaths.AddRange(batchPaths);
                _pendingIfcItemCount = batchItemCount;
                _nwcBatchNumber--;
                throw;
            }
            finally
            {
                // Navisworks records the converted paths in its recent-file list while converting.
                NavisworksRecentFileCleaner.RemoveTemporaryEntries(GetTemporaryChunkRoot(), _log);
            }

            // Checkpoints that are also the user's IFC output are kept. Otherwise they are deleted
            // after a successful conversion, and a failed delete is only logged.
            if (string.IsNullOrWhiteSpace(_ifcOutputPath))
            {
                foreach (string batchPath in batchPaths)
                    TryDeleteFile(batchPath, "temporary IFC checkpoint");
            }
        }

        /// <summary>
        /// Checkpoints are placed beside the requested IFC when one is given, and otherwise in the
        /// temporary directory under the base name.
        /// </summary>
        private string GetIfcChunkPath(int chunkNumber)
        {
            if (!string.IsNullOrWhiteSpace(_ifcOutputPath))
                return GetChunkOutputPath(_ifcOutputPath, chunkNumber, "ifcpart");

            return Path.Combine(_temporaryDirectory, $"{_baseName}_ifcpart{chunkNumber:D4}.ifc");
        }

        private string GetNwcChunkPath(int batchNumber)
        {
            if (!string.IsNullOrWhiteSpace(_nwcOutputPath))
                return GetChunkOutputPath(_nwcOutputPath, batchNumber, "nwcpart");

            return Path.Combine(_temporaryDirectory, $"{_baseName}_nwcpart{batchNumber:D4}.nwc");
        }

        /// <summary>
        /// NWD batches are always temporary, because Complete merges them into the requested NWD.
        /// </summary>
        private string GetNwdChunkPath(int batchNumber)
        {
            return Path.Combine(_temporaryDirectory, $"{_baseName}_nwdbatch{batchNumber:D4}.nwd");
        }

        /// <summary>
        /// Example: a requested path out\model.nwc with batch 12 and label nwcpart gives
        /// out\model_nwcpart0012.nwc. The target folder is created if it is missing.
        /// </summary>
        private static string GetChunkOutputPath(string requestedOutputPath, int chunkNumber, string partLabel)
        {
            string directory = Path.GetDirectoryName(requestedOutputPath) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(requestedOutputPath);
            string extension = Path.GetExtension(requestedOutputPath);
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, $"{stem}_{partLabel}{chunkNumber:D4}{extension}");
        }

        private void CleanupTemporaryPublishedChunksAfterSuccess()
        {
            // Remove the internal batches after the complete request succeeds.
            if (string.IsNullOrWhiteSpace(_nwcOutputPath))
            {
                // NWC batches are in the temporary directory only when no NWC output was
                // requested. Otherwise they are the user's output and are kept.
                foreach (string path in _nwcChunkPaths)
                    TryDeleteFile(path, "temporary NWC chunk");
                _nwcChunkPaths.Clear();
            }

            // NWD batches are no longer needed once they have been merged into the final NWD.
            foreach (string path in _nwdChunkPaths)
                TryDeleteFile(path, "temporary NWD batch");
            _nwdChunkPaths.Clear();
        }

        /// <summary>
        /// Deletion failures are logged rather than thrown, so cleanup does not abort a finished
        /// export.
        /// </summary>
        private void TryDeleteFile(string path, string label)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"ChunkedSelectionExport: could not delete {label} '{path}': {ex.Message}");
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
                // A failed temporary-directory delete is non-fatal and remains diagnostic evidence.
            }
        }

        /// <summary>
        /// Recent-file entries under this chunk working root are the ones treated as temporary and
        /// removed.
        /// </summary>
        private static string GetTemporaryChunkRoot()
        {
            return LocalDataPaths.GetWorkingDirectory("Chunks");
        }

        /// <summary>
        /// Append and Complete call this, so either one throws after Complete or Dispose.
        /// </summary>
        private void ThrowIfClosed()
        {
            if (_disposed || _completed)
                throw new InvalidOperationException("The chunked selection export has already been completed or disposed.");
        }
    }
}
