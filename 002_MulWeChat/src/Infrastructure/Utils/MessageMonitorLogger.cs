/*
 * Diagnostic log of the program: one file a day under the data root's Logs folder. Callers on any
 * thread share one lock, and a failure to write is swallowed.
 */
using System;
using System.IO;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 诊断日志
    /// </summary>
    public static class MessageMonitorLogger
    {
        private static readonly object _lock = new object();

        public static void LogDiagInfo(string message) => Write("INFO", message);

        public static void LogDiagWarning(string message) => Write("WARN", message);

        public static void LogDiagError(string message) => Write("ERROR", message);

        public static void LogError(string message, Exception? ex = null) =>
            Write("ERROR", ex == null ? message : $"{message}: {ex}");

        private static void Write(string level, string message)
        {
            try
            {
                var path = Path.Combine(AppDataPathManager.LogsDirectory, $"diag_{DateTime.Now:yyyyMMdd}.log");
                lock (_lock)
                {
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 日志失败不影响程序
            }
        }
    }
}
