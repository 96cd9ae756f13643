/*
 * Puts content into the chat client's input box through UI Automation (FlaUI.UIA3): the input box
 * is the client window's first editable control; text and files go in through the clipboard and a
 * paste, so what the box already holds is kept, and sending presses Enter in the box.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using FlaUI.UIA3;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// FlaUI 自动化辅助
    /// </summary>
    public static class FlaUIHelper
    {
        public static Task<bool> SetWeChatInputTextAsync(IntPtr hWnd, string text) =>
            PasteIntoInputAsync(hWnd, () => System.Windows.Clipboard.SetText(text));

        public static Task<bool> SetWeChatInputFileAsync(IntPtr hWnd, string filePath) =>
            PasteIntoInputAsync(hWnd, () => System.Windows.Clipboard.SetFileDropList(new StringCollection { filePath }));

        public static Task<bool> SendCurrentInputAsync(IntPtr hWnd)
        {
            return Task.Run(() =>
            {
                try
                {
                    using var automation = new UIA3Automation();
                    var input = FindInputBox(automation, hWnd);
                    if (input == null) return false;
                    input.Focus();
                    Keyboard.Type(VirtualKeyShort.RETURN);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageMonitorLogger.LogDiagError($"发送输入框内容失败: {ex.Message}");
                    return false;
                }
            });
        }

        public static async Task<bool> SendWeChatTextAsync(IntPtr hWnd, string text) =>
            await SetWeChatInputTextAsync(hWnd, text) && await SendCurrentInputAsync(hWnd);

        public static async Task<bool> SendWeChatFileAndSendAsync(IntPtr hWnd, string filePath) =>
            await SetWeChatInputFileAsync(hWnd, filePath) && await SendCurrentInputAsync(hWnd);

        /// <summary>
        /// 列出窗口内可编辑控件（调试用）
        /// </summary>
        public static List<string> GetEditableControlsInfo(IntPtr hWnd)
        {
            var result = new List<string>();
            try
            {
                using var automation = new UIA3Automation();
                var window = automation.FromHandle(hWnd);
                foreach (var element in window.FindAllDescendants(cf => cf.ByControlType(ControlType.Edit).Or(cf.ByControlType(ControlType.Document))))
                {
                    result.Add($"{element.ControlType} Name={element.Properties.Name.ValueOrDefault} AutomationId={element.Properties.AutomationId.ValueOrDefault} Class={element.Properties.ClassName.ValueOrDefault}");
                }
            }
            catch (Exception ex)
            {
                result.Add($"读取控件失败: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// 把剪贴板内容粘贴到当前前台窗口（供没有可识别输入框的 4.0 界面使用）
        /// </summary>
        internal static Task<bool> PasteIntoForegroundAsync(Action fillClipboard, bool send) =>
            PasteAsync(fillClipboard, () => true, send);

        private static Task<bool> PasteIntoInputAsync(IntPtr hWnd, Action fillClipboard) =>
            PasteAsync(fillClipboard, () =>
            {
                using var automation = new UIA3Automation();
                var input = FindInputBox(automation, hWnd);
                input?.Focus();
                return input != null;
            }, false);

        /// <summary>
        /// 在 UI 线程填充剪贴板，定位目标后按 Ctrl+V（需要时再按 Enter）
        /// </summary>
        private static async Task<bool> PasteAsync(Action fillClipboard, Func<bool> focusTarget, bool send)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(fillClipboard);
                return await Task.Run(() =>
                {
                    if (!focusTarget()) return false;
                    Keyboard.TypeSimultaneously(VirtualKeyShort.CONTROL, VirtualKeyShort.KEY_V);
                    if (send) Keyboard.Type(VirtualKeyShort.RETURN);
                    return true;
                });
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"粘贴失败: {ex.Message}");
                return false;
            }
        }

        private static AutomationElement? FindInputBox(UIA3Automation automation, IntPtr hWnd)
        {
            var window = automation.FromHandle(hWnd);
            return window.FindFirstDescendant(cf => cf.ByControlType(ControlType.Edit));
        }
    }
}
