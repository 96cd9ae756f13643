/*
 * Takes a screenshot of the whole desktop and puts it on the clipboard, ready to paste into a
 * chat; a copy is kept as PNG under the data folder. With hideWindow the main window is minimized
 * while the picture is taken and restored afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 截图服务
    /// </summary>
    public class ScreenshotService : IScreenshotService
    {
        public async Task TakeScreenshotAsync(bool hideWindow)
        {
            var mainWindow = Application.Current.MainWindow;
            var previousState = mainWindow?.WindowState ?? WindowState.Normal;
            if (hideWindow && mainWindow != null)
            {
                mainWindow.WindowState = WindowState.Minimized;
                // 等待窗口最小化动画结束
                await Task.Delay(400);
            }
            try
            {
                var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
                using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                }
                var directory = Directory.CreateDirectory(Path.Combine(AppDataPathManager.DataDirectory, "Screenshots")).FullName;
                var path = Path.Combine(directory, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                System.Windows.Forms.Clipboard.SetImage(bitmap);
                MessageMonitorLogger.LogDiagInfo($"截图已复制到剪贴板: {path}");
            }
            finally
            {
                if (hideWindow && mainWindow != null)
                {
                    mainWindow.WindowState = previousState;
                    mainWindow.Activate();
                }
            }
        }
    }
}
