/*
 * Moves a finished temporary file onto its final path on Windows, trying stronger methods one
 * after another until one succeeds. RobustFinalizeAsync tries a managed move first, then
 * MoveFileEx retried with back-off on lock-type errors. After that it tries File.Replace, then a
 * copy, then a rename scheduled for reboot, and finally throws with the Win32 error. Rm asks the
 * Restart Manager which processes hold a path, and its answers are only logged during retries.
 * WaitForExclusiveAccess polls a file until it can be opened without sharing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    internal static class FileUtils
    {
        /// <summary>
        /// These are Win32 error codes, and IsTransientRenameError treats all five as worth
        /// retrying.
        /// </summary>
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        private const int ERROR_BUSY = 170;
        private const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Throws IOException with Win32 error information
        /// </summary>
        public static void ThrowLastWin32(string action, string pathFrom, string? pathTo = null)
        {
            // This must run right after the failing P/Invoke, before another call can overwrite
            // the thread's last error. A null pathTo prints as empty quotes.
            int err = Marshal.GetLastPInvokeError();
            throw new IOException(
                $"{action} failed (0x{err:X8}) for '{pathFrom}' -> '{pathTo}' : {new Win32Exception(err).Message}");
        }

        /// <summary>
        /// Removes Mark-of-the-Web (MOTW) zone identifier from file
        /// </summary>
        public static void TryRemoveMotw(string path)
        {
            try 
            {
                // Zone.Identifier is an NTFS alternate data stream on the same file, so deleting
                // it leaves the main data untouched; any failure is ignored.
                var zone = path + ":Zone.Identifier";
                if (File.Exists(zone)) 
                    File.Delete(zone);
            } catch { }
        }

        /// <summary>
        /// Waits for exclusive access to file, trying to open with FileShare.None
        /// </summary>
        public static async Task<bool> WaitForExclusiveAccess(string path, TimeSpan timeout, Action<string>? log = null)
        {
            path = Path.GetFullPath(path);
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                try
                {
                    // The handle is closed straight away, so true means the file was free at that
                    // moment, not that it stays free.
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // got exclusive – close immediately
                        return true;
                    }
                }
                catch (IOException ex)
                {
                    // A missing file also lands here as a FileNotFoundException, so it is retried
                    // until the timeout. A zero timeout skips the loop and returns false.
                    log?.Invoke($"[WAIT] File locked: {ex.Message}");
                    await Task.Delay(300);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[WAIT] Unexpected error: {ex.GetType().Name}: {ex.Message}");
                    await Task.Delay(300);
                }
            }
            log?.Invoke($"[WAIT] Timeout waiting exclusive access: {path}");
            return false;
        }

        /// <summary>
        /// Robust finalize with multiple fallback methods
        /// </summary>
        public static async Task RobustFinalizeAsync(string tmpPath, string finalPath, Action<string> log, CancellationToken ct)
        {
            log($"RobustFinalizeAsync: Starting finalize {tmpPath} -> {finalPath}");
            
            try { File.SetAttributes(tmpPath, FileAttributes.Normal); } catch { }
            TryRemoveMotw(tmpPath);
            // Forcing a collection and waiting for finalizers closes this process's file handles
            // held by objects that are only awaiting finalization.
            GC.Collect(); GC.WaitForPendingFinalizers();

            // 1) First try managed File.Move
            try
            {
                File.Move(tmpPath, finalPath, overwrite: true);
                log($"Renamed {tmpPath} -> {finalPath} (File.Move)");
                return;
            }
            catch (Exception ex) { log($"[WARN] File.Move failed: {ex.GetType().Name}: {ex.Message}"); }

            // 2) Then MoveFileEx with retry + REPLACE_EXISTING + WRITE_THROUGH
            var flags = MoveFileFlags.MOVEFILE_REPLACE_EXISTING
                      | MoveFileFlags.MOVEFILE_WRITE_THROUGH;

            // Up to 15 attempts are made, and the loop ends early on success or on an error that
            // IsTransientRenameError does not list.
            const int maxAttempts = 15;
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                if (Native.MoveFileEx(tmpPath, finalPath, flags))
                {
                    log($"Renamed {tmpPath} -> {finalPath} (MoveFileEx)");
                    return;
                }

                // The error is read immediately after the failed call, so the logging below cannot
                // overwrite it.
                int win = Marshal.GetLastPInvokeError();
                var msg = new Win32Exception(win).Message;
                log($"[WARN] MoveFileEx attempt {attempt}/{maxAttempts} failed (0x{win:X8}): {msg}");

                // On 32/33/5 try to determine who holds the handle
                if (win == ERROR_SHARING_VIOLATION
                 || win == ERROR_LOCK_VIOLATION
                 || win == ERROR_ACCESS_DENIED)
                {
                    try
                    {
                        // Lock holders are probed only on attempts 3 and 10, which limits the
                        // Restart Manager queries to two per finalize.
                        if (attempt is 3 or 10)
                        {
                            IEnumerable<string> holders;
                            // WhoLocks is an iterator, so these inner try blocks only create it.
                            // DLL and entry-point errors surface during the foreach and are caught
                            // by the outer handlers.
                            try { holders = Rm.WhoLocks(tmpPath); } catch { holders = Array.Empty<string>(); }
                            foreach (var t in holders) log($"LOCK: {t} holds {tmpPath}");
                            try { holders = Rm.WhoLocks(finalPath); } catch { holders = Array.Empty<string>(); }
                            foreach (var f in holders) log($"LOCK: {f} watches {finalPath}");
                            try { holders = Rm.WhoLocks(Path.GetDirectoryName(finalPath)!); } catch { holders = Array.Empty<string>(); }
                            foreach (var d in holders) log($"LOCK: {d} watches dir");
                        }
                    }
                    catch (DllNotFoundException) { } // missing rstrtmgr
                    catch (EntryPointNotFoundException) { }
                    catch (Exception ex2) { log($"[WARN] RestartManager probe failed: {ex2.GetType().Name}: {ex2.Message}"); }
                }

                if (!IsTransientRenameError(win)) break;
                // The delay after failed attempt n is min(200·n, 2000) ms: 200 ms after the first,
                // 1 s after the fifth, and the 2 s cap from the tenth on. Cancelling ct during a
                // delay throws out of the method.
                await Task.Delay(Math.Min(200 * attempt, 2000), ct);
                attempt++;
            }

            string bak;
            try
            {
                // File.Replace needs an existing target, so this step is skipped when finalPath is
                // absent. The .bak copy of the old file is deleted afterwards, ignoring errors.
                if (File.Exists(finalPath))
                {
                    bak = finalPath + ".bak";
                    File.Replace(tmpPath, finalPath, bak, ignoreMetadataErrors: true);
                    try { File.Delete(bak); } catch { }
                    log($"Replaced {finalPath} with {tmpPath} (File.Replace)");
                    return;
                }
            }
            catch (Exception ex) { log($"[WARN] File.Replace failed: {ex.GetType().Name}: {ex.Message}"); }

            var cancel = 0;
            // A copy leaves tmpPath behind, so it is deleted afterwards on a best-effort basis.
            if (Native.CopyFileEx(tmpPath, finalPath, IntPtr.Zero, IntPtr.Zero, ref cancel, 0))
            {
                log($"Copied {tmpPath} -> {finalPath} (CopyFileEx)");
                try { File.Delete(tmpPath); } catch { }
                return;
            }
            
            var copyError = Marshal.GetLastPInvokeError();
            log($"[WARN] CopyFileEx failed (0x{copyError:X8}): {new Win32Exception(copyError).Message}");

            // The rename is only registered for the next restart, and tmpPath stays in place until
            // then.
            if (Native.MoveFileEx(tmpPath, finalPath,
                MoveFileFlags.MOVEFILE_REPLACE_EXISTING | MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
            {
                log($"Scheduled rename on reboot: {tmpPath} -> {finalPath}");
                return;
            }

            // This reports the error from the reboot-scheduling MoveFileEx call just above.
            ThrowLastWin32("Finalize", tmpPath, finalPath);
        }

        /// <summary>
        /// Sharing, lock and access-denied errors, plus ERROR_BUSY and ERROR_NO_MORE_ITEMS, keep
        /// the retry loop going. Any other code ends it and moves on to File.Replace.
        /// </summary>
        private static bool IsTransientRenameError(int error)
        {
            return error == ERROR_SHARING_VIOLATION
                || error == ERROR_LOCK_VIOLATION
                || error == ERROR_ACCESS_DENIED
                || error == ERROR_NO_MORE_ITEMS
                || error == ERROR_BUSY;
        }
    }

    // Minimal Restart Manager wrapper to see who is holding the file
    internal static class Rm
    {
        private const int RmRebootReasonNone = 0;
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;

        private enum RM_APP_TYPE
        {
            RmUnknownApp,
            RmMainWindow,
            RmOtherWindow,
            RmService,
            RmExplorer,
            RmConsole,
            RmCritical = 1000
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_UNIQUE_PROCESS
        {
            public uint dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, System.Text.StringBuilder strSessionKey);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmEndSession(uint pSessionHandle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
                                                      uint nApplications, [In] RM_UNIQUE_PROCESS[]? rgApplications,
                                                      uint nServices, string[]? rgsServiceNames);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
                                            [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

        /// <summary>
        /// Lazily yields one "name (PID n)" string for each process holding path. RmGetList is
        /// first called with no buffer to learn the count, and a second call fills an array of that
        /// size. Any other non-zero result ends enumeration with nothing yielded. The finally ends
        /// the session when enumeration completes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<string> WhoLocks(string path)
        {
            var key = new System.Text.StringBuilder(33);
            if (RmStartSession(out var handle, 0, key) != 0)
                yield break;

            try
            {
                // A failed registration ends enumeration, and the finally still closes the
                // session.
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                    yield break;

                uint needed = 0, items = 0;
                // A zero result from this first call means no process holds the path, so nothing
                // is yielded.
                if (RmGetList(handle, out needed, ref items, null, out var reasons) == 234 /* ERROR_MORE_DATA */)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    items = needed;
                    if (RmGetList(handle, out needed, ref items, infos, out reasons) == 0)
                    {
                        for (int i = 0; i < items; i++)
                        {
                            var pid = infos[i].Process.dwProcessId;
                            var name = infos[i].strAppName;
                            yield return $"{name} (PID {pid})";
                        }
                    }
                }
            }
            finally
            {
                RmEndSession(handle);
            }
        }
    }
}
