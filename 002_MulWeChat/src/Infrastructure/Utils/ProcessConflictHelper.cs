/*
 * Finds running processes other than this one whose names match a fixed list of five, and ends
 * them on a worker thread. Each outcome is logged through MessageMonitorLogger. A private helper
 * separately deletes .lnk files on the user and all-users desktops whose names contain any of
 * three fragments. In both routines a failure on one process or file is logged and the loop moves
 * on, and errors in the outer scan are caught rather than passed to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 进程冲突检测和处理辅助类
    /// </summary>
    public static class ProcessConflictHelper
    {
        /// <summary>
        /// 检测并自动处理进程级冲突（异步）
        /// </summary>
        public static async Task CheckAndResolveProcessConflictsAsync()
        {
            try
            {
                // The current process id is excluded, so this instance is never ended, even if its
                // own name matches one of the five.
                var currentProcess = Process.GetCurrentProcess();
                // Names are compared whole and case-insensitively, so a process named MultiGuard2
                // would not match. ToList evaluates the query once, so the count that is logged
                // and the set that is ended are the same.
                var conflictingProcesses = Process.GetProcesses()
                    .Where(p => p.Id != currentProcess.Id &&
                               (p.ProcessName.Equals("multichat", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Equals("wemu", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Equals("JZWeChatTool", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Equals("DuoKaiFenShenDaShi", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Equals("MultiGuard", StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                if (conflictingProcesses.Any())
                {
                    MessageMonitorLogger.LogDiagInfo($"检测到 {conflictingProcesses.Count} 个冲突进程，正在自动清理...");

                    // The kill loop runs inside Task.Run so the calling thread is not blocked. The
                    // awaiting method resumes only after every kill attempt has been made.
                    await Task.Run(() =>
                    {
                        foreach (var process in conflictingProcesses)
                        {
                            // Each kill has its own try, so a process that has already exited or
                            // cannot be ended produces only a warning, and the remaining processes
                            // are still tried.
                            try
                            {
                                process.Kill();
                                MessageMonitorLogger.LogDiagInfo($"已关闭进程: {process.ProcessName} ({process.Id})");
                            }
                            catch (Exception ex)
                            {
                                MessageMonitorLogger.LogDiagWarning($"关闭进程失败: {process.ProcessName} ({process.Id}) - {ex.Message}");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while listing processes, or an exception that escapes the worker task,
                // ends up here as a single warning and does not reach the caller.
                MessageMonitorLogger.LogDiagWarning($"检查冲突进程失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 清理可能冲突的快捷方式
        /// </summary>
        private static void CleanConflictingShortcuts()
        {
            try
            {
                // A shortcut matches when its file name without extension contains any of these
                // fragments anywhere, using an ordinal substring test.
                var conflictingShortcutNames = new[] { "分身", "多开", "多聊" };
                // The per-user and all-users desktops are both scanned. A folder that does not
                // resolve or does not exist is skipped by the check below.
                var desktopPaths = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                };

                foreach (var desktopPath in desktopPaths)
                {
                    if (!string.IsNullOrEmpty(desktopPath) && Directory.Exists(desktopPath))
                    {
                        try
                        {
                            // Only .lnk files directly on each desktop are examined; subfolders
                            // are not searched.
                            var shortcuts = Directory.GetFiles(desktopPath, "*.lnk");
                            foreach (var shortcut in shortcuts)
                            {
                                var fileName = Path.GetFileNameWithoutExtension(shortcut);
                                if (conflictingShortcutNames.Any(name => fileName.Contains(name)))
                                {
                                    try
                                    {
                                        // A failed delete for one file is logged, and the
                                        // remaining shortcuts are still tried.
                                        File.Delete(shortcut);
                                        MessageMonitorLogger.LogDiagInfo($"已删除冲突快捷方式: {shortcut}");
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageMonitorLogger.LogDiagWarning($"删除快捷方式失败: {shortcut} - {ex.Message}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
