/*
 * Runs Sysinternals handle.exe: the variants to try in order (64-bit, 32-bit, bare command name on
 * the PATH), and a copy of the chosen one in a writable folder, so it can write its files and
 * accept the licence there even when the program folder is read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// handle.exe 运行辅助
    /// </summary>
    public static class ProcessHandleHelper
    {
        public static IEnumerable<string> GetHandleVariantsForCurrentOS()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                yield return "handle64.exe";
            }
            yield return "handle.exe";
            yield return "handle";
        }

        /// <summary>
        /// 选择可写输出目录，复制 exe 并设置工作目录；找不到文件时返回命令名本身（走 PATH）
        /// </summary>
        public static (string exePath, string? workDir) PrepareHandleExecutableVariantForWritableRun(string variant)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var source = new[] { Path.Combine(baseDir, "Resources", variant), Path.Combine(baseDir, variant) }
                .FirstOrDefault(File.Exists);
            if (source == null)
            {
                return (variant, null);
            }

            try
            {
                var workDir = Directory.CreateDirectory(Path.Combine(AppDataPathManager.DataDirectory, "Tools")).FullName;
                var target = Path.Combine(workDir, variant);
                if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(source))
                {
                    File.Copy(source, target, true);
                }
                return (target, workDir);
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagWarning($"复制 {variant} 到可写目录失败，直接使用原文件: {ex.Message}");
                return (source, Path.GetDirectoryName(source));
            }
        }
    }
}
