/*
 * The avatar capture half of WeChatAccountInfoService: the account's avatar is cut out of the
 * client's main window, from the top of its left sidebar, and saved as a JPEG file.
 */
using System;
using System.IO;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    public partial class WeChatAccountInfoService
    {
        /// <summary>
        /// 从微信主窗口截取头像并保存，成功返回 true
        /// </summary>
        public bool CaptureWeChatAvatar(int processId, string avatarFilePath, string wxId)
        {
            try
            {
                // The top-level lookup is tried first. When it returns no handle, the handle
                // stored on the managed instance is the fallback.
                var hWnd = WindowHelper.FindMainWeChatWindow(processId);
                if (hWnd == IntPtr.Zero)
                {
                    // 主窗口已嵌入面板，不再是顶层窗口
                    hWnd = _weChatInstanceManagerService.FindWeChatInstance(processId)?.WindowHandle ?? IntPtr.Zero;
                }
                if (hWnd == IntPtr.Zero)
                {
                    MessageMonitorLogger.LogDiagWarning($"未找到主窗口，无法截取头像，PID: {processId}，WxId: {wxId}");
                    return false;
                }

                // 侧边栏顶部头像的位置（逻辑像素）
                bool isVersion40 = _weChatDetectionService.DetectWeChatVersion() == WeChatVersion.Version40;
                // Offsets and size depend on the client generation: 4.0 uses 14, 40 and 36, every
                // other result 12, 26 and 34. If GetDpiScale returns 1.5, a 4.0 window is cut at
                // (21, 60) as a 54-pixel square.
                int left = isVersion40 ? 14 : 12, top = isVersion40 ? 40 : 26, size = isVersion40 ? 36 : 34;
                double scale = GetDpiScale(hWnd);

                // The int casts truncate, so fractional scaled values round down.
                using var bitmap = CaptureWindowRegion(hWnd, (int)(left * scale), (int)(top * scale), (int)(size * scale), (int)(size * scale));
                // A failed capture writes no file.
                if (bitmap == null)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(avatarFilePath)!);
                bitmap.Save(avatarFilePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                return true;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"截取头像失败，PID: {processId}，WxId: {wxId}，{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Renders the whole window with PrintWindow into a bitmap of the window rectangle's size,
        /// then crops a rectangle given in client coordinates. Returns null when the window has no
        /// size, rendering fails, or the rectangle does not fit.
        /// </summary>
        private System.Drawing.Bitmap? CaptureUsingPrintWindow(IntPtr hWnd, int x, int y, int width, int height)
        {
            User32.GetWindowRect(hWnd, out RECT windowRect);
            int windowWidth = windowRect.Right - windowRect.Left;
            int windowHeight = windowRect.Bottom - windowRect.Top;
            if (windowWidth <= 0 || windowHeight <= 0)
            {
                return null;
            }

            using var whole = new System.Drawing.Bitmap(windowWidth, windowHeight);
            using (var graphics = System.Drawing.Graphics.FromImage(whole))
            {
                IntPtr hdc = graphics.GetHdc();
                try
                {
                    if (!User32.PrintWindow(hWnd, hdc, User32.PW_RENDERFULLCONTENT))
                    {
                        return null;
                    }
                }
                finally
                {
                    // Runs before the Graphics is disposed, including on the early return, so the
                    // device context is always released.
                    graphics.ReleaseHdc(hdc);
                }
            }

            // 客户区坐标换算为窗口坐标
            var origin = new POINT { x = 0, y = 0 };
            // The client origin in screen coordinates, minus the window's top-left corner, gives
            // the frame offset. For example, a window at (100, 50) with its client origin at (108,
            // 81) and x = 21 gives offsetX 29 and, with y = 60, offsetY 91.
            User32.ClientToScreen(hWnd, ref origin);
            int offsetX = origin.x - windowRect.Left + x;
            int offsetY = origin.y - windowRect.Top + y;
            // Clone throws for a rectangle outside the bitmap, so that case returns null instead.
            if (offsetX < 0 || offsetY < 0 || offsetX + width > windowWidth || offsetY + height > windowHeight)
            {
                return null;
            }
            // Clone produces a separate bitmap, so it stays valid after the whole-window bitmap is
            // disposed when the method ends.
            return whole.Clone(new System.Drawing.Rectangle(offsetX, offsetY, width, height), whole.PixelFormat);
        }
    }
}
