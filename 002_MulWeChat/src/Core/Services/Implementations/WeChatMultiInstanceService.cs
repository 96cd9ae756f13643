/*
 * Lets another chat-client instance start: each client version holds a named single-instance
 * mutex, and a new client quits when it finds one. Before a launch, and when an instance goes
 * away, the mutex handle is closed in every running client of that version through handle.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信多开服务
    /// </summary>
    public class WeChatMultiInstanceService : IWeChatMultiInstanceService
    {
        /// <summary>
        /// Pairs each version with its process name and mutex name. A version missing from this map
        /// needs nothing closed.
        /// </summary>
        private static readonly Dictionary<WeChatVersion, (string ProcessName, string MutexName)> VersionMutexes = new()
        {
            [WeChatVersion.Version39] = ("WeChat", "_WeChat_App_Instance_Identity_Mutex_Name"),
            [WeChatVersion.Version40] = ("Weixin", "XWeChat_App_Instance_Identity_Mutex_Name")
        };

        // handle.exe lists "  1F0: Mutant  \Sessions\..." or, when a name is given, "WeChat.exe  pid: 1234  type: Mutant  1F0: \Sessions\..."
        private static readonly Regex HandleLine = new Regex(@"^\s*(?<h>[0-9A-Fa-f]+):\s*Mutant|type:\s*Mutant\s+(?<h>[0-9A-Fa-f]+):", RegexOptions.Multiline);

        /// <summary>
        /// For each running client, MutexCreated is raised before its mutex is closed and
        /// MutexReleased only after a successful close. Both are raised on the calling thread,
        /// which is a thread-pool thread when called from the launch service.
        /// </summary>
        public event EventHandler<MultiInstanceEventArgs>? MutexCreated;
        public event EventHandler<MultiInstanceEventArgs>? MutexReleased;

        /// <summary>
        /// 关闭该版本所有运行中微信的单实例互斥体，返回是否可以启动新实例
        /// </summary>
        public bool AllowNewInstance(WeChatVersion version)
        {
            // Versions that are not in the map report true without looking at any process.
            if (!VersionMutexes.TryGetValue(version, out var target)) return true;
            bool allClosed = true;
            // With no running client of that version the loop does nothing and the result is true.
            foreach (var process in Process.GetProcessesByName(target.ProcessName))
            {
                using (process)
                {
                    MutexCreated?.Invoke(this, new MultiInstanceEventArgs { ProcessId = process.Id, MutexName = target.MutexName });
                    // A failure for one process does not stop the others. The result is false if
                    // any process failed.
                    if (CloseMutex(process.Id, target.MutexName))
                        MutexReleased?.Invoke(this, new MultiInstanceEventArgs { ProcessId = process.Id, MutexName = target.MutexName });
                    else
                        allClosed = false;
                }
            }
            return allClosed;
        }

        /// <summary>
        /// Runs the same closing pass and discards its result.
        /// </summary>
        public void ReleaseMutex(WeChatVersion version) => AllowNewInstance(version);

        private static bool CloseMutex(int processId, string mutexName)
        {
            // Tries each handle.exe variant in turn. The first variant whose listing run succeeds
            // decides the outcome for this process.
            foreach (var variant in ProcessHandleHelper.GetHandleVariantsForCurrentOS())
            {
                try
                {
                    var (exePath, workDir) = ProcessHandleHelper.PrepareHandleExecutableVariantForWritableRun(variant);
                    // -p limits the search to one process and the mutex name filters its handles.
                    // The listing is then scanned for Mutant lines.
                    var listing = RunHandle(exePath, workDir, $"-accepteula -a -p {processId} {mutexName}");
                    // Null means handle.exe did not start or exited non-zero, so the next variant
                    // is tried.
                    if (listing == null) continue;
                    var handles = FindMutantHandles(listing);
                    foreach (var handle in handles)
                    {
                        RunHandle(exePath, workDir, $"-accepteula -c {handle} -p {processId} -y");
                    }
                    // Success means the listing ran. A listing with no Mutant lines, or close runs
                    // that exit non-zero, still return true.
                    return true;
                }
                catch (Exception ex)
                {
                    // An exception while preparing or running this variant is logged, and the loop
                    // moves on to the next variant.
                    MessageMonitorLogger.LogDiagWarning($"{variant} 关闭互斥体失败，PID: {processId}，{ex.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// Both regex alternatives fill group h, and Multiline lets ^ match each line start.
        /// Example: "  1F0: Mutant  \Sessions\..." and "WeChat.exe  pid: 1234  type: Mutant  1F0:
        /// ..." both yield "1F0".
        /// </summary>
        internal static List<string> FindMutantHandles(string listing) => HandleLine.Matches(listing).Select(m => m.Groups["h"].Value).ToList();

        private static string? RunHandle(string exePath, string? workDir, string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = workDir ?? string.Empty
            };
            using var process = Process.Start(startInfo);
            if (process == null) return null;
            // All output is read before waiting, so a full output pipe cannot stall handle.exe.
            var output = process.StandardOutput.ReadToEnd();
            // Waits up to 10 s. If the process has still not exited, ExitCode throws
            // InvalidOperationException, which CloseMutex's catch turns into trying the next
            // variant.
            process.WaitForExit(10000);
            // Output is returned only on exit code 0, otherwise null. Only the listing run's null
            // is acted on.
            return process.ExitCode == 0 ? output : null;
        }
    }
}
