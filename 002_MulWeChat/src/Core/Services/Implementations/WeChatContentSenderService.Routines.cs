/*
 * The other half of WeChatContentSenderService: which client window receives the contents (the
 * given instance, else the one selected in the avatar list), and the 4.0 routines. The 4.0 client
 * draws its input box itself, so each item is pasted into the foreground client window through
 * the clipboard, and sending presses Enter after each item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    public partial class WeChatContentSenderService : IScriptService
    {
        /// <summary>
        /// 获取目标微信窗口：指定实例（进程 ID），为空则使用选中的实例
        /// </summary>
        private IntPtr GetWeChatWindowHandle(string? weChatInstanceId)
        {
            var instances = _instanceManagerService.GetWeChatInstances();
            var instance = int.TryParse(weChatInstanceId, out int processId)
                ? _instanceManagerService.FindWeChatInstance(processId)
                : instances.FirstOrDefault(i => i.IsSelected);
            if (instance == null) return IntPtr.Zero;
            if (instance.WindowHandle != IntPtr.Zero && instance.WindowType == WeChatWindowType.Main) return instance.WindowHandle;
            var handle = FindWindowByProcessId(instance.ProcessId);
            return handle != IntPtr.Zero ? handle : WindowHelper.FindMainWeChatWindow(instance.ProcessId);
        }

        private Task<bool> CopyMultipleContentsForWeChat40Async(List<ScriptContentItem> contents, IntPtr weChatHandle) =>
            PasteContentsForWeChat40Async(contents, weChatHandle, false);

        private Task<bool> CopyAndSendMultipleContentsForWeChat40Async(List<ScriptContentItem> contents, IntPtr weChatHandle) =>
            PasteContentsForWeChat40Async(contents, weChatHandle, true);

        private static async Task<bool> PasteContentsForWeChat40Async(List<ScriptContentItem> contents, IntPtr weChatHandle, bool send)
        {
            User32.SetForegroundWindow(weChatHandle);
            await Task.Delay(150);
            bool allSuccess = true;
            foreach (var item in contents)
            {
                if (string.IsNullOrEmpty(item.Content)) continue;
                Action? fill = item.Type?.ToLower() switch
                {
                    "text" => () => System.Windows.Clipboard.SetText(item.Content),
                    "image" or "file" or "video" or "audio" when File.Exists(item.Content) =>
                        () => System.Windows.Clipboard.SetFileDropList(new StringCollection { item.Content }),
                    _ => null
                };
                if (fill == null || !await FlaUIHelper.PasteIntoForegroundAsync(fill, send))
                {
                    allSuccess = false;
                }
                await Task.Delay(150);
            }
            return allSuccess;
        }
    }
}
