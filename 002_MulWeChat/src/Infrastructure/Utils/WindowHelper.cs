/*
 * Window lookups on the chat client's processes: the main and login windows among a process's
 * visible top-level windows (3.9 by window class; 4.0 draws both in Qt windows, told apart by
 * size), DPI scale, class names, and closing every running client at start-up.
 */
using System;
using System.Diagnostics;
using System.Text;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 窗口辅助方法
    /// </summary>
    public static class WindowHelper
    {
        private static readonly string[] WeChatProcessNames = { "WeChat", "Weixin" };

        /// <summary>
        /// 4.0 登录窗口的最大宽度（像素），更宽的 Qt 窗口视为主窗口
        /// </summary>
        private const int LoginWindowMaxWidth = 500;

        public static double GetDpiScale(IntPtr hWnd)
        {
            try
            {
                var dpi = hWnd != IntPtr.Zero ? User32.GetDpiForWindow(hWnd) : 0;
                return dpi > 0 ? dpi / 96.0 : 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        public static string GetWindowClassName(IntPtr hWnd)
        {
            try
            {
                var builder = new StringBuilder(256);
                return User32.GetClassName(hWnd, builder, builder.Capacity) > 0 ? builder.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static IntPtr FindMainWeChatWindow(int processId)
        {
            return FindProcessWindow(processId, (className, width) =>
                className.Contains("WeChatMainWndForPC") || (className.StartsWith("Qt") && width > LoginWindowMaxWidth));
        }

        public static IntPtr FindWeChatLoginWindow(int processId)
        {
            return FindProcessWindow(processId, (className, width) =>
                className.Contains("LoginWnd") || (className.StartsWith("Qt") && width <= LoginWindowMaxWidth));
        }

        /// <summary>
        /// 关闭所有正在运行的微信进程
        /// </summary>
        public static int KillAllExistingWeChatProcesses()
        {
            int killed = 0;
            foreach (var name in WeChatProcessNames)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        process.Kill();
                        killed++;
                    }
                    catch (Exception ex)
                    {
                        MessageMonitorLogger.LogDiagWarning($"关闭微信进程失败: {process.Id} - {ex.Message}");
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            return killed;
        }

        private static IntPtr FindProcessWindow(int processId, Func<string, int, bool> match)
        {
            IntPtr found = IntPtr.Zero;
            try
            {
                User32.EnumWindows((hWnd, _) =>
                {
                    User32.GetWindowThreadProcessId(hWnd, out uint pid);
                    if (pid != processId || !User32.IsWindowVisible(hWnd)) return true;
                    User32.GetWindowRect(hWnd, out RECT rect);
                    if (!match(GetWindowClassName(hWnd), rect.Right - rect.Left)) return true;
                    found = hWnd;
                    return false;
                }, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagWarning($"查找微信窗口失败: {ex.Message}");
            }
            return found;
        }
    }
}
