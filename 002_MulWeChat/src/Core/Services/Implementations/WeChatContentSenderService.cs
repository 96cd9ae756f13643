/*
 * Pastes a list of script items into a chat window's input box through UI automation, and can send
 * them afterwards. Both public entry points do the same steps in order. They drop file-type items
 * whose path does not exist, resolve the target window handle, and pick the 3.9 or Version40
 * routine from the detected version. If anything was skipped, they list the skipped paths in a
 * modal error dialog on the UI thread. The 3.9 send path reuses the copy-only routine and then
 * sends whatever the input box holds. After a fully successful run with nothing skipped, a
 * non-member in paid mode has a stored usage counter incremented and sees the membership dialog
 * once that count passes five.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信内容发送服务实现
    /// </summary>
    public partial class WeChatContentSenderService : IWeChatContentSenderService
    {
        private readonly IWeChatInstanceManagerService _instanceManagerService;
        /// <summary>
        /// Queried once per public call, so the version routine is chosen again on every call
        /// rather than cached.
        /// </summary>
        private readonly IWeChatDetectionService _weChatDetectionService;
        /// <summary>
        /// Works with _pricingModeService to gate usage counting: only callers who are not VIP
        /// while paid mode is on are counted.
        /// </summary>
        private readonly IMembershipStatusService _membershipStatusService;
        private readonly IPricingModeService _pricingModeService;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WeChatContentSenderService(
            IWeChatInstanceManagerService instanceManagerService,
            IWeChatDetectionService weChatDetectionService,
            IMembershipStatusService membershipStatusService,
            IPricingModeService pricingModeService)
        {
            // Every dependency is required, so a null one fails here at construction instead of
            // midway through a paste.
            _instanceManagerService = instanceManagerService ?? throw new ArgumentNullException(nameof(instanceManagerService));
            _weChatDetectionService = weChatDetectionService ?? throw new ArgumentNullException(nameof(weChatDetectionService));
            _membershipStatusService = membershipStatusService ?? throw new ArgumentNullException(nameof(membershipStatusService));
            _pricingModeService = pricingModeService ?? throw new ArgumentNullException(nameof(pricingModeService));
        }

        /// <summary>
        /// 根据进程ID查找微信窗口句柄（通过枚举所有窗口匹配进程ID）
        /// </summary>
        /// <param name="processId">进程ID</param>
        /// <returns>窗口句柄，如果未找到返回 IntPtr.Zero</returns>
        private IntPtr FindWindowByProcessId(int processId)
        {
            var sw = Stopwatch.StartNew();
            IntPtr targetWindow = IntPtr.Zero;
            int windowCount = 0;

            // 枚举所有窗口，通过进程ID匹配
            User32.EnumWindows((hWnd, lParam) =>
            {
                windowCount++;
                uint windowProcessId;
                // EnumWindows calls this callback once per top-level window; the owning process id
                // of each window is read and compared with the requested one.
                User32.GetWindowThreadProcessId(hWnd, out windowProcessId);

                // processId is an int and windowProcessId a uint, so both are promoted to long for
                // the comparison, and a negative processId never matches.
                if (windowProcessId == processId)
                {
                    // 检查窗口类名是否包含微信主窗口标识
                    string className = WindowHelper.GetWindowClassName(hWnd);

                    // 微信 3.9 和 4.0 的主窗口类名可能不同
                    if (className.Contains("WeChatMainWndForPC") || className.Contains("ChatWnd"))
                    {
                        // The first window of the process whose class name contains either marker
                        // wins; other windows of the same process are passed over because their
                        // class names lack both markers.
                        targetWindow = hWnd;
                        return false; // 找到目标窗口，停止枚举
                    }
                }
                return true; // 继续枚举
            }, IntPtr.Zero);

            sw.Stop();
            // Stays IntPtr.Zero when no window of the process carries a matching class name, which
            // is the documented not-found value.
            return targetWindow;
        }

        /// <summary>
        /// 复制多个内容到微信输入框（支持文件、图片和文本，顺序复制）
        /// </summary>
        /// <param name="contents">内容列表（文本、图片或文件）</param>
        /// <param name="weChatInstanceId">微信实例ID（可选，如果为空则使用选中的实例）</param>
        /// <returns>是否成功</returns>
        public async Task<bool> CopyMultipleContentsToWeChatAsync(List<ScriptContentItem> contents, string? weChatInstanceId = null)
        {
            // 性能计时：开始
            var totalStopwatch = Stopwatch.StartNew();

            // 没有内容，直接返回
            if (contents == null || contents.Count == 0)
            {
                // A null or empty list returns false at once, with no dialog, unlike the case
                // below where every item was a missing file.
                totalStopwatch.Stop();
                return false;
            }

            // 1. 验证源文件是否存在，跳过不存在的文件
            var validContents = new List<ScriptContentItem>();
            var missingFiles = new List<string>();
            
            ValidateFileExistence(contents);
            
            foreach (var item in contents)
            {
                // Only image, file, video and audio items with a non-empty path are checked; text
                // items and file items with an empty path always pass through, and the original
                // order is kept. Example: [text, image (missing), file (present)] gives
                // validContents [text, file] and missingFiles [the image path].
                if (IsFileType(item.Type) && !string.IsNullOrEmpty(item.Content))
                {
                    if (!File.Exists(item.Content))
                    {
                        missingFiles.Add(item.Content);
                        continue; // 跳过不存在的文件
                    }
                }
                validContents.Add(item);
            }

            // 如果没有有效内容，直接返回
            if (validContents.Count == 0)
            {
                totalStopwatch.Stop();
                
                // 如果有缺失文件，显示提示
                if (missingFiles.Count > 0)
                {
                    // Dispatcher.Invoke runs the modal dialog on the UI thread and blocks this
                    // call until the user closes it, so the method can be called from any thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var errorDialog = new Presentation.Views.Controls.ErrorDialog(
                            $"以下文件不存在：\n{string.Join("\n", missingFiles)}")
                        {
                            Owner = System.Windows.Application.Current.MainWindow
                        };
                        errorDialog.ShowDialog();
                    });
                }
                
                // Returns false whether the list was all missing files or not, so the return value
                // alone does not tell the two apart.
                return false;
            }
            
            try
            {
                // 2. 获取微信窗口句柄
                var getHandleStopwatch = Stopwatch.StartNew();
                // A zero handle means no target window was resolved; the method then returns false
                // without showing any dialog.
                var weChatHandle = GetWeChatWindowHandle(weChatInstanceId);
                getHandleStopwatch.Stop();
                
                if (weChatHandle == IntPtr.Zero)
                {
                    totalStopwatch.Stop();
                    return false;
                }

                // 3. 根据微信版本选择不同的复制策略
                var version = _weChatDetectionService.DetectWeChatVersion();
                bool success;

                // Any detected value other than Version40 takes the 3.9 route.
                if (version == WeChatVersion.Version40)
                {
                    // 微信 4.0
                    success = await CopyMultipleContentsForWeChat40Async(validContents, weChatHandle);
                }
                else
                {
                    // 微信 3.9
                    success = await CopyMultipleContentsForWeChat39Async(validContents, weChatHandle);
                }

                // 4. 如果有缺失文件，提示
                if (success && missingFiles.Count > 0)
                {
                    // The skipped-file notice appears only after a successful copy; if the copy
                    // fails, the skipped paths are not reported.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var errorDialog = new Presentation.Views.Controls.ErrorDialog(
                            $"已复制存在的内容到聊天框。\n\n以下文件不存在，已跳过：\n{string.Join("\n", missingFiles)}")
                        {
                            Owner = System.Windows.Application.Current.MainWindow
                        };
                        errorDialog.ShowDialog();
                    });
                }

                // 5. 如果复制成功且没有缺失文件，检查付费模式并增加脚本使用次数
                if (success && missingFiles.Count == 0)
                {
                    // 检查是否为会员模式
                    if (!_membershipStatusService.IsVip)
                    {
                        // 检查是否为付费模式
                        if (_pricingModeService.IsPaidMode)
                        {
                            // 增加脚本使用次数
                            ConfigurationHelper.IncrementScriptUsageCount();

                            // 检查是否触发会员购买弹窗（超过5次使用）
                            var usageCount = ConfigurationHelper.GetScriptUsageCount();
                            // Counting happens only when every item succeeded and nothing was
                            // skipped, so a partial copy is not counted. The counter is
                            // incremented before it is read, so the dialog first appears on the
                            // sixth counted use (6 > 5) and again on every counted use after that.
                            if (usageCount > 5)
                            {
                                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                                {
                                    // The membership dialog is created and shown on the UI thread,
                                    // as the overlay and dialog are WPF elements.
                                    await Views.Controls.OverlayWindow.ShowDialogAsync(new Views.MembershipDialog());
                                });
                            }
                        }
                    }
                }

                // 性能计时：结束总流程
                totalStopwatch.Stop();
                return success;
            }
            catch (Exception)
            {
                // Any exception from the handle lookup, the automation calls or the dialogs
                // becomes a plain false result; nothing is rethrown or shown.
                totalStopwatch.Stop();
                return false;
            }
        }

        /// <summary>
        /// 复制并发送多个内容到微信聊天框（支持文件、图片和文本，顺序复制且保证顺序）
        /// </summary>
        /// <param name="contents">内容列表（文本、图片或文件）</param>
        /// <param name="weChatInstanceId">微信实例ID（可选，如果为空则使用选中的实例）</param>
        /// <returns>是否成功</returns>
        public async Task<bool> CopyAndSendMultipleContentsAsync(List<ScriptContentItem> contents, string? weChatInstanceId = null)
        {
            // This method has no up-front empty check. An empty list reaches the
            // validContents.Count == 0 branch and returns false with no dialog. A null list ends
            // in the catch and also returns false.
            var totalStopwatch = Stopwatch.StartNew();
            
            try
            {
                // 先验证源文件是否存在
                var validContents = new List<ScriptContentItem>();
                var missingFiles = new List<string>();
                
                ValidateFileExistence(contents);
                
                foreach (var item in contents)
                {
                    if (IsFileType(item.Type) && !string.IsNullOrEmpty(item.Content))
                    {
                        // 检查文件是否存在
                        if (!File.Exists(item.Content))
                        {
                            missingFiles.Add(item.Content);
                            continue; // 跳过不存在的文件
                        }
                    }
                    validContents.Add(item);
                }

                // 如果没有有效内容，直接返回
                if (validContents.Count == 0)
                {
                    totalStopwatch.Stop();
                    
                    // 如果有缺失文件，显示提示
                    if (missingFiles.Count > 0)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var errorDialog = new Presentation.Views.Controls.ErrorDialog(
                                $"以下文件不存在：\n{string.Join("\n", missingFiles)}")
                            {
                                Owner = System.Windows.Application.Current.MainWindow
                            };
                            errorDialog.ShowDialog();
                        });
                    }
                    
                    return false;
                }

                // 获取微信窗口句柄
                var getHandleStopwatch = Stopwatch.StartNew();
                var weChatHandle = GetWeChatWindowHandle(weChatInstanceId);
                getHandleStopwatch.Stop();

                if (weChatHandle == IntPtr.Zero)
                {
                    totalStopwatch.Stop();
                    return false;
                }

                // 根据微信版本选择不同的复制策略
                var version = _weChatDetectionService.DetectWeChatVersion();
                bool success;

                // When any file was skipped, the remaining items are only placed in the input box
                // and never sent, which leaves a partial message unsent. With nothing missing, the
                // version-specific copy-and-send routine runs instead.
                if (missingFiles.Count > 0)
                {
                    // 有缺失文件：只复制存在的内容到聊天框，不发送
                    if (version == WeChatVersion.Version40)
                    {
                        success = await CopyMultipleContentsForWeChat40Async(validContents, weChatHandle);
                    }
                    else
                    {
                        success = await CopyMultipleContentsForWeChat39Async(validContents, weChatHandle);
                    }

                    // 复制成功，提示缺失文件
                    if (success)
                    {
                        // Shown only when the copy itself succeeded, and the message states that
                        // nothing was sent.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var errorDialog = new Presentation.Views.Controls.ErrorDialog(
                                $"已将存在的内容复制到聊天框，但未发送。\n\n以下文件不存在，已跳过：\n{string.Join("\n", missingFiles)}")
                            {
                                Owner = System.Windows.Application.Current.MainWindow
                            };
                            errorDialog.ShowDialog();
                        });
                    }
                }
                else if (version == WeChatVersion.Version40)
                {
                    // 微信 4.0
                    success = await CopyAndSendMultipleContentsForWeChat40Async(validContents, weChatHandle);
                }
                else
                {
                    // 微信 3.9
                    success = await CopyAndSendMultipleContentsForWeChat39Async(validContents, weChatHandle);
                }

                // 如果发送成功且没有缺失文件，检查付费模式并增加脚本使用次数
                if (success && missingFiles.Count == 0)
                {
                    // 检查是否为会员模式
                    if (!_membershipStatusService.IsVip)
                    {
                        // 检查是否为付费模式
                        if (_pricingModeService.IsPaidMode)
                        {
                            // 增加脚本使用次数
                            ConfigurationHelper.IncrementScriptUsageCount();

                            // 检查是否触发会员购买弹窗（超过5次使用）
                            var usageCount = ConfigurationHelper.GetScriptUsageCount();
                            // Same counting rule as the copy-only method. Here it also excludes
                            // the copy-without-send branch, because missingFiles is non-empty
                            // there.
                            if (usageCount > 5)
                            {
                                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                                {
                                    await Views.Controls.OverlayWindow.ShowDialogAsync(new Views.MembershipDialog());
                                });
                            }
                        }
                    }
                }

                totalStopwatch.Stop();
                return success;
            }
            catch (Exception)
            {
                // Exceptions from any step, including the dialogs, end as false without being
                // rethrown.
                totalStopwatch.Stop();
                return false;
            }
        }

        /// <summary>
        /// 微信 3.9：复制多个内容到聊天框（不发送）
        /// </summary>
        private async Task<bool> CopyMultipleContentsForWeChat39Async(List<ScriptContentItem> contents, IntPtr weChatHandle)
        {
            var stopwatch = Stopwatch.StartNew();
            
            // 先激活微信窗口并等待，确保窗口完全激活（用于文件和图片粘贴）
            var activateStopwatch = Stopwatch.StartNew();
            // Activation happens once for the whole list, not once per item, so every later item
            // relies on the window staying in the foreground.
            User32.SetForegroundWindow(weChatHandle);
            // 等待窗口完全激活（微信需要时间来处理窗口激活和输入框准备）
            await Task.Delay(150);
            activateStopwatch.Stop();
            
            bool allSuccess = true;
            int processedCount = 0;
            var itemsStopwatch = Stopwatch.StartNew();
            
            // 按顺序处理每个内容项
            foreach (var item in contents)
            {
                var itemStopwatch = Stopwatch.StartNew();
                bool success = false;

                // The type is matched after ToLower, so "Image" and "image" behave alike; a null
                // or unknown type hits no case, leaves success false and marks the whole run
                // failed without stopping it.
                switch (item.Type?.ToLower())
                {
                    case "text":
                        // 直接设置文本到输入框（不发送）- 使用 FlaUI 方案
                        if (!string.IsNullOrEmpty(item.Content))
                        {
                            // A text item with empty content is skipped but still counts as a
                            // failure, because success stays false.
                            success = await FlaUIHelper.SetWeChatInputTextAsync(weChatHandle, item.Content);
                            // Items are handled strictly one after another with fixed pauses
                            // between them. Example: [text, image] spends at least 150 + 100 + 150
                            // = 400 ms in delays.
                            await Task.Delay(100);
                        }
                        break;

                    case "image":
                    case "file":
                    case "video":
                    case "audio":
                        // 设置文件到输入框（不发送）- 使用 FlaUI 方案
                        if (!string.IsNullOrEmpty(item.Content) && File.Exists(item.Content))
                        {
                            // 使用 FlaUI 方案设置文件内容
                            success = await FlaUIHelper.SetWeChatInputFileAsync(weChatHandle, item.Content);
                            // The existence check is repeated here because this routine can be
                            // reached with any list, not only one already filtered by the public
                            // methods.
                            await Task.Delay(150);
                        }
                        break;
                }

                itemStopwatch.Stop();
                processedCount++;

                // A failed item does not abort the loop, so later items are still pasted even
                // though the final result will be false.
                if (!success)
                {
                    allSuccess = false;
                    // 如果某个内容复制失败，继续尝试后续内容（不中断整个流程）
                    // 但记录失败状态，最终返回失败
                }
            }
            
            itemsStopwatch.Stop();
            stopwatch.Stop();
            // True only if every item reported success; an empty list never enters the loop and
            // returns true.
            return allSuccess;
        }

        /// <summary>
        /// 微信 3.9：复制并发送多个内容到聊天框
        /// </summary>
        private async Task<bool> CopyAndSendMultipleContentsForWeChat39Async(List<ScriptContentItem> contents, IntPtr weChatHandle)
        {
            var stopwatch = Stopwatch.StartNew();
            
            // 先复制所有内容（不发送）
            var copyStopwatch = Stopwatch.StartNew();
            // If any item failed to paste, nothing is sent, and whatever was already pasted stays
            // in the input box.
            var copySuccess = await CopyMultipleContentsForWeChat39Async(contents, weChatHandle);
            copyStopwatch.Stop();
            
            if (!copySuccess)
            {
                stopwatch.Stop();
                return false;
            }

            // 等待内容复制完成（特别是文件和图片需要更多时间确保剪切板操作完成）
            await Task.Delay(200);

            // 发送当前输入框内容（支持文本和文件组合）
            var sendStopwatch = Stopwatch.StartNew();
            // A single send call submits what has built up in the input box. The return value is
            // the send result alone, since the copy result was already checked above.
            var sendSuccess = await FlaUIHelper.SendCurrentInputAsync(weChatHandle);
            sendStopwatch.Stop();
            
            stopwatch.Stop();
            return sendSuccess;
        }

        /// <summary>
        /// 验证文件是否存在
        /// </summary>
        /// <param name="contents">内容列表</param>
        /// <returns>验证结果</returns>
        public FileValidationResult ValidateFileExistence(List<ScriptContentItem> contents)
        {
            // Starts as valid, so a null or empty list yields IsValid true with no error message.
            var result = new FileValidationResult { IsValid = true };

            if (contents == null || contents.Count == 0)
            {
                return result;
            }

            foreach (var item in contents)
            {
                if (IsFileType(item.Type) && !string.IsNullOrEmpty(item.Content))
                {
                    // Each missing path is added as it is found, duplicates included, so a path
                    // listed twice appears twice in MissingFiles and in the message.
                    if (!File.Exists(item.Content))
                    {
                        result.IsValid = false;
                        result.MissingFiles.Add(item.Content);
                    }
                }
            }

            if (!result.IsValid)
            {
                // The message is built only when at least one path is missing, one path per line
                // in list order.
                result.ErrorMessage = $"以下源文件不存在：\n{string.Join("\n", result.MissingFiles)}";
            }

            return result;
        }

        /// <summary>
        /// 判断是否为文件类型
        /// </summary>
        /// <param name="contentType">内容类型</param>
        /// <returns>是否为文件类型</returns>
        private bool IsFileType(string? contentType)
        {
            // A null or empty type is not a file type, so such items are never existence-checked
            // and always stay in the list.
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            var lowerType = contentType.ToLower();
            // These four types must match the file cases in the 3.9 copy routine. A type added in
            // only one place would either skip the existence check or fall into the failure path.
            return lowerType == "image" || lowerType == "file" || lowerType == "video" || lowerType == "audio";
        }
    }
}
