/*
 * Embeds the messenger's login or main window into a shared Windows Forms panel and keeps one
 * client visible at a time. EmbedWeChatProcess finds the target window. EmbedWindow then strips
 * its frame styles, reparents it into the panel and sizes it from the shared target fields. For
 * the first embedded client it also hooks panel resizing and starts a 500 ms timer.
 * embeddedProcesses and currentVisibleProcessId are the shared state that SwitchToProcess and the
 * event handlers read and change. Native overlay windows, all of one registered class handled by
 * OverlayWndProc, paint solid colors over set spots and swallow mouse input; Initialize must run
 * before any embedding, because the embedding and position code read hostPanel.
 */
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Infrastructure.WinAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using static MulWeChat.Infrastructure.WinAPI.User32;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 窗口嵌入服务实现
    /// </summary>
    public partial class WindowEmbeddingService : IWindowEmbeddingService
    {
        private readonly IWeChatInstanceManagerService weChatInstanceManagerService;
        private readonly IWeChatDetectionService weChatDetectionService;
        private readonly IWeChatLoginMonitorService weChatLoginMonitorService;

        /// <summary>
        /// 宿主面板
        /// </summary>
        private System.Windows.Forms.Panel hostPanel;

        /// <summary>
        /// 存储进程ID和Process对象的映射
        /// </summary>
        private Dictionary<int, Process> embeddedProcesses;

        /// <summary>
        /// 当前可见的进程ID
        /// </summary>
        private int currentVisibleProcessId;

        /// <summary>
        /// 定时器用于持续调整窗口位置和大小
        /// </summary>
        private System.Windows.Threading.DispatcherTimer positionTimer;

        /// <summary>
        /// 目标位置和尺寸
        /// </summary>
        private int targetX, targetY, targetWidth, targetHeight;

        /// <summary>
        /// 监听器运行标志
        /// </summary>
        private int _monitorRunning = 0;

        /// <summary>
        /// 覆盖层窗口类名
        /// </summary>
        private const string OVERLAY_CLASS_NAME = "WeChatOverlayWindow";

        /// <summary>
        /// 覆盖层窗口句柄字典（微信窗口句柄 -> 覆盖层窗口句柄）
        /// </summary>
        private Dictionary<IntPtr, IntPtr> overlayWindows = new Dictionary<IntPtr, IntPtr>();

        /// <summary>
        /// 登录窗口外缘覆盖层（按窗口类型）
        /// </summary>
        private Dictionary<WeChatWindowType, OverlayEdges> edgeOverlayWindowsByType = new Dictionary<WeChatWindowType, OverlayEdges>();

        /// <summary>
        /// 窗口类是否已注册
        /// </summary>
        private static bool classRegistered = false;

        /// <summary>
        /// 覆盖层窗口过程委托
        /// </summary>
        private MulWeChat.Infrastructure.WinAPI.WndProc overlayWndProc;

        /// <summary>
        /// 外缘覆盖层厚度（像素）
        /// </summary>
        private const int EDGE_INSET_PX = 8;

        /// <summary>
        /// 细边框厚度（像素）
        /// </summary>
        private const int BORDER_LINE_PX = 1;

        /// <summary>
        /// 当前可见的登录窗口类型
        /// </summary>
        private WeChatWindowType currentEdgeOverlayVisibleType;

        /// <summary>
        /// 事件：嵌入状态改变
        /// </summary>
        public event EventHandler<EmbedEventArgs> EmbedStatusChanged;
        /// <summary>
        /// 类构造函数
        /// </summary>
        /// <param name="weChatInstanceManagerService">微信实例管理服务</param>
        /// <param name="weChatDetectionService">微信检测服务</param>
        /// <param name="weChatLoginMonitorService">微信登出检测服务</param>
        public WindowEmbeddingService(
            IWeChatInstanceManagerService weChatInstanceManagerService,
            IWeChatDetectionService weChatDetectionService,
            IWeChatLoginMonitorService weChatLoginMonitorService)
        {
            this.weChatInstanceManagerService = weChatInstanceManagerService;
            this.weChatDetectionService = weChatDetectionService;
            this.weChatLoginMonitorService = weChatLoginMonitorService;

            // Keyed by process id; presence of a key is the "already embedded" test used by
            // EmbedWeChatProcess, SwitchToProcess, the event handlers and HasEmbeddedWindows.
            embeddedProcesses = new Dictionary<int, Process>();

            // Both subscriptions last for the service's lifetime and are removed in Dispose;
            // instance removal, instance update and logout all drop or rebuild an embedding.
            this.weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;
            this.weChatLoginMonitorService.WeChatLogout += OnWeChatLogout;
        }


        /// <summary>
        /// 初始化方法（供DI容器调用）
        /// </summary>
        /// <param name="hostPanel">宿主面板</param>
        public void Initialize(System.Windows.Forms.Panel hostPanel)
        {
            // A null panel throws at once, because EmbedWindow reparents into hostPanel.Handle and
            // CalculateTargetPosition reads the panel's size.
            this.hostPanel = hostPanel ?? throw new ArgumentNullException(nameof(hostPanel));
        }

        #region IWindowEmbeddingService 实现

        public bool EmbedWeChatProcess(int processId, WeChatWindowType windowType = WeChatWindowType.Login)
        {
            try
            {
                // An already embedded process is only brought to the front; its window is not
                // searched for or restyled again, and the call reports true.
                if (embeddedProcesses.ContainsKey(processId))
                {
                    SwitchToProcess(processId);
                    return true;
                }

                // GetProcessById throws for an id with no running process; the catch below turns
                // that into a false result and an IsEmbedded false event.
                var process = Process.GetProcessById(processId);
                if (process == null || process.HasExited)
                {
                    process?.Dispose();
                    OnEmbedStatusChanged(false);
                    return false;
                }

                IntPtr targetWindowHandle = IntPtr.Zero;
                // Any window type other than Login or Main uses the login window search, the same
                // as Login.
                switch (windowType)
                {
                    case WeChatWindowType.Login:
                        targetWindowHandle = FindWeChatLoginWindow(processId);
                        break;
                    case WeChatWindowType.Main:
                        targetWindowHandle = FindWeChatMainWindow(processId);
                        break;
                    default:
                        targetWindowHandle = FindWeChatLoginWindow(processId);
                        break;
                }

                // When the typed search finds nothing, the process main window handle is tried;
                // embedding fails only if that is also zero.
                if (targetWindowHandle == IntPtr.Zero)
                {
                    targetWindowHandle = process.MainWindowHandle;
                    if (targetWindowHandle == IntPtr.Zero)
                    {
                        process.Dispose();
                        OnEmbedStatusChanged(false);
                        return false;
                    }
                }

                return EmbedWindow(process, targetWindowHandle, windowType);
            }
            catch (Exception)
            {
                OnEmbedStatusChanged(false);
                return false;
            }
        }

        public void SwitchToProcess(int processId)
        {
            // Ids that were never embedded are ignored without raising an event.
            if (!embeddedProcesses.ContainsKey(processId))
            {
                return;
            }

            // 获取微信实例
            var instance = weChatInstanceManagerService.FindWeChatInstance(processId);
            // A process the instance manager no longer knows is dropped from the map without any
            // event, and the visible window stays as it was.
            if (instance == null)
            {
                embeddedProcesses.Remove(processId);
                return;
            }

            // Zero means nothing has been shown yet; switching to the id that is already current
            // hides and then shows the same window.
            if (currentVisibleProcessId != 0 && embeddedProcesses.ContainsKey(currentVisibleProcessId))
            {
                HideWindow(currentVisibleProcessId);
            }

            ShowWindow(processId);
            currentVisibleProcessId = processId;

            OnEmbedStatusChanged(true);
        }

        public void RemoveAllEmbeddedWindows()
        {
            // The keys are copied into a list first, so the loop never enumerates the dictionary
            // itself while RemoveEmbeddedProcess runs for each id.
            var processIds = embeddedProcesses.Keys.ToList();
            foreach (var processId in processIds)
            {
                RemoveEmbeddedProcess(processId);
            }
        }

        public List<int> GetAllEmbeddedProcessIds()
        {
            // Returns a new list, so callers cannot change the map through it.
            return embeddedProcesses.Keys.ToList();
        }

        public int GetCurrentVisibleProcessId()
        {
            // Zero while no process has been shown.
            return currentVisibleProcessId;
        }

        public bool HasEmbeddedWindows()
        {
            return embeddedProcesses.Count > 0;
        }

        #endregion

        #region IDisposable 实现

        public void Dispose()
        {
            // Embedded windows are removed while hostPanel and the timer still exist. Only then is
            // the timer stopped, the resize handler detached and the service events unsubscribed,
            // and the overlays are destroyed last.
            RemoveAllEmbeddedWindows();

            if (positionTimer != null)
            {
                positionTimer.Stop();
                positionTimer = null;
            }

            if (hostPanel != null)
            {
                hostPanel.SizeChanged -= Panel_SizeChanged;
                hostPanel = null;
            }

            // 取消订阅实例管理服务事件
            if (weChatInstanceManagerService != null)
            {
                weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            }

            // 取消订阅登出检测服务事件
            if (weChatLoginMonitorService != null)
            {
                weChatLoginMonitorService.WeChatLogout -= OnWeChatLogout;
            }

            HideOverlay();
        }

        #endregion

        #region 窗口查找

        private IntPtr FindWeChatMainWindow(int processId)
        {
            return WindowHelper.FindMainWeChatWindow(processId);
        }

        private IntPtr FindWeChatLoginWindow(int processId)
        {
            return WindowHelper.FindWeChatLoginWindow(processId);
        }

        #endregion

        #region 窗口嵌入

        private bool EmbedWindow(Process process, IntPtr windowHandle, WeChatWindowType windowType)
        {
            try
            {
                // The previously visible client is hidden before the new one becomes current, so
                // only one embedded window is shown at a time.
                if (currentVisibleProcessId != 0 && embeddedProcesses.ContainsKey(currentVisibleProcessId))
                {
                    HideWindow(currentVisibleProcessId);
                }
                // Indexer assignment adds or replaces, so a repeated id does not throw.
                embeddedProcesses[process.Id] = process;

                // The chosen handle and type are stored on the instance record; OnInstanceChanged
                // later re-embeds with this WindowType.
                var instance = weChatInstanceManagerService.FindWeChatInstance(process.Id);
                if (instance != null)
                {
                    instance.WindowHandle = windowHandle;
                    instance.WindowType = windowType;
                }

                currentVisibleProcessId = process.Id;

                var weChatVersion = weChatDetectionService.DetectWeChatVersion();

                IntPtr style = GetWindowLong(windowHandle, GWL_STYLE);
                // WS_BORDER and WS_DLGFRAME together make up WS_CAPTION, so clearing them removes
                // the title bar for every version before the version-specific steps.
                SetWindowLong(windowHandle, GWL_STYLE, (IntPtr)((long)style & ~(long)(WS_BORDER | WS_DLGFRAME)));

                // Version40 and Version39 also lose the thick frame and the edge extended styles;
                // any other version keeps them.
                if (weChatVersion == WeChatVersion.Version40)
                {
                    RemoveWindowBorderStyles(windowHandle);
                }
                else if (weChatVersion == WeChatVersion.Version39)
                {
                    RemoveWindowBorderStyles(windowHandle);
                }

                // After reparenting, the window's position is relative to the panel's client area,
                // which is the space the target fields are computed in.
                SetParent(windowHandle, hostPanel.Handle);

                // CalculateTargetPosition writes the shared target fields that MoveWindow reads on
                // the next line.
                CalculateTargetPosition(windowHandle, windowType);
                MoveWindow(windowHandle, targetX, targetY, targetWidth, targetHeight, true);
                User32.ShowWindow(windowHandle, SW_SHOW);

                // Count is 1 only right after the first process is added, so the resize handler
                // and the 500 ms timer are set up for the first client; an existing timer object
                // is reused.
                if (embeddedProcesses.Count == 1)
                {
                    hostPanel.SizeChanged += Panel_SizeChanged;
                    if (positionTimer == null)
                    {
                        InitializePositionTimer();
                    }
                    positionTimer.Start();
                }

                OnEmbedStatusChanged(true);

                // Edge overlays and the movement freeze are set up for both window types; the
                // corner overlay only for Main.
                ShowEdgeOverlaysForType(windowHandle, windowType);
                EnableLoginMovementFreeze(windowHandle);

                if (windowType == WeChatWindowType.Main)
                {
                    ShowOverlayWithDpiScaling(windowHandle);

                    // Only Version39 main windows are maximized after embedding.
                    if (weChatVersion == WeChatVersion.Version39)
                    {
                        MaximizeWeChatWindow(windowHandle);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                OnEmbedStatusChanged(false);
                return false;
            }
        }

        #endregion

        #region 样式处理

        /// <summary>
        /// Clears WS_THICKFRAME from the style and WS_EX_STATICEDGE and WS_EX_WINDOWEDGE from the
        /// extended style, so the window has no resizing frame or 3D edge inside the panel.
        /// </summary>
        private void RemoveWindowBorderStyles(IntPtr windowHandle)
        {
            IntPtr style = GetWindowLong(windowHandle, GWL_STYLE);
            SetWindowLong(windowHandle, GWL_STYLE, (IntPtr)((long)style & ~(long)WS_THICKFRAME));

            IntPtr exStyle = GetWindowLong(windowHandle, GWL_EXSTYLE);
            exStyle = (IntPtr)((long)exStyle & ~WS_EX_STATICEDGE);
            exStyle = (IntPtr)((long)exStyle & ~WS_EX_WINDOWEDGE);
            SetWindowLong(windowHandle, GWL_EXSTYLE, exStyle);
        }

        /// <summary>
        /// Turns the window back into a top-level window with a caption by clearing WS_CHILD and
        /// setting WS_CAPTION; any failure is ignored.
        /// </summary>
        private void RestoreWindowStyle(IntPtr windowHandle)
        {
            try
            {
                IntPtr style = GetWindowLong(windowHandle, GWL_STYLE);
                style = (IntPtr)((long)style & ~(long)WS_CHILD);
                style = (IntPtr)((long)style | WS_CAPTION);
                SetWindowLong(windowHandle, GWL_STYLE, style);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 位置计算

        private void CalculateTargetPosition(IntPtr windowHandle, WeChatWindowType windowType)
        {
            // Login windows keep their current outer size and are centered in the panel, with
            // integer division truncating. Example: an 800x600 panel and a 380x500 window give x
            // 210, y 50; a window larger than the panel gets a negative offset.
            if (windowType == WeChatWindowType.Login)
            {
                RECT clientRect;
                // GetWindowRect gives screen coordinates, but only the width and height taken from
                // it are used.
                User32.GetWindowRect(windowHandle, out clientRect);
                int clientWidth = clientRect.Right - clientRect.Left;
                int clientHeight = clientRect.Bottom - clientRect.Top;

                targetX = (hostPanel.Width - clientWidth) / 2;
                targetY = (hostPanel.Height - clientHeight) / 2;

                targetWidth = clientWidth;
                targetHeight = clientHeight;
            }
            else
            {
                // Main windows fill the panel from 0,0; since titleHeight is 0, the height is the
                // panel height.
                int titleHeight = 0;
                targetX = 0;
                targetY = 0;
                targetWidth = hostPanel.Width;
                targetHeight = hostPanel.Height + Math.Abs(titleHeight);
            }
        }

        #endregion

        #region 窗口状态管理

        /// <summary>
        /// Public, so callers can maximize any handle; zero handles and windows that are already
        /// maximized are left alone.
        /// </summary>
        public void MaximizeWeChatWindow(IntPtr windowHandle)
        {
            try
            {
                if (windowHandle == IntPtr.Zero)
                {
                    return;
                }

                if (IsZoomed(windowHandle))
                {
                    return;
                }

                // A minimized window is restored first and then maximized.
                if (IsIconic(windowHandle))
                {
                    User32.ShowWindow(windowHandle, SW_RESTORE);
                }

                User32.ShowWindow(windowHandle, SW_MAXIMIZE);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 定时器管理

        private void InitializePositionTimer()
        {
            // Created once and kept; DispatcherTimer raises Tick on the thread that created it,
            // here every 500 ms, into PositionTimer_Tick.
            positionTimer = new System.Windows.Threading.DispatcherTimer();
            positionTimer.Interval = TimeSpan.FromMilliseconds(500);
            positionTimer.Tick += PositionTimer_Tick;
        }

        #endregion

        #region 覆盖层管理

        /// <summary>
        /// Computes the DPI-scaled bounds and hands them to ShowOverlay; any exception is
        /// swallowed, so embedding still reports success.
        /// </summary>
        private void ShowOverlayWithDpiScaling(IntPtr windowHandle)
        {
            try
            {
                var (x, y, width, height) = CalculateOverlayBounds(windowHandle);
                ShowOverlay(windowHandle, x, y, width, height);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bounds are in the given window's client coordinates. The logical size is 132x26 for
        /// Version39 and 180x35 otherwise, scaled by the window's DPI scale and truncated, and
        /// placed flush with the client area's right edge at the top. Example: Version39, scale 1.5
        /// and client width 1000 give 198x39 at x 802, y 0.
        /// </summary>
        private (int x, int y, int width, int height) CalculateOverlayBounds(IntPtr windowHandle)
        {
            double dpiScale = WindowHelper.GetDpiScale(windowHandle);

            var version = weChatDetectionService.DetectWeChatVersion();

            int overlayWidthLogical;
            int overlayHeightLogical;

            if (version == WeChatVersion.Version39)
            {
                overlayWidthLogical = 132;
                overlayHeightLogical = 26;
            }
            else
            {
                overlayWidthLogical = 180;
                overlayHeightLogical = 35;
            }

            int overlayWidth = (int)(overlayWidthLogical * dpiScale);
            int overlayHeight = (int)(overlayHeightLogical * dpiScale);

            RECT clientRect;
            User32.GetClientRect(windowHandle, out clientRect);

            int x = clientRect.Right - clientRect.Left - overlayWidth;
            int y = 0;

            return (x, y, overlayWidth, overlayHeight);
        }

        /// <summary>
        /// Moves an existing overlay to freshly computed bounds; windows with no overlay entry, or
        /// with a zero handle stored, are skipped.
        /// </summary>
        private void UpdateOverlayPosition(IntPtr windowHandle)
        {
            try
            {
                if (!overlayWindows.ContainsKey(windowHandle))
                {
                    return;
                }

                IntPtr overlayHandle = overlayWindows[windowHandle];

                if (overlayHandle == IntPtr.Zero)
                {
                    return;
                }

                var (x, y, width, height) = CalculateOverlayBounds(windowHandle);
                User32.MoveWindow(overlayHandle, x, y, width, height, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// EDGE_INSET_PX scaled by DPI and truncated, never below 1; example: scale 1.25 gives 10
        /// pixels.
        /// </summary>
        private int GetEdgeThickness(IntPtr windowHandle)
        {
            double dpiScale = WindowHelper.GetDpiScale(windowHandle);

            var px = (int)(EDGE_INSET_PX * dpiScale);
            return px > 0 ? px : 1;
        }

        /// <summary>
        /// Returns the same thickness whatever the type.
        /// </summary>
        private int GetEdgeThicknessForType(IntPtr windowHandle, WeChatWindowType type)
        {
            return GetEdgeThickness(windowHandle);
        }

        private void RegisterOverlayWindowClass()
        {
            try
            {
                // The delegate is kept in a field so it stays reachable while native code can call
                // it; a delegate referenced only by the struct could be garbage collected.
                overlayWndProc = OverlayWndProc;

                // The class background brush uses the version's default overlay color; hInstance
                // is zero.
                WNDCLASS wc = new WNDCLASS
                {
                    lpfnWndProc = overlayWndProc,
                    hInstance = IntPtr.Zero,
                    lpszClassName = OVERLAY_CLASS_NAME,
                    hbrBackground = GDI32.CreateSolidBrush(GetDefaultOverlayColor())
                };

                User32.RegisterClass(ref wc);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Window procedure shared by every overlay of this class. It paints a solid color, plus a
        /// thin border on login edge overlays, and swallows mouse input without default handling.
        /// </summary>
        private IntPtr OverlayWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            const uint WM_ERASEBKGND = 0x0014;
            const uint WM_PAINT = 0x000F;
            const uint WM_SETTEXT = 0x000C;
            const uint WM_GETTEXT = 0x000D;
            const uint WM_MOUSEACTIVATE = 0x0021;
            const uint WM_NCHITTEST = 0x0084;
            const uint WM_LBUTTONDOWN = 0x0201;
            const uint WM_LBUTTONUP = 0x0202;
            const uint WM_LBUTTONDBLCLK = 0x0203;
            const uint WM_RBUTTONDOWN = 0x0204;
            const uint WM_RBUTTONUP = 0x0205;
            const uint WM_MBUTTONDOWN = 0x0207;
            const uint WM_MBUTTONUP = 0x0208;
            const uint WM_MOUSEMOVE = 0x0200;

            switch (msg)
            {
                // Fills the whole client area with the color chosen for this overlay and draws the
                // border, creating and deleting a brush each time; an exception falls through to
                // DefWindowProc.
                case WM_ERASEBKGND:
                    try
                    {
                        IntPtr hdc = wParam;
                        RECT clientRect;
                        User32.GetClientRect(hWnd, out clientRect);
                        IntPtr brush = GDI32.CreateSolidBrush(GetOverlayColorForWindow(hWnd));
                        User32.FillRect(hdc, ref clientRect, brush);
                        User32.DeleteObject(brush);
                        DrawOuterEdgeBorder(hWnd, hdc);
                        return IntPtr.Zero;
                    }
                    catch { }
                    break;

                // Paints only the invalid rectangle between BeginPaint and EndPaint, with the same
                // color and border as erasing.
                case WM_PAINT:
                    try
                    {
                        PAINTSTRUCT ps = new PAINTSTRUCT();
                        IntPtr hdc = User32.BeginPaint(hWnd, ref ps);
                        IntPtr brush = GDI32.CreateSolidBrush(GetOverlayColorForWindow(hWnd));
                        User32.FillRect(hdc, ref ps.rcPaint, brush);
                        User32.DeleteObject(brush);
                        DrawOuterEdgeBorder(hWnd, hdc);
                        User32.EndPaint(hWnd, ref ps);
                        return IntPtr.Zero;
                    }
                    catch { }
                    break;

                // Text messages get the default handling.
                case WM_SETTEXT:
                case WM_GETTEXT:
                    break;

                case WM_MOUSEACTIVATE:
                    // 4 is MA_NOACTIVATEANDEAT in Win32, so clicking an overlay neither activates
                    // it nor passes the click on.
                    return new IntPtr(4);

                case WM_NCHITTEST:
                    // 1 is HTCLIENT, so the whole overlay counts as client area and mouse input
                    // arrives as the client messages consumed below.
                    return new IntPtr(1);

                // Mouse button and move messages return zero and never reach DefWindowProc.
                case WM_LBUTTONDOWN:
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                case WM_RBUTTONDOWN:
                case WM_RBUTTONUP:
                case WM_MBUTTONDOWN:
                case WM_MBUTTONUP:
                case WM_MOUSEMOVE:
                    return IntPtr.Zero;
            }

            return User32.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Handles of the four edge overlay windows kept for one window type.
        /// </summary>
        private class OverlayEdges
        {
            public IntPtr Top;
            public IntPtr Left;
            public IntPtr Right;
            public IntPtr Bottom;
        }

        /// <summary>
        /// A null set matches no handle.
        /// </summary>
        private static bool MatchesOverlayEdges(OverlayEdges edges, IntPtr hWnd)
        {
            if (edges == null)
            {
                return false;
            }

            return hWnd == edges.Top || hWnd == edges.Left || hWnd == edges.Right || hWnd == edges.Bottom;
        }

        /// <summary>
        /// Only login edge overlays get a line of BORDER_LINE_PX: the left overlay along its left
        /// side, the right along its right, the top along its top and the bottom along its bottom.
        /// Example: a right overlay 10 pixels wide gets a line from x 9 to x 10.
        /// </summary>
        private void DrawOuterEdgeBorder(IntPtr hWnd, IntPtr hdc)
        {
            try
            {
                if (!edgeOverlayWindowsByType.TryGetValue(WeChatWindowType.Login, out var edges))
                {
                    return;
                }

                if (!MatchesOverlayEdges(edges, hWnd))
                {
                    return;
                }

                RECT rc;
                User32.GetClientRect(hWnd, out rc);

                var borderBrush = GDI32.CreateSolidBrush((uint)0x000000);

                if (hWnd == edges.Left)
                {
                    var rect = new RECT { Left = 0, Top = 0, Right = BORDER_LINE_PX, Bottom = rc.Bottom };
                    User32.FillRect(hdc, ref rect, borderBrush);
                }
                else if (hWnd == edges.Right)
                {
                    var rect = new RECT { Left = rc.Right - BORDER_LINE_PX, Top = 0, Right = rc.Right, Bottom = rc.Bottom };
                    User32.FillRect(hdc, ref rect, borderBrush);
                }
                else if (hWnd == edges.Top)
                {
                    var rect = new RECT { Left = 0, Top = 0, Right = rc.Right, Bottom = BORDER_LINE_PX };
                    User32.FillRect(hdc, ref rect, borderBrush);
                }
                else if (hWnd == edges.Bottom)
                {
                    var rect = new RECT { Left = 0, Top = rc.Bottom - BORDER_LINE_PX, Right = rc.Right, Bottom = rc.Bottom };
                    User32.FillRect(hdc, ref rect, borderBrush);
                }

                User32.DeleteObject(borderBrush);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Colors are COLORREF values passed to CreateSolidBrush; Version40 gets 0xEDEDED and every
        /// other version 0xF5F5F5.
        /// </summary>
        private uint GetDefaultOverlayColor()
        {
            var version = weChatDetectionService.DetectWeChatVersion();

            if (version != WeChatVersion.Version40)
            {
                return 0xF5F5F5;
            }
            else
            {
                return 0xEDEDED;
            }
        }

        /// <summary>
        /// Color chosen per window at paint time. Any version other than Version40 always gets
        /// 0xF5F5F5. For Version40, a corner overlay from overlayWindows gets 0xEDEDED and any
        /// other overlay, login edge overlays included, gets 0xFFFFFF.
        /// </summary>
        private uint GetOverlayColorForWindow(IntPtr hWnd)
        {
            var version = weChatDetectionService.DetectWeChatVersion();

            if (version != WeChatVersion.Version40)
            {
                return 0xF5F5F5;
            }

            if (overlayWindows.Values.Contains(hWnd))
            {
                return 0xEDEDED;
            }

            if (edgeOverlayWindowsByType.TryGetValue(WeChatWindowType.Login, out var edges))
            {
                if (MatchesOverlayEdges(edges, hWnd))
                {
                    return 0xFFFFFF;
                }
            }

            return 0xFFFFFF;
        }

        /// <summary>
        /// Destroys every corner overlay and clears the map, then destroys the Main and Login edge
        /// overlays.
        /// </summary>
        private void HideOverlay()
        {
            foreach (var overlayHandle in overlayWindows.Values)
            {
                User32.DestroyWindow(overlayHandle);
            }

            overlayWindows.Clear();

            DestroyEdgeOverlaysForType(WeChatWindowType.Main);
            DestroyEdgeOverlaysForType(WeChatWindowType.Login);
        }
        #endregion

        #region 事件处理

        private void OnEmbedStatusChanged(bool isEmbedded)
        {
            // Raised synchronously on the calling thread; both the success and the failure paths
            // above report through here.
            EmbedStatusChanged?.Invoke(this, new EmbedEventArgs { IsEmbedded = isEmbedded });
        }

        #endregion


        #region 事件处理

        /// <summary>
        /// 处理微信实例管理服务的实例变化事件
        /// </summary>
        private void OnInstanceChanged(object sender, WeChatInstanceChangedEventArgs e)
        {
            try
            {
                // A removed instance drops its embedding; a null instance is ignored.
                if (e.ChangeType == WeChatInstanceChangeType.Removed)
                {
                    if (e.Instance != null)
                    {
                        RemoveEmbeddedProcess(e.Instance.ProcessId);
                    }
                }
                else if (e.ChangeType == WeChatInstanceChangeType.Updated)
                {
                    // An embedded instance that is updated is removed and embedded again with its
                    // current WindowType; updates for processes that are not embedded are ignored.
                    if (embeddedProcesses.ContainsKey(e.Instance.ProcessId))
                    {
                        RemoveEmbeddedProcess(e.Instance.ProcessId);
                        EmbedWeChatProcess(e.Instance.ProcessId, e.Instance.WindowType);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 处理微信登出事件
        /// </summary>
        private void OnWeChatLogout(object sender, WeChatLoginEventArgs e)
        {
            try
            {
                // Logout of a process that is not embedded is ignored, and exceptions are
                // swallowed so none escape into the monitor service's event.
                if (embeddedProcesses.ContainsKey(e.ProcessId))
                {
                    RemoveEmbeddedProcess(e.ProcessId);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        private nint loginLocationHook = IntPtr.Zero;
        private MulWeChat.Infrastructure.WinAPI.User32.WinEventDelegate loginLocationChangedHandler;

    }
}
