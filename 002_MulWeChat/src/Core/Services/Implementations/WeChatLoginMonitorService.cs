/*
 * Watches each launched chat-client process about twice a second: the first time its sign-in
 * window shows, it reports the window; when the main window appears, the sign-in succeeded; when
 * the process ends, or the sign-in window returns after a sign-in, the account logged out; a
 * process that ends before signing in cancelled. Events are raised on the thread that created the
 * service (the UI thread).
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信登录监控服务
    /// </summary>
    public class WeChatLoginMonitorService : IWeChatLoginMonitorService
    {
        /// <summary>
        /// Delay between checks of one process, so a window appearing or vanishing is noticed about
        /// half a second later at most, plus the time the window search takes.
        /// </summary>
        private const int PollIntervalMs = 500;
        /// <summary>
        /// Used as a set of watched pids; the byte value is unused. A pid stays in it for as long
        /// as its WatchAsync loop runs, which keeps a second watcher from starting.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _watched = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Captured at construction. When it is null, events are raised on the thread-pool thread
        /// doing the polling.
        /// </summary>
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public event EventHandler<WeChatLoginEventArgs>? WeChatLoginSuccess;
        public event EventHandler<WeChatLoginEventArgs>? WeChatLogout;
        public event EventHandler<WeChatLoginEventArgs>? WeChatLoginCancelled;
        public event EventHandler<WeChatLoginWindowDetectedEventArgs>? WeChatLoginWindowDetected;

        public void StartMonitoring(int processId)
        {
            if (_watched.TryAdd(processId, 0))
            {
                // Fire-and-forget. WatchAsync catches its own exceptions and always clears its
                // entry in _watched.
                _ = Task.Run(() => WatchAsync(processId));
            }
        }

        private async Task WatchAsync(int processId)
        {
            // Makes WeChatLoginWindowDetected fire once per sign-in cycle. A logout resets it, so
            // a login window that comes back is reported again.
            bool loginWindowReported = false;
            bool loggedIn = false;
            try
            {
                while (IsRunning(processId))
                {
                    var loginWindow = WindowHelper.FindWeChatLoginWindow(processId);
                    var mainWindow = WindowHelper.FindMainWeChatWindow(processId);
                    // The main window appearing decides sign-in. Success fires once, on the first
                    // tick that finds it, and then not again until a logout.
                    if (!loggedIn && mainWindow != IntPtr.Zero)
                    {
                        loggedIn = true;
                        Raise(WeChatLoginSuccess, new WeChatLoginEventArgs { ProcessId = processId });
                    }
                    else if (loggedIn && mainWindow == IntPtr.Zero && loginWindow != IntPtr.Zero)
                    {
                        // Logout while the process is still running means the main window is gone
                        // and the login window is back. Both flags reset, so the next main window
                        // counts as a new sign-in.
                        loggedIn = false;
                        loginWindowReported = false;
                        Raise(WeChatLogout, new WeChatLoginEventArgs { ProcessId = processId });
                    }
                    // This is checked after the transitions, so a logout and the re-detection of
                    // the login window happen in the same tick. Example: loggedIn is true,
                    // mainWindow is zero and loginWindow is non-zero; Logout is raised, both flags
                    // become false, and LoginWindowDetected is raised right after.
                    if (!loggedIn && !loginWindowReported && loginWindow != IntPtr.Zero)
                    {
                        loginWindowReported = true;
                        Raise(WeChatLoginWindowDetected, new WeChatLoginWindowDetectedEventArgs { ProcessId = processId, WindowHandle = loginWindow });
                    }
                    await Task.Delay(PollIntervalMs);
                }
                // The final event depends on the state at exit. A client that signed in, logged
                // out back to the login window and then exited reports Logout while running and
                // then Cancelled here, because loggedIn was false by then.
                Raise(loggedIn ? WeChatLogout : WeChatLoginCancelled, new WeChatLoginEventArgs { ProcessId = processId });
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"登录监控异常，PID: {processId}，{ex.Message}");
            }
            finally
            {
                // Removal in finally, after normal exit or an exception, lets StartMonitoring
                // watch the same pid again later.
                _watched.TryRemove(processId, out _);
            }
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and the
                // catch below maps that to not running.
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void Raise<T>(EventHandler<T>? handler, T args)
        {
            if (handler == null) return;
            // Post queues the call without waiting, so the polling loop never blocks on UI
            // handlers. The handler delegate is captured when Raise is called.
            if (_uiContext != null)
                _uiContext.Post(_ => handler(this, args), null);
            else
                handler(this, args);
        }
    }
}
