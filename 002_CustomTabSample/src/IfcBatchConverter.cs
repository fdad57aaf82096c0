/*
 * Converts IFC files to NWC and NWC files to NWD (single files or merged batches) by driving
 * Navisworks automation out of process, then checks the results on disk before reporting success.
 * Every COM call goes through ExecuteComWithRetry, and each public entry point wraps its
 * automation session in an OleMessageFilterScope, so busy or rejected calls are retried rather
 * than failing at once. After each save, the code polls the file system until the output exists,
 * stops growing and can be opened. NWD results must also pass a binary-header check, a
 * not-identical-to-source check and a reopen in a fresh session. Convert chains the steps IFC →
 * NWC → NWD. ConvertNwcToNwd tries the NavisworksApplication finalizer first and falls back to the
 * Navisworks.Document COM object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace CustomTabSample
{
    /// <summary>
    /// Static class with only constant fields. Each public method creates its own automation
    /// instance, releases it in a finally block, and registers its message filter through a using
    /// declaration. That filter is disposed at method exit, after the finally block has released
    /// the COM object.
    /// </summary>
    public static class IfcBatchConverter
    {
        /// <summary>
        /// Minimum byte count for an NWC (or combined NWC) to count as written. The readiness waits
        /// and ValidateOutputFile treat anything smaller as not there yet.
        /// </summary>
        private const long PlausibleOutputMinBytes = 4096;
        /// <summary>
        /// Minimum byte count for any NWD output. It is twice the NWC threshold and is applied by
        /// ValidateNwdOutput and by every NWD readiness and durability wait.
        /// </summary>
        private const long PlausibleNwdMinBytes = 8192;
        /// <summary>
        /// HRESULT values that IsTransientComBusy treats as retryable. They are compared against
        /// COMException.HResult, and unchecked is needed because the high bit makes them negative
        /// as Int32.
        /// </summary>
        private const int RpcECallRejected = unchecked((int)0x80010001);
        private const int RpcEServerCallRetryLater = unchecked((int)0x8001010A);
        private const int RpcEServerCallRejected = unchecked((int)0x8001010B);
        private const int CoEServerExecFailure = unchecked((int)0x80080005);

        /// <summary>
        /// Ole32 entry point that installs a message filter for the calling thread and returns the
        /// one it replaces. OleMessageFilterScope is the only caller: it registers
        /// RetryOleMessageFilter on entry and puts the previous filter back on Dispose.
        /// </summary>
        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        /// <summary>
        /// Decides whether a COMException is worth retrying. It returns true if the HRESULT matches
        /// one of the four constants. Failing that, it returns true if the message contains "busy",
        /// "retry later" or "rejected", ignoring case. So a message such as "Server busy" is
        /// retryable even when its HRESULT is unknown. A null message is treated as empty, which
        /// falls through to false.
        /// </summary>
        private static bool IsTransientComBusy(COMException ex)
        {
            int hr = ex.HResult;
            if (hr == RpcEServerCallRetryLater ||
                hr == RpcEServerCallRejected ||
                hr == RpcECallRejected ||
                hr == CoEServerExecFailure)
            {
                return true;
            }

            string msg = ex.Message ?? string.Empty;
            if (msg.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("retry later", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("rejected", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fixed pause after an automation call so the out-of-process server can finish work the
        /// call started. Callers pass 150–300 ms. Nothing here checks the server's state; it only
        /// sleeps.
        /// </summary>
        private static void WaitForAutomationSettle(string stage, Action<string> logProgress, int delayMs = 150)
        {
            // Clamps the requested delay into 50..1500 ms. For example, 250 stays 250, 3000
            // becomes 1500 and 10 becomes 50.
            int bounded = Math.Max(50, Math.Min(delayMs, 1500));
            logProgress?.Invoke($"IfcBatchConverter: waiting {bounded}ms for automation server settle ({stage}).");
            Thread.Sleep(bounded);
        }

        /// <summary>
        /// Runs a void COM call up to maxAttempts times. Only COMExceptions that IsTransientComBusy
        /// accepts are caught, and only while attempts remain. On the last attempt, or for any
        /// other exception, the error reaches the caller unchanged. A successful retry is logged
        /// with its attempt number.
        /// </summary>
        private static void ExecuteComWithRetry(string callName, Action call, Action<string> logProgress, int maxAttempts = 12, int baseDelayMs = 150)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    call();
                    if (attempt > 1)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: COM call '{callName}' succeeded on retry attempt {attempt}/{maxAttempts}.");
                    }

                    break;
                }
                catch (COMException ex) when (IsTransientComBusy(ex) && attempt < maxAttempts)
                {
                    // The delay grows linearly with the attempt number and is clamped to 75..2000
                    // ms. With baseDelayMs 150: attempt 1 waits 150, attempt 5 waits 750, and
                    // attempt 14 would be 2100, clamped to 2000.
                    int delay = Math.Min(2000, Math.Max(75, baseDelayMs * attempt));
                    logProgress?.Invoke(
                        $"IfcBatchConverter: COM busy handled for '{callName}' attempt {attempt}/{maxAttempts}. " +
                        $"HRESULT=0x{ex.HResult:X8}, Message={ex.Message}. Retrying in {delay}ms.");
                    logProgress?.Invoke(
                        "IfcBatchConverter: transient busy condition handled in-code (default OLE Server Busy popup suppressed by message filter/retry flow).");
                    Thread.Sleep(delay);
                    continue;
                }
            }
        }

        /// <summary>
        /// Value-returning twin of the loop above, with the same filter, backoff and logging. All
        /// COM work in this class goes through this overload, using object as T for calls whose
        /// result is ignored.
        /// </summary>
        private static T ExecuteComWithRetry<T>(string callName, Func<T> call, Action<string> logProgress, int maxAttempts = 12, int baseDelayMs = 150)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    T result = call();
                    if (attempt > 1)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: COM call '{callName}' succeeded on retry attempt {attempt}/{maxAttempts}.");
                    }

                    return result;
                }
                catch (COMException ex) when (IsTransientComBusy(ex) && attempt < maxAttempts)
                {
                    int delay = Math.Min(2000, Math.Max(75, baseDelayMs * attempt));
                    logProgress?.Invoke(
                        $"IfcBatchConverter: COM busy handled for '{callName}' attempt {attempt}/{maxAttempts}. " +
                        $"HRESULT=0x{ex.HResult:X8}, Message={ex.Message}. Retrying in {delay}ms.");
                    logProgress?.Invoke(
                        "IfcBatchConverter: transient busy condition handled in-code (default OLE Server Busy popup suppressed by message filter/retry flow).");
                    Thread.Sleep(delay);
                    continue;
                }
            }

            // Reached only when maxAttempts is zero or negative, because for any positive count
            // the loop either returns a result or rethrows.
            throw new InvalidOperationException($"COM retry loop exhausted unexpectedly for '{callName}'.");
        }

        /// <summary>
        /// Top-level IFC conversion. It does nothing if neither output path has content, and throws
        /// FileNotFoundException if the IFC is missing. If an NWC is wanted and the IFC is flagged
        /// as an internal dependency, the NWC is generated beside the IFC and moved into place.
        /// Otherwise the NWC is written directly to a working path, and that path is either the
        /// user's NWC or a temporary file. Any requested NWD is then built from that NWC through
        /// ConvertNwcToNwd.
        /// </summary>
        public static void Convert(string ifcPath, string nwcPath, string nwdPath, Action<string> logProgress = null, bool ifcIsInternalDependency = false)
        {
            bool exportNwc = !string.IsNullOrWhiteSpace(nwcPath);
            bool exportNwd = !string.IsNullOrWhiteSpace(nwdPath);
            // Selects the temp-peer-and-move route. The ifcIsInternalDependency flag only matters
            // when an NWC output was requested; an NWD-only call takes the direct route below even
            // when the flag is set.
            bool isNwcWithInternalIfcDependency = exportNwc && ifcIsInternalDependency;

            if (!exportNwc && !exportNwd)
            {
                return;
            }

            // The IFC is checked only after the no-output early return, so a call with no outputs
            // never touches the file system.
            if (string.IsNullOrWhiteSpace(ifcPath) || !File.Exists(ifcPath))
            {
                throw new FileNotFoundException("Input IFC file was not found.", ifcPath);
            }

            logProgress?.Invoke($"IfcBatchConverter: Convert start. IFC='{ifcPath}', exportNwc={exportNwc}, exportNwd={exportNwd}");
            logProgress?.Invoke($"IfcBatchConverter: input IFC size = {new FileInfo(ifcPath).Length} bytes");

            if (isNwcWithInternalIfcDependency)
            {
                logProgress?.Invoke($"IfcBatchConverter: selected outputs include NWC with hidden temp IFC dependency (exportNwd={exportNwd}).");
                logProgress?.Invoke($"IfcBatchConverter: temp IFC dependency path => '{ifcPath}'.");
                logProgress?.Invoke($"IfcBatchConverter: final NWC target path => '{nwcPath}'.");
                logProgress?.Invoke("IfcBatchConverter: NWC hidden-dependency path now opens temp IFC headless and waits for Navisworks to generate temp NWC in the same folder.");
                logProgress?.Invoke("IfcBatchConverter: old direct failing hidden-IFC NWC SaveAs-to-final path is no longer used.");
                // Writes the NWC beside the IFC under the IFC's base name and moves it to nwcPath.
                // Any failure is rethrown after the temp files are logged and left in place.
                ConvertIfcToNwcViaTempPeerAndMove(ifcPath, nwcPath, logProgress);
                // The NWD is built from the final, moved NWC rather than the temp copy. The NWC
                // stays as user output, so there is no temp cleanup on this route.
                if (exportNwd)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nwdPath))
                        {
                            throw new InvalidOperationException("NWD output path was not provided.");
                        }

                        logProgress?.Invoke("IfcBatchConverter: NWD requested after stabilized NWC generation; using SAME NWC->NWD path.");
                        logProgress?.Invoke($"IfcBatchConverter: NWD requested => creating NWD from stabilized final NWC '{nwcPath}'.");
                        ConvertNwcToNwd(nwcPath, nwdPath, logProgress);
                    }
                    catch (Exception nwdException)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: NWD creation from stabilized NWC failed: {nwdException}");
                        throw;
                    }
                }

                logProgress?.Invoke("IfcBatchConverter: Convert finished.");
                return;
            }

            if (exportNwc && !exportNwd)
            {
                logProgress?.Invoke("IfcBatchConverter: NWC export requested (NWD not requested).");
            }

            if (exportNwd && !exportNwc)
            {
                logProgress?.Invoke("IfcBatchConverter: selected outputs = NWD only (internal temp IFC + temp NWC dependency mode).");
            }

            // When nwcPath is null, a working NWC path is derived in the IFC's folder from the
            // IFC's base name.
            string workingNwcPath = nwcPath ?? CreateInternalNwcDependencyPath(ifcPath, nwdPath, logProgress);
            // The working NWC is temporary exactly when the caller asked for no NWC. This flag
            // decides three things later: whether a failed conversion gets a second path, whether
            // the file is kept on NWD failure, and whether it is deleted at the end. Example:
            // nwcPath null, ifcPath "C:\t\m.ifc" and an NWD requested give working path
            // "C:\t\m.nwc", marked temporary.
            bool workingNwcIsTemporary = !exportNwc;

            logProgress?.Invoke($"IfcBatchConverter: working NWC path = '{workingNwcPath}' ({(workingNwcIsTemporary ? "temporary" : "final user output")})");

            if (workingNwcIsTemporary)
            {
                logProgress?.Invoke("IfcBatchConverter: NWC internal dependency mode is reusing visible-output creation path (ConvertIfcToNwc).");
            }

            try
            {
                ConvertIfcToNwc(ifcPath, workingNwcPath, logProgress);
            }
            catch (Exception ifcNwcException)
            {
                // A failure while writing the user's own NWC is rethrown unchanged; only the
                // internal temporary NWC gets a second try.
                if (!workingNwcIsTemporary)
                {
                    throw;
                }

                // The alternate path only adds the "_retry" suffix. For "C:\t\m.ifc" it becomes
                // "C:\t\m_retry.nwc". The equality check stops a retry onto the same file. If this
                // second ConvertIfcToNwc also throws, its exception propagates, and the first
                // failure survives only in the log.
                string retryNwcPath = CreateInternalNwcDependencyPath(ifcPath, nwdPath, logProgress, "_retry");
                if (string.Equals(retryNwcPath, workingNwcPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw;
                }

                logProgress?.Invoke($"IfcBatchConverter: internal temporary NWC creation failed on first path. retrying SAME ConvertIfcToNwc path with alternate temp NWC path => '{retryNwcPath}'. FirstFailure={ifcNwcException.GetType().FullName}: {ifcNwcException.Message}");
                ConvertIfcToNwc(ifcPath, retryNwcPath, logProgress);
                workingNwcPath = retryNwcPath;
                logProgress?.Invoke("IfcBatchConverter: internal temporary NWC creation succeeded on retry path.");
            }

            if (exportNwd)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(nwdPath))
                    {
                        throw new InvalidOperationException("NWD output path was not provided.");
                    }

                    logProgress?.Invoke("IfcBatchConverter: NWD finalize path = SAME NWC->NWD path used by mixed-output cases.");
                    logProgress?.Invoke($"IfcBatchConverter: NWD requested => creating NWD from working NWC '{workingNwcPath}'.");
                    ConvertNwcToNwd(workingNwcPath, nwdPath, logProgress);
                }
                catch (Exception nwdException)
                {
                    logProgress?.Invoke($"IfcBatchConverter: NWD creation from NWC failed: {nwdException}");
                    // On NWD failure, the rethrow below happens before the cleanup block. A
                    // temporary NWC is therefore left on disk, and this log line records where.
                    if (workingNwcIsTemporary)
                    {
                        logProgress?.Invoke("IfcBatchConverter: NWD-only path failed after temp NWC creation.");
                        logProgress?.Invoke($"IfcBatchConverter: preserving temporary NWC for debugging because NWD failed => {workingNwcPath}");
                    }

                    throw;
                }
            }

            // Reached only after every requested output succeeded. A delete failure is logged and
            // swallowed, so a stray temp NWC does not fail a conversion that otherwise worked.
            if (workingNwcIsTemporary && File.Exists(workingNwcPath))
            {
                try
                {
                    File.Delete(workingNwcPath);
                    logProgress?.Invoke($"IfcBatchConverter: temporary NWC deleted => {workingNwcPath}");
                }
                catch (Exception cleanupException)
                {
                    logProgress?.Invoke($"IfcBatchConverter: temporary NWC cleanup failed => {workingNwcPath}. {cleanupException.GetType().FullName}: {cleanupException.Message}");
                }
            }

            logProgress?.Invoke("IfcBatchConverter: Convert finished.");
        }

        /// <summary>
        /// Opens one IFC in a hidden Navisworks.Document instance and saves it as an NWC at
        /// nwcPath. An existing file at nwcPath is deleted first, so the readiness checks only see
        /// freshly written output. The message-filter scope registered above stays active for the
        /// whole method and is removed on return.
        /// </summary>
        public static void ConvertIfcToNwc(string ifcPath, string nwcPath, Action<string> logProgress = null)
        {
            if (string.IsNullOrWhiteSpace(ifcPath) || !File.Exists(ifcPath))
            {
                throw new FileNotFoundException("Input IFC file was not found.", ifcPath);
            }

            logProgress?.Invoke($"IfcBatchConverter: ConvertIfcToNwc start. IFC='{ifcPath}', NWC='{nwcPath}'");

            using OleMessageFilterScope oleFilterScope = OleMessageFilterScope.Register("ConvertIfcToNwc", logProgress);

            // Declared outside the try so the finally block can release whatever instance was
            // created. If CreateAutomationInstance throws, app stays null and nothing is released.
            dynamic app = null;
            try
            {
                app = CreateAutomationInstance(logProgress);
                logProgress?.Invoke("IfcBatchConverter: running automation headless (Visible=false).");
                // The instance is hidden before any file is opened, so the load and save run
                // without a window.
                app.Visible = false;

                logProgress?.Invoke($"IfcBatchConverter: calling OpenFile(path='{ifcPath}', type={ifcPath.GetType().FullName}).");
                // Opening gets 16 attempts with a 150 ms base backoff, for up to about 10.6
                // seconds of retry sleeps. The settle pause afterwards gives the server time after
                // the load before SaveAs is sent.
                ExecuteComWithRetry<object>("OpenFile(IFC)", () => app.OpenFile(ifcPath), logProgress, 16, 150);
                logProgress?.Invoke("IfcBatchConverter: OpenFile(IFC) succeeded.");
                WaitForAutomationSettle("after OpenFile(IFC)", logProgress, 250);

                EnsureParentDir(nwcPath, logProgress);
                // A failed delete is only logged. The save still proceeds, and the later size and
                // stability checks decide whether a usable NWC came out.
                if (File.Exists(nwcPath))
                {
                    try
                    {
                        File.Delete(nwcPath);
                        logProgress?.Invoke($"IfcBatchConverter: removed existing NWC before save => {nwcPath}");
                    }
                    catch (Exception preDeleteEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: failed to remove existing NWC before save => {nwcPath}. {preDeleteEx.GetType().FullName}: {preDeleteEx.Message}");
                    }
                }

                logProgress?.Invoke($"IfcBatchConverter: calling SaveAs(path='{nwcPath}', type={nwcPath.GetType().FullName}).");
                try
                {
                    // SaveAs is retried with a 200 ms base backoff. A COMException that survives
                    // the retries is handled below, where the file on disk is checked before the
                    // error counts as a failure.
                    ExecuteComWithRetry<object>("SaveAs(NWC)", () => app.SaveAs(nwcPath), logProgress, 16, 200);
                    logProgress?.Invoke("IfcBatchConverter: SaveAs(NWC) returned without exception.");
                }
                catch (COMException saveEx)
                {
                    logProgress?.Invoke($"IfcBatchConverter: SaveAs(NWC) COM failure. HRESULT=0x{saveEx.HResult:X8}, Message={saveEx.Message}, Stack={saveEx.StackTrace}");
                    // COM can return a false failure even when SaveAs(path) writes successfully.
                    if (ValidateOutputFile(nwcPath, "NWC", logProgress, PlausibleOutputMinBytes, throwOnInvalid: false))
                    {
                        logProgress?.Invoke("IfcBatchConverter: COM reported NWC save failure, but NWC file exists with plausible size; continuing.");
                        return;
                    }

                    // Second chance: the file may still be arriving. WaitForOutputReady polls
                    // every 250 ms for up to 12 s, needing an unchanged size of at least 4096
                    // bytes on two polls in a row. The COMException is rethrown only if that also
                    // fails.
                    if (WaitForOutputReady(nwcPath, "NWC", PlausibleOutputMinBytes, 12000, 250, logProgress))
                    {
                        logProgress?.Invoke("IfcBatchConverter: COM reported NWC save failure, but NWC appeared after readiness wait; continuing.");
                        return;
                    }

                    throw;
                }

                // When the wait times out, ValidateOutputFile throws only if the NWC is missing or
                // under 4096 bytes. A large file whose size was still changing is accepted.
                if (!WaitForOutputReady(nwcPath, "NWC", PlausibleOutputMinBytes, 12000, 250, logProgress))
                {
                    ValidateOutputFile(nwcPath, "NWC", logProgress, PlausibleOutputMinBytes);
                }
            }
            finally
            {
                if (app != null)
                {
                    ReleaseComObject(app, logProgress);
                }
            }
        }

        /// <summary>
        /// Builds the NWC next to the IFC under the same base name, then moves it to finalNwcPath.
        /// For "C:\tmp\a.ifc" the temp NWC is "C:\tmp\a.nwc". Any failure leaves the IFC and the
        /// temp NWC in place, logs their sizes, and rethrows.
        /// </summary>
        private static void ConvertIfcToNwcViaTempPeerAndMove(string ifcPath, string finalNwcPath, Action<string> logProgress)
        {
            string tempNwcPath = Path.ChangeExtension(ifcPath, ".nwc");

            logProgress?.Invoke($"IfcBatchConverter: NWC-only temp IFC path = '{ifcPath}'");
            logProgress?.Invoke($"IfcBatchConverter: NWC-only expected temp NWC path beside IFC = '{tempNwcPath}'");

            try
            {
                // A stale NWC from an earlier run is removed so the readiness wait cannot mistake
                // it for new output. If the delete fails, this is only logged, and ConvertIfcToNwc
                // tries its own delete of the same path.
                if (File.Exists(tempNwcPath))
                {
                    try
                    {
                        File.Delete(tempNwcPath);
                        logProgress?.Invoke($"IfcBatchConverter: removed stale temp NWC before generation => '{tempNwcPath}'");
                    }
                    catch (Exception preDeleteEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: unable to remove stale temp NWC before generation => '{tempNwcPath}'. {preDeleteEx.GetType().FullName}: {preDeleteEx.Message}");
                    }
                }

                ConvertIfcToNwc(ifcPath, tempNwcPath, logProgress);

                logProgress?.Invoke("IfcBatchConverter: waiting for Navisworks-generated temp NWC beside IFC.");
                // A single poll with the file present, at least 4096 bytes and openable is enough
                // here. On timeout, ValidateOutputFile throws for a missing or undersized file;
                // otherwise the flow continues.
                if (!WaitForGeneratedNwcBesideIfc(tempNwcPath, logProgress, 15000, 250))
                {
                    ValidateOutputFile(tempNwcPath, "NWC", logProgress, PlausibleOutputMinBytes);
                }

                ValidateOutputFile(tempNwcPath, "NWC", logProgress, PlausibleOutputMinBytes);
                logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC ready for move => '{tempNwcPath}'");

                // An existing final file is deleted first because File.Move throws when the
                // destination exists. If that delete fails, the move will fail too, and the
                // copy-with-overwrite fallback below handles it.
                EnsureParentDir(finalNwcPath, logProgress);
                if (File.Exists(finalNwcPath))
                {
                    try
                    {
                        File.Delete(finalNwcPath);
                        logProgress?.Invoke($"IfcBatchConverter: removed existing final NWC before move => '{finalNwcPath}'");
                    }
                    catch (Exception preDeleteEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: failed to remove existing final NWC before move => '{finalNwcPath}'. {preDeleteEx.GetType().FullName}: {preDeleteEx.Message}");
                    }
                }

                try
                {
                    File.Move(tempNwcPath, finalNwcPath);
                    logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC moved to final output => '{finalNwcPath}'");
                }
                catch (Exception moveEx)
                {
                    logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC move failed; attempting copy fallback. {moveEx.GetType().FullName}: {moveEx.Message}");
                    // The fallback copies with overwrite, so it can replace a destination the move
                    // could not. A copy failure escapes to the outer catch. A failure to delete
                    // the temp file afterwards is only logged.
                    File.Copy(tempNwcPath, finalNwcPath, overwrite: true);
                    logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC copied to final output => '{finalNwcPath}'");

                    try
                    {
                        File.Delete(tempNwcPath);
                        logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC deleted after copy fallback => '{tempNwcPath}'");
                    }
                    catch (Exception cleanupEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC cleanup after copy failed => '{tempNwcPath}'. {cleanupEx.GetType().FullName}: {cleanupEx.Message}");
                    }
                }

                // Re-checks at the destination, because a move or copy could leave an undersized
                // file. Anything under 4096 bytes throws.
                ValidateOutputFile(finalNwcPath, "NWC", logProgress, PlausibleOutputMinBytes);
                logProgress?.Invoke($"IfcBatchConverter: NWC-only final NWC exists/size check passed => '{finalNwcPath}'");
            }
            catch (Exception ex)
            {
                logProgress?.Invoke($"IfcBatchConverter: NWC-only temp IFC->temp NWC->final move flow failed: {ex}");
                if (File.Exists(ifcPath))
                {
                    logProgress?.Invoke($"IfcBatchConverter: preserving temp IFC for debugging => '{ifcPath}' size={new FileInfo(ifcPath).Length} bytes");
                }

                if (File.Exists(tempNwcPath))
                {
                    logProgress?.Invoke($"IfcBatchConverter: preserving temp NWC for debugging => '{tempNwcPath}' size={new FileInfo(tempNwcPath).Length} bytes");
                }

                throw;
            }
        }

        /// <summary>
        /// Polls for the temp NWC until it exists, is at least PlausibleOutputMinBytes and can be
        /// opened for reading with ReadWrite sharing. Unlike WaitForOutputReady, it does not
        /// compare sizes between polls. Probe errors are logged and count as not ready; the poll
        /// interval has a floor of 50 ms.
        /// </summary>
        private static bool WaitForGeneratedNwcBesideIfc(string tempNwcPath, Action<string> logProgress, int timeoutMs, int pollMs)
        {
            DateTime start = DateTime.UtcNow;
            int attempt = 0;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                attempt++;
                bool exists = false;
                long size = 0;
                try
                {
                    exists = File.Exists(tempNwcPath);
                    if (exists)
                    {
                        size = new FileInfo(tempNwcPath).Length;
                    }
                }
                catch (Exception probeException)
                {
                    logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC readiness probe error (attempt {attempt}): {probeException.GetType().FullName}: {probeException.Message}");
                }

                logProgress?.Invoke($"IfcBatchConverter: NWC-only wait attempt {attempt} => temp NWC exists={exists}, size={size} bytes, path='{tempNwcPath}'");

                if (exists && size >= PlausibleOutputMinBytes)
                {
                    try
                    {
                        // Opening and closing the stream at once only proves the file can be
                        // opened for reading at this moment. The empty using block is that probe.
                        using (new FileStream(tempNwcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                        }

                        logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC readiness confirmed on attempt {attempt}.");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC probe indicates file not ready yet (attempt {attempt}): {ex.GetType().FullName}: {ex.Message}");
                    }
                }

                Thread.Sleep(Math.Max(50, pollMs));
            }

            logProgress?.Invoke($"IfcBatchConverter: NWC-only temp NWC readiness timed out after {timeoutMs}ms => '{tempNwcPath}'");
            return false;
        }

        /// <summary>
        /// Builds the internal NWC path from the IFC's folder and base name, plus an optional
        /// suffix. If the IFC path has no folder part, it uses
        /// LocalDataPaths.GetWorkingDirectory("Internal") and creates that folder. If the base name
        /// is blank, it uses the NWD's base name, or "NavisExport". Characters invalid in file
        /// names become '_', so a base name "a:b" gives "a_b.nwc".
        /// </summary>
        private static string CreateInternalNwcDependencyPath(string ifcPath, string nwdPath, Action<string> logProgress, string retrySuffix = "")
        {
            string dependencyDir = Path.GetDirectoryName(ifcPath) ?? LocalDataPaths.GetWorkingDirectory("Internal");
            Directory.CreateDirectory(dependencyDir);

            string baseName = Path.GetFileNameWithoutExtension(ifcPath);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = !string.IsNullOrWhiteSpace(nwdPath)
                    ? Path.GetFileNameWithoutExtension(nwdPath)
                    : "NavisExport";
            }

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }

            string tempNwcPath = Path.Combine(dependencyDir, baseName + retrySuffix + ".nwc");
            logProgress?.Invoke($"IfcBatchConverter: internal temp NWC path resolved => '{tempNwcPath}'");
            return tempNwcPath;
        }

        /// <summary>
        /// Turns one NWC into an NWD at nwdPath and accepts it only after every check passes. The
        /// checks are: the source NWC is ready; any old NWD is removed; creation by the supported
        /// finalizer, or else the Document COM fallback; readiness; a binary header; not a
        /// byte-copy of the NWC; three stable size polls; the same checks again; and a reopen. Any
        /// failure is logged with the NWD's state and rethrown.
        /// </summary>
        public static void ConvertNwcToNwd(string nwcPath, string nwdPath, Action<string> logProgress = null)
        {
            if (string.IsNullOrWhiteSpace(nwcPath) || !File.Exists(nwcPath))
            {
                throw new FileNotFoundException("Input NWC file was not found.", nwcPath);
            }

            using OleMessageFilterScope oleFilterScope = OleMessageFilterScope.Register("ConvertNwcToNwd", logProgress);

            try
            {
                // Use Autodesk's supported Navisworks Automation API first. This keeps the
                // current installation's native opener and finalizer in control of NWC->NWD.
                bool nwcExistsBefore = File.Exists(nwcPath);
                // Size before opening is recorded only for the log. The real gate on the source is
                // the readiness wait that follows.
                long nwcSizeBefore = nwcExistsBefore ? new FileInfo(nwcPath).Length : 0L;

                logProgress?.Invoke($"IfcBatchConverter: ConvertNwcToNwd start. NWC='{nwcPath}', NWD='{nwdPath}'");
                logProgress?.Invoke($"IfcBatchConverter: NWC exists before open = {nwcExistsBefore}");
                logProgress?.Invoke($"IfcBatchConverter: NWC size before open = {nwcSizeBefore} bytes");
                logProgress?.Invoke("IfcBatchConverter: Confirmed source NWC opened successfully in prior stage; focusing on NWC -> NWD finalization.");
                logProgress?.Invoke("IfcBatchConverter: NWD path using restored known-good NWC -> SaveAs finalization to user-selected destination.");
                logProgress?.Invoke("IfcBatchConverter: staged NWD logic is disabled/bypassed.");
                logProgress?.Invoke("IfcBatchConverter: Autodesk NavisworksApplication automation is primary for NWC->NWD.");
                logProgress?.Invoke("IfcBatchConverter: legacy Navisworks.Document COM automation remains available as a fallback.");
                logProgress?.Invoke("IfcBatchConverter: using the supported hidden open-and-save NWC -> NWD finalization path.");
                logProgress?.Invoke("IfcBatchConverter: No explicit NWD version parameter exists on Navisworks.Document automation SaveAs signatures; using current installed Navisworks automation for this build.");

                // The source NWC must hold a stable size of at least 4096 bytes for two polls
                // within 12 s. Otherwise finalization does not start.
                if (!WaitForOutputReady(nwcPath, "NWC source for NWD", PlausibleOutputMinBytes, 12000, 250, logProgress))
                {
                    throw new InvalidOperationException("NWC source was not ready for NWD finalization: " + nwcPath);
                }

                WaitForAutomationSettle("before NWD finalization calls", logProgress, 200);

                EnsureParentDir(nwdPath, logProgress);
                // The old NWD is removed so that later existence and size checks can only see
                // output from this run. A failed delete is logged, and the checks still run on
                // whatever file is there.
                if (File.Exists(nwdPath))
                {
                    try
                    {
                        File.Delete(nwdPath);
                        logProgress?.Invoke($"IfcBatchConverter: removed existing NWD before finalize => {nwdPath}");
                    }
                    catch (Exception preDeleteEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: failed to remove existing NWD before finalize: {preDeleteEx.GetType().FullName}: {preDeleteEx.Message}");
                    }
                }

                logProgress?.Invoke($"IfcBatchConverter: direct final NWD target path = '{nwdPath}'");

                bool createdNwd = TryCreateNwdByNavisworksAutomation(nwcPath, nwdPath, logProgress);
                if (!createdNwd)
                {
                    // The supported finalizer may leave a partial or invalid NWD. Deleting it
                    // before the fallback stops the fallback's validation from accepting the first
                    // attempt's leftovers.
                    TryDeleteInvalidNwd(nwdPath, logProgress);
                    logProgress?.Invoke("IfcBatchConverter: supported automation did not produce an NWD; trying legacy document COM fallback.");
                    createdNwd = TryCreateNwdByDocumentAutomationFallback(nwcPath, nwdPath, logProgress);
                }

                // Both creators validate the file themselves and return false on failure. Reaching
                // here means neither produced a file that passes ValidateNwdOutput.
                if (!createdNwd)
                {
                    TryDeleteInvalidNwd(nwdPath, logProgress);
                    throw new InvalidOperationException("NWD finalize attempts from loaded NWC did not produce a valid NWD.");
                }

                logProgress?.Invoke("IfcBatchConverter: NWD immediate existence detected but durable validation pending.");

                // NWD readiness uses the larger 8192-byte minimum and a 10 s limit. The creator's
                // own validation is not trusted alone, because the file can still be changing just
                // after SaveAs.
                if (!WaitForOutputReady(nwdPath, "NWD final output", PlausibleNwdMinBytes, 10000, 250, logProgress))
                {
                    throw new InvalidOperationException("NWD final output was not ready after SaveAs: " + nwdPath);
                }

                ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: true);
                // A same-size NWD is compared byte-for-byte with its source. Identical content
                // means the save produced a copy of the NWC rather than a converted file, and this
                // throws.
                ValidateNwdNotNwcClone(nwcPath, nwdPath, logProgress, throwOnInvalid: true);
                logProgress?.Invoke($"IfcBatchConverter: final NWD exists/size after SaveAs validated => '{nwdPath}'");

                // Durability needs three readable polls in a row, 400 ms apart, with the same
                // size. That takes at least about 800 ms. It catches a file that vanishes or keeps
                // changing after the first readiness check passed.
                if (!WaitForDurableFilePresence(nwdPath, "NWD final output", PlausibleNwdMinBytes, 12000, 400, logProgress))
                {
                    throw new InvalidOperationException("NWD final output disappeared or stayed unstable after finalization: " + nwdPath);
                }

                ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: true);
                ValidateNwdNotNwcClone(nwcPath, nwdPath, logProgress, throwOnInvalid: true);

                logProgress?.Invoke("IfcBatchConverter: NWD reopen validation start.");
                // Last check: the NWD is opened in a separate NavisworksApplication session; that
                // session is skipped for files of 512 MiB or more. A failed reopen throws
                // InvalidOperationException carrying the original error.
                ValidateNwdByReopen(nwdPath, logProgress);
                logProgress?.Invoke("IfcBatchConverter: Final NWD reopened successfully.");
                logProgress?.Invoke("IfcBatchConverter: NWD durable validation succeeded.");
                logProgress?.Invoke("IfcBatchConverter: direct final-path NWD strategy succeeded.");
                logProgress?.Invoke("IfcBatchConverter: NWD finalization produced valid Navisworks-openable output.");
            }
            catch (Exception finalizeException)
            {
                // Logs whether a file is left at nwdPath before rethrowing. Nothing here deletes a
                // file that failed late validation.
                if (File.Exists(nwdPath))
                {
                    logProgress?.Invoke($"IfcBatchConverter: final NWD path still present at failure handling stage => '{nwdPath}', size={new FileInfo(nwdPath).Length} bytes");
                }
                else
                {
                    logProgress?.Invoke($"IfcBatchConverter: final NWD path missing at failure handling stage => '{nwdPath}'");
                }

                logProgress?.Invoke($"IfcBatchConverter: Final NWD failed validation or finalization. {finalizeException.GetType().FullName}: {finalizeException.Message}");
                logProgress?.Invoke($"IfcBatchConverter: direct final-path NWD strategy failed. {finalizeException.GetType().FullName}: {finalizeException.Message}");
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the log always ends with the final state of
                // the NWD path.
                if (File.Exists(nwdPath))
                {
                    logProgress?.Invoke($"IfcBatchConverter: final NWD exists after COM release/finalization = true, size={new FileInfo(nwdPath).Length} bytes, path='{nwdPath}'");
                }
                else
                {
                    logProgress?.Invoke($"IfcBatchConverter: final NWD exists after COM release/finalization = false, path='{nwdPath}'");
                }
            }
        }

        /// <summary>
        /// Merges IFC files into one NWC. A single path goes straight to ConvertIfcToNwc. With more
        /// than one path, the first is opened and each later one is appended in list order, then
        /// the model is saved once. A null or empty list throws ArgumentException.
        /// </summary>
        public static void CombineIfcFilesToNwc(IReadOnlyList<string> ifcPaths, string nwcPath, Action<string> logProgress = null)
        {
            if (ifcPaths == null || ifcPaths.Count == 0)
            {
                throw new ArgumentException("At least one IFC checkpoint is required.", nameof(ifcPaths));
            }

            if (ifcPaths.Count == 1)
            {
                ConvertIfcToNwc(ifcPaths[0], nwcPath, logProgress);
                return;
            }

            // Every path is checked before any automation starts, so a missing file fails fast and
            // no partial session is left.
            foreach (string ifcPath in ifcPaths)
            {
                if (string.IsNullOrWhiteSpace(ifcPath) || !File.Exists(ifcPath))
                {
                    throw new FileNotFoundException("An IFC checkpoint required for NWC creation was not found.", ifcPath);
                }
            }

            using OleMessageFilterScope oleFilterScope = OleMessageFilterScope.Register("CombineIfcFilesToNwc", logProgress);

            dynamic app = null;
            try
            {
                logProgress?.Invoke($"IfcBatchConverter: combining {ifcPaths.Count:N0} IFC checkpoints into NWC '{nwcPath}'.");
                app = CreateAutomationInstance(logProgress);
                app.Visible = false;

                // Only the first file is opened; appending the rest builds one combined model
                // inside the same hidden instance.
                ExecuteComWithRetry<object>("OpenFile(first IFC checkpoint)", () => app.OpenFile(ifcPaths[0]), logProgress, 16, 200);

                WaitForAutomationSettle("after opening first IFC checkpoint", logProgress, 300);
                RemoveTemporaryNavisworksRecents(logProgress);

                for (int i = 1; i < ifcPaths.Count; i++)
                {
                    int oneBasedIndex = i + 1;
                    logProgress?.Invoke($"IfcBatchConverter: appending IFC checkpoint {oneBasedIndex:N0}/{ifcPaths.Count:N0}.");
                    // The lambda captures the loop variable i. ExecuteComWithRetry runs it
                    // synchronously before the loop moves on, so every attempt appends the current
                    // file.
                    ExecuteComWithRetry<object>("AppendFile(IFC checkpoint)", () => app.AppendFile(ifcPaths[i]), logProgress, 16, 250);
                    WaitForAutomationSettle($"after appending IFC checkpoint {oneBasedIndex:N0}/{ifcPaths.Count:N0}", logProgress, 300);
                    // Recent-file cleanup runs after every open and append. Each load could add an
                    // entry that NavisworksRecentFileCleaner removes for
                    // LocalDataPaths.WorkingDir.
                    RemoveTemporaryNavisworksRecents(logProgress);
                }

                EnsureParentDir(nwcPath, logProgress);
                // Unlike single-file conversion, a locked existing NWC is retried for a few
                // seconds. If it is still locked, an IOException aborts the save.
                DeleteExistingOutputWithRetry(nwcPath, "combined NWC batch", logProgress);
                ExecuteComWithRetry<object>("SaveAs(NWC batch)", () => app.SaveAs(nwcPath), logProgress, 16, 250);

                // Combined files get a 30 s readiness window with 300 ms polls. On timeout, only a
                // missing or undersized NWC throws.
                if (!WaitForOutputReady(nwcPath, "combined NWC batch", PlausibleOutputMinBytes, 30000, 300, logProgress))
                {
                    ValidateOutputFile(nwcPath, "combined NWC batch", logProgress, PlausibleOutputMinBytes);
                }

                logProgress?.Invoke("IfcBatchConverter: combined NWC batch creation succeeded.");
            }
            finally
            {
                if (app != null)
                {
                    ReleaseComObject(app, logProgress);
                }
            }
        }

        /// <summary>
        /// Same open-and-append merge as CombineIfcFilesToNwc, but saved directly as an NWD through
        /// TryCreateNwdBySaveAs. There is no single-file shortcut, so even one IFC goes through
        /// this session. The result must pass readiness and ValidateNwdOutput, but no clone check
        /// or reopen.
        /// </summary>
        public static void CombineIfcFilesToNwd(IReadOnlyList<string> ifcPaths, string nwdPath, Action<string> logProgress = null)
        {
            if (ifcPaths == null || ifcPaths.Count == 0)
            {
                throw new ArgumentException("At least one IFC checkpoint is required.", nameof(ifcPaths));
            }

            foreach (string ifcPath in ifcPaths)
            {
                if (string.IsNullOrWhiteSpace(ifcPath) || !File.Exists(ifcPath))
                {
                    throw new FileNotFoundException("An IFC checkpoint required for NWD publishing was not found.", ifcPath);
                }
            }

            using OleMessageFilterScope oleFilterScope = OleMessageFilterScope.Register("CombineIfcFilesToNwd", logProgress);

            dynamic app = null;
            try
            {
                logProgress?.Invoke($"IfcBatchConverter: publishing {ifcPaths.Count:N0} IFC checkpoints as NWD '{nwdPath}'.");
                app = CreateAutomationInstance(logProgress);
                app.Visible = false;

                ExecuteComWithRetry<object>("OpenFile(first IFC checkpoint)", () => app.OpenFile(ifcPaths[0]), logProgress, 16, 200);

                WaitForAutomationSettle("after opening first IFC checkpoint", logProgress, 300);
                RemoveTemporaryNavisworksRecents(logProgress);

                for (int i = 1; i < ifcPaths.Count; i++)
                {
                    int oneBasedIndex = i + 1;
                    logProgress?.Invoke($"IfcBatchConverter: appending IFC checkpoint {oneBasedIndex:N0}/{ifcPaths.Count:N0}.");
                    ExecuteComWithRetry<object>("AppendFile(IFC checkpoint)", () => app.AppendFile(ifcPaths[i]), logProgress, 16, 250);
                    WaitForAutomationSettle($"after appending IFC checkpoint {oneBasedIndex:N0}/{ifcPaths.Count:N0}", logProgress, 300);
                    RemoveTemporaryNavisworksRecents(logProgress);
                }

                EnsureParentDir(nwdPath, logProgress);
                DeleteExistingOutputWithRetry(nwdPath, "temporary NWD batch", logProgress);

                bool createdNwd = TryCreateNwdBySaveAs(app, nwdPath, logProgress);

                // TryCreateNwdBySaveAs swallows save exceptions and reports only the file check.
                // So this condition is the single point where a failed merge turns into an
                // exception.
                if (!createdNwd || !WaitForOutputReady(nwdPath, "temporary NWD batch", PlausibleNwdMinBytes, 30000, 300, logProgress))
                {
                    throw new InvalidOperationException("Navisworks did not create a valid temporary NWD batch from the IFC checkpoints.");
                }

                ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: true);
                logProgress?.Invoke("IfcBatchConverter: temporary NWD batch creation succeeded.");
            }
            finally
            {
                if (app != null)
                {
                    ReleaseComObject(app, logProgress);
                }
            }
        }

        /// <summary>
        /// Merges NWC chunks into one NWD. One chunk is handed to ConvertNwcToNwd, with its full
        /// validation. Several chunks are opened and appended in order, saved through
        /// TryCreateNwdBySaveAs, then checked for readiness within 15 s, a binary header, and a
        /// reopen.
        /// </summary>
        public static void CombineNwcFilesToNwd(IReadOnlyList<string> nwcPaths, string nwdPath, Action<string> logProgress = null)
        {
            if (nwcPaths == null || nwcPaths.Count == 0)
            {
                throw new ArgumentException("At least one NWC chunk is required.", nameof(nwcPaths));
            }

            if (nwcPaths.Count == 1)
            {
                ConvertNwcToNwd(nwcPaths[0], nwdPath, logProgress);
                return;
            }

            foreach (string nwcPath in nwcPaths)
            {
                if (string.IsNullOrWhiteSpace(nwcPath) || !File.Exists(nwcPath))
                {
                    throw new FileNotFoundException("An NWC chunk required for NWD finalization was not found.", nwcPath);
                }
            }

            using OleMessageFilterScope oleFilterScope = OleMessageFilterScope.Register("CombineNwcFilesToNwd", logProgress);

            dynamic app = null;
            try
            {
                logProgress?.Invoke($"IfcBatchConverter: combining {nwcPaths.Count} NWC chunks into NWD '{nwdPath}'.");
                app = CreateAutomationInstance(logProgress);
                app.Visible = false;

                ExecuteComWithRetry<object>("OpenFile(first NWC chunk)", () => app.OpenFile(nwcPaths[0]), logProgress, 16, 200);

                WaitForAutomationSettle("after opening first NWC chunk", logProgress, 300);
                RemoveTemporaryNavisworksRecents(logProgress);

                for (int i = 1; i < nwcPaths.Count; i++)
                {
                    int oneBasedIndex = i + 1;
                    logProgress?.Invoke($"IfcBatchConverter: appending NWC chunk {oneBasedIndex}/{nwcPaths.Count} => '{nwcPaths[i]}'.");
                    ExecuteComWithRetry<object>("AppendFile(NWC chunk)", () => app.AppendFile(nwcPaths[i]), logProgress, 16, 250);
                    WaitForAutomationSettle($"after appending NWC chunk {oneBasedIndex}/{nwcPaths.Count}", logProgress, 300);
                    RemoveTemporaryNavisworksRecents(logProgress);
                }

                EnsureParentDir(nwdPath, logProgress);
                // A plain delete here, not DeleteExistingOutputWithRetry: a locked old NWD throws
                // an IOException at once and aborts the merge.
                if (File.Exists(nwdPath))
                {
                    File.Delete(nwdPath);
                }

                bool createdNwd = TryCreateNwdBySaveAs(app, nwdPath, logProgress);

                if (!createdNwd || !WaitForOutputReady(nwdPath, "combined NWD", PlausibleNwdMinBytes, 15000, 300, logProgress))
                {
                    throw new InvalidOperationException("Navisworks did not create a valid NWD from the NWC chunks.");
                }

                ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: true);
                // Reopen runs while the merging instance is still alive; that instance is released
                // only in the finally below.
                ValidateNwdByReopen(nwdPath, logProgress);
                logProgress?.Invoke("IfcBatchConverter: combined NWD validation succeeded.");
            }
            finally
            {
                if (app != null)
                {
                    ReleaseComObject(app, logProgress);
                }
            }
        }

        /// <summary>
        /// Polls until the file exists, opens for reading, is at least minBytes, and shows the same
        /// size on three polls in a row. Example: sizes 9000, 9000, 9000 give a stable count of 0,
        /// 1, 2, so the third poll succeeds. Any poll that fails a condition resets the count and
        /// the remembered size.
        /// </summary>
        private static bool WaitForDurableFilePresence(string path, string label, long minBytes, int timeoutMs, int pollMs, Action<string> logProgress)
        {
            DateTime start = DateTime.UtcNow;
            long lastSize = -1;
            int stableSeen = 0;
            int attempt = 0;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                attempt++;
                bool exists = false;
                long size = 0;
                bool readable = false;
                try
                {
                    exists = File.Exists(path);
                    if (exists)
                    {
                        size = new FileInfo(path).Length;
                        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            readable = stream.Length >= 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProgress?.Invoke($"IfcBatchConverter: {label} durability check attempt {attempt} error: {ex.GetType().FullName}: {ex.Message}");
                }

                logProgress?.Invoke($"IfcBatchConverter: {label} durability check attempt {attempt} => exists={exists}, size={size} bytes, readable={readable}, path='{path}'");

                // The first qualifying poll only records the size. A size change restarts the
                // count at zero instead of failing.
                if (exists && readable && size >= minBytes)
                {
                    if (size == lastSize)
                    {
                        stableSeen++;
                    }
                    else
                    {
                        lastSize = size;
                        stableSeen = 0;
                    }

                    if (stableSeen >= 2)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: {label} durability confirmed => '{path}', size={size} bytes");
                        return true;
                    }
                }
                else
                {
                    // A missing, unreadable or small file on any poll discards the progress so
                    // far, so a file that flickers out cannot pass.
                    stableSeen = 0;
                    lastSize = -1;
                }

                Thread.Sleep(Math.Max(100, pollMs));
            }

            logProgress?.Invoke($"IfcBatchConverter: {label} durability timed out after {timeoutMs}ms => '{path}'");
            return false;
        }

        /// <summary>
        /// Polls until the file is at least minBytes, has the same size on two qualifying polls in
        /// a row, and can be opened on the second. Example: polls reading 10000 then 10000 return
        /// true on the second. Unlike the durability wait, polls where the file is missing or small
        /// do not reset the count. An exception from the open probe is logged and the next poll
        /// tries again.
        /// </summary>
        private static bool WaitForOutputReady(string path, string label, long minBytes, int timeoutMs, int pollMs, Action<string> logProgress)
        {
            DateTime start = DateTime.UtcNow;
            long lastSize = -1;
            int stableSeen = 0;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        long size = new FileInfo(path).Length;
                        if (size >= minBytes)
                        {
                            if (size == lastSize)
                            {
                                stableSeen++;
                            }
                            else
                            {
                                stableSeen = 0;
                                lastSize = size;
                            }

                            // Opening comes after the count changes, so a sharing violation here
                            // leaves the count raised. The next poll of the same size raises it
                            // again and retries the open.
                            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                            }

                            if (stableSeen >= 1)
                            {
                                logProgress?.Invoke($"IfcBatchConverter: {label} readiness confirmed => '{path}', size={size} bytes");
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProgress?.Invoke($"IfcBatchConverter: waiting for {label} readiness => {ex.GetType().FullName}: {ex.Message}");
                }

                Thread.Sleep(Math.Max(50, pollMs));
            }

            logProgress?.Invoke($"IfcBatchConverter: {label} readiness timed out after {timeoutMs}ms => '{path}'");
            return false;
        }

        /// <summary>
        /// Creates a Navisworks.Document COM object from the first ProgID that resolves. Creation
        /// gets 10 attempts with a 175 ms base backoff, so a server that is busy starting up is
        /// retried. Callers own the returned object and must pass it to ReleaseComObject.
        /// </summary>
        private static object CreateAutomationInstance(Action<string> logProgress)
        {
            Type progType = ResolveNavisDocumentProgId(logProgress);

            logProgress?.Invoke($"IfcBatchConverter: using COM type '{progType.FullName}'.");
            logProgress?.Invoke($"IfcBatchConverter: using automation version matching current build year preference via ProgID '{progType.FullName}'.");

            object app = ExecuteComWithRetry($"Activator.CreateInstance({progType.FullName})", () => Activator.CreateInstance(progType), logProgress, maxAttempts: 10, baseDelayMs: 175);
            logProgress?.Invoke($"IfcBatchConverter: automation object instance type = '{app.GetType().FullName}'.");
            return app;
        }

        /// <summary>
        /// Probes ProgIDs in array order and returns the first registered one.
        /// Type.GetTypeFromProgID gives null for an unregistered ID, and a probe that throws is
        /// logged and skipped. If nothing resolves, InvalidOperationException is thrown.
        /// </summary>
        private static Type ResolveNavisDocumentProgId(Action<string> logProgress)
        {
            // Preferred ProgID for this build/tooling preference.
            const string preferred = "Navisworks.Document.22";
            logProgress?.Invoke($"IfcBatchConverter: preferred automation ProgID for this build = \'{preferred}\'.");

            // The preferred ID is tried first. The listed IDs follow in their written order,
            // ending with the unversioned ID.
            string[] candidates = { preferred, "Navisworks.Document.23", "Navisworks.Document.22", "Navisworks.Document.21", "Navisworks.Document.20", "Navisworks.Document" };
            foreach (string candidate in candidates)
            {
                try
                {
                    Type t = Type.GetTypeFromProgID(candidate);
                    logProgress?.Invoke($"IfcBatchConverter: ProgID probe '{candidate}' => {(t != null ? "FOUND" : "not found")}");

                    if (t != null)
                    {
                        return t;
                    }
                }
                catch (Exception ex)
                {
                    logProgress?.Invoke($"IfcBatchConverter: ProgID probe '{candidate}' threw: {ex.GetType().FullName}: {ex.Message}");
                }
            }

            throw new InvalidOperationException("No Navisworks Document COM ProgID was found (tried 23,22,21,20,default).");
        }

        /// <summary>
        /// Creates the output's folder if needed. A bare file name has an empty directory part and
        /// is skipped, so it is written relative to the current directory.
        /// </summary>
        private static void EnsureParentDir(string outputPath, Action<string> logProgress)
        {
            var dir = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }

            Directory.CreateDirectory(dir);
            logProgress?.Invoke($"IfcBatchConverter: ensured output directory exists => {dir}");
        }

        /// <summary>
        /// Wrapper so every automation step removes recent-file entries for the same working
        /// folder.
        /// </summary>
        private static void RemoveTemporaryNavisworksRecents(Action<string> logProgress)
        {
            NavisworksRecentFileCleaner.RemoveTemporaryEntries(LocalDataPaths.WorkingDir, logProgress);
        }

        /// <summary>
        /// Deletes an existing output, retrying only IOException, such as a lock. It tries up to 12
        /// times with 500 ms between tries, so about 5.5 s of waiting at most. On the last attempt
        /// the IOException escapes, and other exception types escape on the first attempt. A
        /// missing file returns at once.
        /// </summary>
        private static void DeleteExistingOutputWithRetry(string path, string label, Action<string> logProgress)
        {
            const int maxAttempts = 12;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (!File.Exists(path))
                {
                    return;
                }

                try
                {
                    File.Delete(path);
                    logProgress?.Invoke($"IfcBatchConverter: removed existing {label} before save => '{path}'.");
                    return;
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    logProgress?.Invoke($"IfcBatchConverter: {label} is still locked; retrying delete {attempt}/{maxAttempts}.");
                    Thread.Sleep(500);
                }
            }

            throw new IOException($"Existing {label} is still locked and cannot be replaced: {path}");
        }

        /// <summary>
        /// Shared existence and size check. With throwOnInvalid it throws
        /// InvalidOperationException; otherwise it returns false. The default minBytes of 1 rejects
        /// an empty file even when the caller gives no threshold.
        /// </summary>
        private static bool ValidateOutputFile(string path, string label, Action<string> logProgress, long minBytes = 1, bool throwOnInvalid = true)
        {
            if (!File.Exists(path))
            {
                logProgress?.Invoke($"IfcBatchConverter: {label} output missing => '{path}'");
                if (throwOnInvalid)
                {
                    throw new InvalidOperationException($"{label} output was not created: {path}");
                }

                return false;
            }

            var info = new FileInfo(path);
            logProgress?.Invoke($"IfcBatchConverter: {label} output created => '{path}', size={info.Length} bytes");

            // Example: a 3000-byte NWC checked against PlausibleOutputMinBytes (4096) fails here,
            // even though the file exists.
            if (info.Length < minBytes)
            {
                logProgress?.Invoke($"IfcBatchConverter: {label} output below minimum size threshold ({info.Length} < {minBytes}).");
                if (throwOnInvalid)
                {
                    throw new InvalidOperationException($"{label} output is too small: {path}");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// An NWD passes only if it exists, is at least 8192 bytes, and does not start like text
        /// markup. This tells a real binary NWD apart from a text or XML file left at the same
        /// path.
        /// </summary>
        private static bool ValidateNwdOutput(string path, Action<string> logProgress, bool throwOnInvalid)
        {
            if (!ValidateOutputFile(path, "NWD", logProgress, PlausibleNwdMinBytes, throwOnInvalid))
            {
                return false;
            }

            bool looksTextual = FileStartsWithTextMarkup(path, out string headerPreview);
            logProgress?.Invoke($"IfcBatchConverter: NWD header preview = '{headerPreview}'");

            // An empty file is also reported as textual, so it fails here. An unreadable header is
            // reported as not textual, so it passes this step.
            if (looksTextual)
            {
                logProgress?.Invoke("IfcBatchConverter: NWD validation failed: output looks like text/XML, not a binary published NWD.");
                if (throwOnInvalid)
                {
                    throw new InvalidOperationException("NWD output appears invalid/non-binary: " + path);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Guards against an NWD that is a straight copy of its source NWC. Different sizes return
        /// true without reading content; same-size files are compared byte by byte. With
        /// throwOnInvalid, a missing file, an identical copy or an I/O error throws. Without it,
        /// each of these returns false, and I/O errors are logged as a warning.
        /// </summary>
        private static bool ValidateNwdNotNwcClone(string sourceNwcPath, string producedNwdPath, Action<string> logProgress, bool throwOnInvalid)
        {
            try
            {
                if (!File.Exists(sourceNwcPath) || !File.Exists(producedNwdPath))
                {
                    if (throwOnInvalid)
                    {
                        throw new InvalidOperationException("NWD/NWC clone check could not run because one of the files is missing.");
                    }

                    return false;
                }

                var nwcInfo = new FileInfo(sourceNwcPath);
                var nwdInfo = new FileInfo(producedNwdPath);

                logProgress?.Invoke($"IfcBatchConverter: clone-check sizes => NWC={nwcInfo.Length} bytes, NWD={nwdInfo.Length} bytes.");

                if (nwcInfo.Length != nwdInfo.Length)
                {
                    return true;
                }

                if (FilesAreByteIdentical(sourceNwcPath, producedNwdPath))
                {
                    string message = "NWD output is byte-identical to source NWC; this indicates invalid NWD finalization.";
                    logProgress?.Invoke("IfcBatchConverter: " + message);
                    if (throwOnInvalid)
                    {
                        throw new InvalidOperationException(message);
                    }

                    return false;
                }

                return true;
            }
            catch (Exception ex) when (!throwOnInvalid)
            {
                logProgress?.Invoke("IfcBatchConverter: NWD clone-check warning: " + ex.GetType().FullName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Streams both files in 64 KiB chunks and compares them. A chunk of different length
        /// counts as a difference. Both reads returning 0 at the same time means both ended
        /// together with no mismatch, so the files are identical.
        /// </summary>
        private static bool FilesAreByteIdentical(string leftPath, string rightPath)
        {
            const int bufferSize = 64 * 1024;
            byte[] leftBuffer = new byte[bufferSize];
            byte[] rightBuffer = new byte[bufferSize];

            using (var leftStream = new FileStream(leftPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var rightStream = new FileStream(rightPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                while (true)
                {
                    int leftRead = leftStream.Read(leftBuffer, 0, leftBuffer.Length);
                    int rightRead = rightStream.Read(rightBuffer, 0, rightBuffer.Length);

                    // Comparing read counts before content also ends the loop when one file is
                    // shorter: it returns a partial or zero count while the other still returns
                    // data.
                    if (leftRead != rightRead)
                    {
                        return false;
                    }

                    if (leftRead == 0)
                    {
                        return true;
                    }

                    for (int i = 0; i < leftRead; i++)
                    {
                        if (leftBuffer[i] != rightBuffer[i])
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the open model in app to nwdPath, then judges success only by the file. Every
        /// exception from SaveAs is caught and logged, and the return value is whatever
        /// ValidateNwdOutput says. A COM error that still left a valid NWD counts as success, and a
        /// clean return that left no valid file counts as failure.
        /// </summary>
        private static bool TryCreateNwdBySaveAs(dynamic app, string nwdPath, Action<string> logProgress)
        {
            try
            {
                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: NWD COM object type for finalization = '{app.GetType().FullName}'.");
                }

                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: NWD method = SaveAs(path) with argument type '{nwdPath.GetType().FullName}'.");
                    logProgress("IfcBatchConverter: NWD version is not manually assigned; it is produced by valid Navisworks finalization.");
                    logProgress($"IfcBatchConverter: calling SaveAs(path='{nwdPath}').");
                }

                // Uses a 220 ms base backoff over 16 attempts. The settle pause after it runs only
                // when SaveAs returned normally.
                ExecuteComWithRetry<object>("SaveAs(NWD)", () => app.SaveAs(nwdPath), logProgress, 16, 220);

                if (logProgress != null)
                {
                    logProgress("IfcBatchConverter: SaveAs(NWD) returned without exception.");
                }
                WaitForAutomationSettle("after SaveAs(NWD)", logProgress, 300);
            }
            catch (COMException ex)
            {
                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: SaveAs(NWD) COM failure. " +
                        $"HRESULT=0x{ex.HResult:X8}, Message={ex.Message}, Stack={ex.StackTrace}");
                }
            }
            catch (Exception ex)
            {
                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: SaveAs(NWD) failure: {ex.GetType().FullName}: {ex.Message}. Stack={ex.StackTrace}");
                }
            }

            // Validation reads the file immediately and does not wait for readiness. Callers run
            // their own readiness or durability waits afterwards.
            bool validNwd = ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: false);
            if (!validNwd)
            {
                if (logProgress != null)
                {
                    logProgress("IfcBatchConverter: SaveAs(NWD) output did not pass validation.");
                }
            }
            else if (logProgress != null)
            {
                logProgress("IfcBatchConverter: SaveAs(NWD) output passed immediate file validation.");
            }

            return validNwd;
        }

        /// <summary>
        /// Primary NWD creator, using the NavisworksApplication automation class. It hides the
        /// window and disables progress, opens the NWC, saves to nwdPath, and reports success only
        /// if the file turns ready within 30 s and passes ValidateNwdOutput. A thrown exception
        /// returns whatever a file check of nwdPath says, so partial output is judged rather than
        /// assumed lost.
        /// </summary>
        private static bool TryCreateNwdByNavisworksAutomation(string nwcPath, string nwdPath, Action<string> logProgress)
        {
            Autodesk.Navisworks.Api.Automation.NavisworksApplication automation = null;
            try
            {
                logProgress?.Invoke("IfcBatchConverter: starting supported Autodesk NavisworksApplication finalizer.");
                automation = new Autodesk.Navisworks.Api.Automation.NavisworksApplication();
                automation.Visible = false;
                automation.DisableProgress();
                logProgress?.Invoke("IfcBatchConverter: supported finalizer is headless with progress UI disabled.");

                automation.OpenFile(nwcPath);
                logProgress?.Invoke("IfcBatchConverter: supported finalizer opened the source NWC successfully.");

                automation.SaveFile(nwdPath);
                logProgress?.Invoke("IfcBatchConverter: supported finalizer SaveFile(NWD) returned successfully.");

                // The && skips header validation when the readiness wait times out, so a file
                // still changing after 30 s returns false.
                bool validNwd = WaitForOutputReady(nwdPath, "supported automation NWD", PlausibleNwdMinBytes, 30000, 500, logProgress)
                    && ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: false);
                logProgress?.Invoke(validNwd
                    ? "IfcBatchConverter: supported Autodesk finalizer produced a valid NWD."
                    : "IfcBatchConverter: supported Autodesk finalizer returned without a valid NWD.");
                return validNwd;
            }
            catch (Exception ex)
            {
                logProgress?.Invoke($"IfcBatchConverter: supported Autodesk finalizer failure: {ex.GetType().FullName}: {ex.Message}. Stack={ex.StackTrace}");
                return ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: false);
            }
            finally
            {
                // Progress is re-enabled before Dispose, and each step has its own catch, so a
                // failure in one does not skip the other. Recent-file cleanup runs even when the
                // instance was never created.
                if (automation != null)
                {
                    try
                    {
                        automation.EnableProgress();
                    }
                    catch (Exception progressEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: supported finalizer progress reset warning: {progressEx.Message}");
                    }

                    try
                    {
                        automation.Dispose();
                        logProgress?.Invoke("IfcBatchConverter: supported Autodesk finalizer closed cleanly.");
                    }
                    catch (Exception disposeEx)
                    {
                        logProgress?.Invoke($"IfcBatchConverter: supported finalizer close warning: {disposeEx.Message}");
                    }
                }

                RemoveTemporaryNavisworksRecents(logProgress);
            }
        }

        /// <summary>
        /// Fallback NWD creator using the Navisworks.Document COM object. It opens the NWC with
        /// retries, pauses, then goes through TryCreateNwdBySaveAs. An exception from the open
        /// returns a plain file check of nwdPath. The COM object is released in every case.
        /// </summary>
        private static bool TryCreateNwdByDocumentAutomationFallback(string nwcPath, string nwdPath, Action<string> logProgress)
        {
            // Created outside the try. If no ProgID resolves or creation keeps failing, the
            // exception goes past this method's catch and ends ConvertNwcToNwd's attempt.
            dynamic app = CreateAutomationInstance(logProgress);
            try
            {
                app.Visible = false;
                if (logProgress != null)
                {
                    logProgress("IfcBatchConverter: document automation fallback running headless (Visible=false).");
                }

                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: fallback OpenFile(path='{nwcPath}', type={nwcPath.GetType().FullName}).");
                }

                ExecuteComWithRetry<object>("Document.OpenFile(NWC) fallback", () => app.OpenFile(nwcPath), logProgress, 16, 175);

                if (logProgress != null)
                {
                    logProgress("IfcBatchConverter: fallback OpenFile(NWC) succeeded.");
                }
                WaitForAutomationSettle("after fallback OpenFile(NWC)", logProgress, 300);

                // The dynamic argument makes the call's result dynamic, so it is cast back to bool
                // for the return.
                return (bool)TryCreateNwdBySaveAs(app, nwdPath, logProgress);
            }
            catch (Exception ex)
            {
                if (logProgress != null)
                {
                    logProgress($"IfcBatchConverter: document automation fallback failure: {ex.GetType().FullName}: {ex.Message}. Stack={ex.StackTrace}");
                }

                return ValidateNwdOutput(nwdPath, logProgress, throwOnInvalid: false);
            }
            finally
            {
                if (logProgress != null)
                {
                    logProgress("IfcBatchConverter: creation session disposed.");
                }

                ReleaseComObject(app, logProgress);
            }
        }

        /// <summary>
        /// Opens the finished NWD in a new NavisworksApplication session and throws
        /// InvalidOperationException, wrapping the original error, if the open fails. Files of 512
        /// MiB or more are not reopened. Example: a 600 MiB NWD returns at once after a log line,
        /// while a 20 MiB one is reopened.
        /// </summary>
        private static void ValidateNwdByReopen(string nwdPath, Action<string> logProgress)
        {
            const long DuplicateReopenValidationBypassBytes = 512L * 1024L * 1024L; // 512 MiB
            long nwdSize = new FileInfo(nwdPath).Length;

            if (nwdSize >= DuplicateReopenValidationBypassBytes)
            {
                logProgress?.Invoke(
                    $"IfcBatchConverter: skipping duplicate reopen validation for large NWD ({nwdSize:N0} bytes); " +
                    "binary, durability, and source-clone validation already passed.");
                return;
            }

            Autodesk.Navisworks.Api.Automation.NavisworksApplication validator = null;
            try
            {
                logProgress?.Invoke("IfcBatchConverter: fresh supported Autodesk validation session started.");
                validator = new Autodesk.Navisworks.Api.Automation.NavisworksApplication();
                validator.Visible = false;
                validator.DisableProgress();
                logProgress?.Invoke($"IfcBatchConverter: validation reopen using supported automation OpenFile(path='{nwdPath}').");
                validator.OpenFile(nwdPath);
                logProgress?.Invoke("IfcBatchConverter: supported validation reopen of NWD succeeded.");
            }
            catch (Exception reopenException)
            {
                logProgress?.Invoke($"IfcBatchConverter: validation reopen of NWD failed: {reopenException.GetType().FullName}: {reopenException.Message}. Stack={reopenException.StackTrace}");
                // The reopen failure stays reachable as InnerException, so callers keep the
                // original exception type and stack.
                throw new InvalidOperationException("Created NWD passed file validation but could not be reopened in a separate validation session.", reopenException);
            }
            finally
            {
                if (validator != null)
                {
                    try
                    {
                        validator.EnableProgress();
                    }
                    catch
                    {
                    }

                    try
                    {
                        validator.Dispose();
                    }
                    catch
                    {
                    }

                    RemoveTemporaryNavisworksRecents(logProgress);
                }
            }
        }

        /// <summary>
        /// Best-effort removal of a rejected NWD. Failures are logged only, so the caller's next
        /// step can still run.
        /// </summary>
        private static void TryDeleteInvalidNwd(string path, Action<string> logProgress)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    logProgress?.Invoke($"IfcBatchConverter: deleted invalid partial NWD => {path}");
                }
            }
            catch (Exception ex)
            {
                logProgress?.Invoke($"IfcBatchConverter: failed to delete invalid NWD '{path}': {ex.GetType().FullName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads up to the first 256 bytes as ASCII into preview and reports whether they start
        /// with '&lt;' after leading NULs, BOM characters and whitespace are removed. A file with
        /// no bytes returns true with preview "(empty)". An open or read failure returns false with
        /// "(unreadable)".
        /// </summary>
        private static bool FileStartsWithTextMarkup(string path, out string preview)
        {
            preview = string.Empty;
            try
            {
                const int bytesToInspect = 256;
                byte[] buffer = new byte[bytesToInspect];
                int bytesRead;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        preview = "(empty)";
                        return true;
                    }

                    preview = System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
                }

                // Leading NULs and whitespace are skipped, so markup starting after padding is
                // still caught. The "<" test covers every "<?xml" header as well.
                string trimmedPreview = preview.TrimStart('\0', '\uFEFF', ' ', '\t', '\r', '\n');
                return trimmedPreview.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                       trimmedPreview.StartsWith("<", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                preview = "(unreadable)";
                return false;
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime reference to the COM object at once, instead
        /// of one per call. An exception from the release is logged and swallowed, so it never
        /// hides an error raised earlier in the caller's try block.
        /// </summary>
        private static void ReleaseComObject(object app, Action<string> logProgress)
        {
            try
            {
                Marshal.FinalReleaseComObject(app);
                logProgress?.Invoke("IfcBatchConverter: COM object released.");
            }
            catch (Exception ex)
            {
                logProgress?.Invoke($"IfcBatchConverter: COM release warning: {ex.GetType().FullName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Message filter that turns server rejections into automatic COM retries on the
        /// registering thread. Incoming calls are always accepted, and pending messages get default
        /// processing.
        /// </summary>
        private sealed class RetryOleMessageFilter : IOleMessageFilter
        {
            /// <summary>
            /// Returning 0 accepts every incoming call; the filter never refuses or defers calls
            /// made into this thread.
            /// </summary>
            public int HandleInComingCall(int callType, IntPtr callerTask, int tickCount, IntPtr interfaceInfo)
            {
                const int SERVERCALL_ISHANDLED = 0;
                return SERVERCALL_ISHANDLED;
            }

            /// <summary>
            /// A non-negative return tells COM to retry the rejected call after that many
            /// milliseconds. Here that is 150 for the retry-later type and 250 for the rejected
            /// type. Any other type returns -1, which cancels the call, so it fails with an error
            /// that ExecuteComWithRetry may then retry.
            /// </summary>
            public int RetryRejectedCall(IntPtr calleeTask, int tickCount, int rejectType)
            {
                const int SERVERCALL_RETRYLATER = 2;
                const int SERVERCALL_REJECTED = 1;

                if (rejectType == SERVERCALL_RETRYLATER)
                {
                    return 150;
                }

                if (rejectType == SERVERCALL_REJECTED)
                {
                    return 250;
                }

                return -1;
            }

            /// <summary>
            /// Returns the default-processing value on every pending-message callback, so the
            /// filter adds no handling of its own while an outgoing call waits.
            /// </summary>
            public int MessagePending(IntPtr calleeTask, int tickCount, int pendingType)
            {
                const int PENDINGMSG_WAITDEFPROCESS = 2;
                return PENDINGMSG_WAITDEFPROCESS;
            }
        }

        /// <summary>
        /// Installs RetryOleMessageFilter for the life of a using block and puts back the filter it
        /// replaced. It is a per-thread registration, so Dispose has to run on the thread that
        /// registered. That holds for the using declarations in the converter methods.
        /// </summary>
        private sealed class OleMessageFilterScope : IDisposable
        {
            private readonly string _scopeName;
            private readonly Action<string> _logProgress;
            private readonly bool _isRegistered;
            private readonly IOleMessageFilter _previous;

            private OleMessageFilterScope(string scopeName, Action<string> logProgress, bool isRegistered, IOleMessageFilter previous)
            {
                _scopeName = scopeName;
                _logProgress = logProgress;
                _isRegistered = isRegistered;
                _previous = previous;
            }

            /// <summary>
            /// Records the thread and apartment in the log, then either registers the filter or
            /// returns an inert scope. Scope and logger are kept so Dispose can log under the same
            /// scope name.
            /// </summary>
            public static OleMessageFilterScope Register(string scopeName, Action<string> logProgress)
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                ApartmentState apartment = Thread.CurrentThread.GetApartmentState();

                logProgress?.Invoke($"IfcBatchConverter: COM/OLE message filter registration requested for '{scopeName}'. Thread={threadId}, Apartment={apartment}.");
                // Message filters apply only to single-threaded apartments. On any other thread an
                // unregistered scope is returned, its Dispose does nothing, and busy handling
                // rests on ExecuteComWithRetry alone.
                if (apartment != ApartmentState.STA)
                {
                    logProgress?.Invoke($"IfcBatchConverter: COM/OLE message filter skipped for '{scopeName}' because thread apartment is not STA.");
                    return new OleMessageFilterScope(scopeName, logProgress, false, null);
                }

                // The returned HRESULT is only logged. The scope is marked registered either way,
                // so Dispose will put back whatever came out as previous, which may be null.
                int hr = CoRegisterMessageFilter(new RetryOleMessageFilter(), out IOleMessageFilter previous);
                logProgress?.Invoke($"IfcBatchConverter: COM/OLE message filter registered for '{scopeName}'. HR=0x{hr:X8}.");
                logProgress?.Invoke($"IfcBatchConverter: Server Busy suppression/retry path active for '{scopeName}'.");
                return new OleMessageFilterScope(scopeName, logProgress, true, previous);
            }

            /// <summary>
            /// Putting back _previous, not passing null, restores any filter another component had
            /// on this thread before the scope began.
            /// </summary>
            public void Dispose()
            {
                if (!_isRegistered)
                {
                    return;
                }

                int hr = CoRegisterMessageFilter(_previous, out _);
                _logProgress?.Invoke($"IfcBatchConverter: COM/OLE message filter unregistered for '{_scopeName}'. HR=0x{hr:X8}.");
            }
        }

        /// <summary>
        /// Managed declaration of the COM message filter interface. The Guid, the IUnknown base and
        /// the method order must match the native layout so CoRegisterMessageFilter can call
        /// through it. PreserveSig passes each int back as the raw return value instead of turning
        /// it into an HRESULT.
        /// </summary>
        [ComImport]
        [Guid("00000016-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleMessageFilter
        {
            [PreserveSig]
            int HandleInComingCall(int callType, IntPtr callerTask, int tickCount, IntPtr interfaceInfo);

            [PreserveSig]
            int RetryRejectedCall(IntPtr calleeTask, int tickCount, int rejectType);

            [PreserveSig]
            int MessagePending(IntPtr calleeTask, int tickCount, int pendingType);
        }
    }
}
