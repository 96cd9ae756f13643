/*
 * The other half of WindowEmbeddingService: taking a client window back out of the host panel,
 * showing and hiding embedded windows when the selection changes, keeping the visible one sized to
 * the panel, and the overlay windows painted over the client (a patch over its own title-bar
 * buttons, edge strips over the frame), plus holding a login window in place while it is embedded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    public partial class WindowEmbeddingService
    {
        /// <summary>
        /// 每种窗口类型的边缘遮罩所属的微信窗口
        /// </summary>
        private readonly Dictionary<WeChatWindowType, IntPtr> edgeOverlayParents = new Dictionary<WeChatWindowType, IntPtr>();

        /// <summary>
        /// 移除嵌入的进程窗口（可重复调用，未知进程忽略）
        /// </summary>
        public void RemoveEmbeddedProcess(int processId)
        {
            // An unknown pid returns here, which makes repeated calls for the same pid harmless.
            if (!embeddedProcesses.TryGetValue(processId, out var process))
            {
                return;
            }
            // The entry is removed before any window work, so the Count check below reflects this
            // removal and a second call for the same pid stops at the guard.
            embeddedProcesses.Remove(processId);

            // This may be zero when the instance has no recorded handle and the process has
            // exited. In that case the window steps are skipped and only the bookkeeping below
            // runs.
            IntPtr windowHandle = GetEmbeddedWindowHandle(processId, process);
            if (windowHandle != IntPtr.Zero)
            {
                // The title-bar patch is a child of the client window, so it is destroyed before
                // the window is detached.
                DestroyOverlay(windowHandle);
                // Here the location hook is released only while Login edge overlays are the
                // visible type. When the last process is removed it is released below regardless.
                if (loginLocationHook != IntPtr.Zero && currentEdgeOverlayVisibleType == WeChatWindowType.Login)
                {
                    DisableLoginMovementFreeze();
                }
                if (User32.IsWindow(windowHandle))
                {
                    // Parent zero makes the window top-level again. This is done only while the
                    // handle is still a window, since an exited client's window is gone.
                    User32.SetParent(windowHandle, IntPtr.Zero);
                    RestoreWindowStyle(windowHandle);
                }
            }

            // If the removed process was the one shown, nothing is shown now and its edge strips
            // are destroyed. A later PositionEmbeddedWindow creates new ones.
            if (currentVisibleProcessId == processId)
            {
                currentVisibleProcessId = 0;
                DestroyEdgeOverlaysForType(currentEdgeOverlayVisibleType);
            }

            // Once nothing is embedded, the panel-wide state is torn down so that no timer tick or
            // panel resize acts on windows that are gone.
            if (embeddedProcesses.Count == 0)
            {
                positionTimer?.Stop();
                if (hostPanel != null)
                {
                    hostPanel.SizeChanged -= Panel_SizeChanged;
                }
                DisableLoginMovementFreeze();
                HideOverlay();
                OnEmbedStatusChanged(false);
            }
        }

        /// <summary>
        /// 按宿主面板重新定位当前显示的窗口
        /// </summary>
        public void RefreshWindowPosition()
        {
            // currentVisibleProcessId 0 means no process is shown, and there is nothing to place
            // without a host panel.
            if (hostPanel == null || currentVisibleProcessId == 0 || !embeddedProcesses.TryGetValue(currentVisibleProcessId, out var process))
            {
                return;
            }
            IntPtr windowHandle = GetEmbeddedWindowHandle(currentVisibleProcessId, process);
            if (windowHandle != IntPtr.Zero)
            {
                PositionEmbeddedWindow(windowHandle, currentVisibleProcessId);
            }
        }

        /// <summary>
        /// 按窗口类型放到宿主面板中的目标位置，覆盖层随之调整
        /// </summary>
        private void PositionEmbeddedWindow(IntPtr windowHandle, int processId)
        {
            // An unknown pid, or an instance without a type, gets the Login layout.
            var windowType = weChatInstanceManagerService.FindWeChatInstance(processId)?.WindowType ?? WeChatWindowType.Login;
            // MoveWindow then uses the targetX, targetY, targetWidth and targetHeight fields,
            // which the login-freeze hook also reads.
            CalculateTargetPosition(windowHandle, windowType);
            User32.MoveWindow(windowHandle, targetX, targetY, targetWidth, targetHeight, true);
            // The window is moved first, so the overlays below are placed against its new client
            // area.
            UpdateOverlayPosition(windowHandle);
            ShowEdgeOverlaysForType(windowHandle, windowType);
        }

        private void ShowWindow(int processId)
        {
            if (!embeddedProcesses.TryGetValue(processId, out var process)) return;
            IntPtr windowHandle = GetEmbeddedWindowHandle(processId, process);
            if (windowHandle == IntPtr.Zero) return;
            // The patch overlay is shown and hidden together with its window, matching HideWindow.
            User32.ShowWindow(windowHandle, User32.SW_SHOW);
            if (overlayWindows.TryGetValue(windowHandle, out var overlay))
            {
                User32.ShowWindow(overlay, User32.SW_SHOW);
            }
            PositionEmbeddedWindow(windowHandle, processId);
            // The freeze is enabled after positioning so the hook's target matches the position
            // just set. Only login windows get a hook.
            EnableLoginMovementFreeze(windowHandle);
        }

        private void HideWindow(int processId)
        {
            if (!embeddedProcesses.TryGetValue(processId, out var process)) return;
            IntPtr windowHandle = GetEmbeddedWindowHandle(processId, process);
            if (windowHandle == IntPtr.Zero) return;
            User32.ShowWindow(windowHandle, User32.SW_HIDE);
            if (overlayWindows.TryGetValue(windowHandle, out var overlay))
            {
                User32.ShowWindow(overlay, User32.SW_HIDE);
            }
            // Edge strips are destroyed rather than hidden. Showing a window again rebuilds them
            // through PositionEmbeddedWindow.
            DestroyEdgeOverlaysForType(currentEdgeOverlayVisibleType);
        }

        private IntPtr GetEmbeddedWindowHandle(int processId, Process process)
        {
            // The handle recorded on the instance is preferred. The process's main window is only
            // a fallback.
            var handle = weChatInstanceManagerService.FindWeChatInstance(processId)?.WindowHandle ?? IntPtr.Zero;
            if (handle != IntPtr.Zero) return handle;
            try
            {
                // Refresh discards cached process data, so HasExited and MainWindowHandle reflect
                // the current state.
                process.Refresh();
                return process.HasExited ? IntPtr.Zero : process.MainWindowHandle;
            }
            catch (Exception)
            {
                // If the process can no longer be queried, it counts as having no window.
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 在微信窗口内指定位置显示覆盖层（子窗口）
        /// </summary>
        private void ShowOverlay(IntPtr hWnd, int x, int y, int w, int h)
        {
            // An existing overlay is reused only while its handle is still a window. Otherwise a
            // new one replaces the stale entry.
            if (overlayWindows.TryGetValue(hWnd, out var existing) && User32.IsWindow(existing))
            {
                User32.MoveWindow(existing, x, y, w, h, true);
                User32.ShowWindow(existing, User32.SW_SHOW);
                return;
            }
            overlayWindows[hWnd] = CreateOverlayChild(hWnd, x, y, w, h);
        }

        private IntPtr CreateOverlayChild(IntPtr parent, int x, int y, int w, int h)
        {
            // The overlay window class is registered once per service, on first use.
            if (!classRegistered)
            {
                RegisterOverlayWindowClass();
                classRegistered = true;
            }
            // As a child of the client window it moves with it and is clipped to it.
            // WS_EX_NOACTIVATE keeps a click on it from activating the window.
            var overlay = User32.CreateWindowEx(User32.WS_EX_NOACTIVATE, OVERLAY_CLASS_NAME, string.Empty,
                User32.WS_CHILD | User32.WS_VISIBLE, x, y, w, h, parent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Insert-after zero puts the overlay at the top of its siblings, so it covers the
            // client's own controls. Its position and size are unchanged.
            User32.SetWindowPos(overlay, IntPtr.Zero, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | User32.SWP_SHOWWINDOW);
            return overlay;
        }

        private void DestroyOverlay(IntPtr hWnd)
        {
            // A window without an overlay is ignored.
            if (overlayWindows.TryGetValue(hWnd, out var overlay))
            {
                User32.DestroyWindow(overlay);
                overlayWindows.Remove(hWnd);
            }
        }

        /// <summary>
        /// 在窗口四边显示边缘遮罩，覆盖微信自身的边框；同一窗口已有遮罩时只调整其位置
        /// </summary>
        private void ShowEdgeOverlaysForType(IntPtr hWnd, WeChatWindowType type)
        {
            // Only one window type's edge strips exist at a time, so switching type destroys the
            // previous set.
            if (currentEdgeOverlayVisibleType != type)
            {
                DestroyEdgeOverlaysForType(currentEdgeOverlayVisibleType);
            }

            User32.GetClientRect(hWnd, out RECT rc);
            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;
            // An empty client area, such as a minimized window, gets no strips. Without this check
            // the strip positions would be wrong; for example, with width 0 the right strip's x
            // would be -thickness.
            if (width <= 0 || height <= 0)
            {
                DestroyEdgeOverlaysForType(type);
                return;
            }
            int thickness = GetEdgeThicknessForType(hWnd, type);
            // The order is top, left, right, bottom, matching the OverlayEdges fields below.
            // Example: an 800×600 client with thickness 4 gives (0,0,800,4), (0,0,4,600),
            // (796,0,4,600) and (0,596,800,4).
            var bounds = new[]
            {
                (x: 0, y: 0, w: width, h: thickness),
                (x: 0, y: 0, w: thickness, h: height),
                (x: width - thickness, y: 0, w: thickness, h: height),
                (x: 0, y: height - thickness, w: width, h: thickness)
            };

            // The strips are reused only when they belong to this same window and the top strip is
            // still alive. Top stands in for all four.
            if (edgeOverlayWindowsByType.TryGetValue(type, out var edges) && edgeOverlayParents.TryGetValue(type, out var parent)
                && parent == hWnd && User32.IsWindow(edges.Top))
            {
                var handles = new[] { edges.Top, edges.Left, edges.Right, edges.Bottom };
                for (int i = 0; i < handles.Length; i++)
                {
                    User32.MoveWindow(handles[i], bounds[i].x, bounds[i].y, bounds[i].w, bounds[i].h, true);
                }
            }
            else
            {
                DestroyEdgeOverlaysForType(type);
                var created = bounds.Select(b => CreateOverlayChild(hWnd, b.x, b.y, b.w, b.h)).ToArray();
                // The parent is recorded next to the strips, so the reuse check above can tell a
                // different window of the same type.
                edgeOverlayWindowsByType[type] = new OverlayEdges { Top = created[0], Left = created[1], Right = created[2], Bottom = created[3] };
                edgeOverlayParents[type] = hWnd;
            }
            currentEdgeOverlayVisibleType = type;
        }

        private void DestroyEdgeOverlaysForType(WeChatWindowType type)
        {
            // A type that has no strips is a no-op.
            if (!edgeOverlayWindowsByType.TryGetValue(type, out var edges)) return;
            foreach (var edge in new[] { edges.Top, edges.Left, edges.Right, edges.Bottom })
            {
                // Zero handles, left when creation failed, are skipped.
                if (edge != IntPtr.Zero) User32.DestroyWindow(edge);
            }
            edgeOverlayWindowsByType.Remove(type);
            edgeOverlayParents.Remove(type);
        }

        /// <summary>
        /// 登录窗口被拖动时移回目标位置
        /// </summary>
        private void EnableLoginMovementFreeze(IntPtr hWnd)
        {
            // Any earlier hook is released first, so at most one freeze hook exists at a time.
            DisableLoginMovementFreeze();
            var instance = weChatInstanceManagerService.GetWeChatInstances().FirstOrDefault(i => i.WindowHandle == hWnd);
            // Only login windows are frozen, so a main window is left free after the unhook above.
            if (instance == null || instance.WindowType != WeChatWindowType.Login) return;

            // The delegate is kept in a field so it stays alive while the native hook holds a
            // pointer to it.
            loginLocationChangedHandler = (hook, eventType, hwnd, idObject, idChild, thread, time) =>
            {
                // idObject 0 is the window itself, so location changes of its child objects are
                // ignored.
                if (hwnd != hWnd || idObject != 0 || hostPanel == null) return;
                User32.GetWindowRect(hwnd, out RECT rect);
                // The screen position is converted to panel client coordinates, which is the space
                // the target is kept in. Example: with target (10,20), a window dragged to (40,20)
                // is moved back to (10,20) at its current size.
                var topLeft = hostPanel.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
                if (topLeft.X != targetX || topLeft.Y != targetY)
                {
                    User32.MoveWindow(hwnd, targetX, targetY, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
                }
            };
            // The hook is limited to the instance's process. Out-of-context callbacks are
            // delivered through this thread's message loop.
            loginLocationHook = User32.SetWinEventHook(User32.EVENT_OBJECT_LOCATIONCHANGE, User32.EVENT_OBJECT_LOCATIONCHANGE,
                IntPtr.Zero, loginLocationChangedHandler, (uint)instance.ProcessId, 0, User32.WINEVENT_OUTOFCONTEXT);
        }

        private void DisableLoginMovementFreeze()
        {
            if (loginLocationHook != IntPtr.Zero)
            {
                User32.UnhookWinEvent(loginLocationHook);
                loginLocationHook = IntPtr.Zero;
            }
        }

        private void Panel_SizeChanged(object? sender, EventArgs e)
        {
            RefreshWindowPosition();
        }

        /// <summary>
        /// 定时检查：已退出的进程移除嵌入，覆盖层跟随窗口
        /// </summary>
        private void PositionTimer_Tick(object? sender, EventArgs e)
        {
            // Skips this tick while an earlier tick is still running, so removal and overlay
            // updates never overlap.
            if (Interlocked.Exchange(ref _monitorRunning, 1) == 1) return;
            try
            {
                // Iterates a snapshot, because RemoveEmbeddedProcess changes the dictionary during
                // the loop.
                foreach (var pair in embeddedProcesses.ToList())
                {
                    bool exited;
                    try
                    {
                        exited = pair.Value.HasExited;
                    }
                    catch (Exception)
                    {
                        // A process whose state cannot be read is treated as exited and removed.
                        exited = true;
                    }
                    if (exited) RemoveEmbeddedProcess(pair.Key);
                }
                if (currentVisibleProcessId != 0 && embeddedProcesses.TryGetValue(currentVisibleProcessId, out var process))
                {
                    // Keeps the overlay aligned with the shown window. A zero handle is passed on
                    // when the window is gone.
                    UpdateOverlayPosition(GetEmbeddedWindowHandle(currentVisibleProcessId, process));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The flag is reset in finally so that an exception does not block all later
                // ticks.
                Interlocked.Exchange(ref _monitorRunning, 0);
            }
        }
    }
}
