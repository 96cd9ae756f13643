/*
 * Renders one saved reply as a list row and wires up the ways a user can act on it. The bound
 * ScriptItem's PropertyChanged events drive UpdateUI and its helpers, which choose between a plain
 * TextBlock and a converter-produced element for the summary, and also set the type icon and
 * whether the title shows. A double-click on the text area or a press of the send button runs
 * ProcessContentsAsync in send mode, and the type icon runs it in copy mode. All three fall back
 * to CopyContentsToClipboard when no IScriptService was resolved. Hovering the text area arms two
 * shared 200 ms timers that build and open a reused Popup, whose content is rebuilt from the
 * item's Contents on every show and offers an edit command for text items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Presentation.Converters;
using Prism.Mvvm;
using Prism.Ioc;
using Prism.DryIoc;
using Prism.Events;
using Microsoft.Win32;
using System.Windows.Threading;
using MulWeChat.Presentation.ViewModels.Pages;
using System.Windows.Media.Effects;
using SharpVectors.Converters;
using System.Windows.Controls.Primitives;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// ScriptItemControl.xaml 的交互逻辑
    /// </summary>
    public partial class ScriptItemControl : UserControl
    {
        /// <summary>
        /// The current item, which every handler reads at the moment it runs. Swapping it through
        /// ScriptItem or SetScriptData changes what later clicks send and what the next preview
        /// shows, and each assignment path moves the PropertyChanged subscription along with it.
        /// </summary>
        private ScriptItem _scriptItem;
        /// <summary>
        /// Resolved once in the constructor and may stay null. A null value routes every action to
        /// the clipboard fallback, and ProcessContentsAsync relies on its callers having checked
        /// it.
        /// </summary>
        private IScriptService _scriptService;
        /// <summary>
        /// Created on the first preview and reused after that. Its Child is replaced on every show,
        /// so it always reflects the item as it is at hover time.
        /// </summary>
        private Popup _previewPopup;
        /// <summary>
        /// These two timers work as a pair. MouseEnter starts the show timer and MouseLeave stops
        /// it, so a pointer that passes over the row in under 200 ms opens nothing. The hide timer
        /// mirrors it. Both stop themselves on their first tick, so each Start acts as a one-shot
        /// delay.
        /// </summary>
        private DispatcherTimer _showPreviewTimer;
        private DispatcherTimer _hidePreviewTimer;
        /// <summary>
        /// Two mouse-downs on the text area within 500 ms count as a double-click. After one, every
        /// mouse-down for the next 1000 ms is swallowed, so a quick third click cannot send the
        /// reply a second time.
        /// </summary>
        private const int DoubleClickInterval = 500; // 双击间隔时间（毫秒）
        private const int DoubleClickCooldown = 1000; // 双击后冷却时间（毫秒）
        /// <summary>
        /// Both fields start at DateTime.MinValue, so the time differences on the very first click
        /// are huge. That click can therefore never count as a double-click or fall inside the
        /// cooldown.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        private DateTime _lastDoubleClickTime = DateTime.MinValue;
        /// <summary>
        /// 未结束的操作反馈数，以及第一次反馈前的背景
        /// </summary>
        private int _pendingFeedbackCount;
        private System.Windows.Media.Brush _backgroundBeforeFeedback;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ScriptItemControl()
        {
            InitializeComponent();

            // 直接绑定鼠标事件处理器
            TextAreaGrid.PreviewMouseLeftButtonDown += TextAreaGrid_PreviewMouseLeftButtonDown;

            // 添加卸载事件处理
            Unloaded += ScriptItemControl_Unloaded;
            // 重新加载时恢复卸载时取消的订阅（先取消，避免重复订阅）
            Loaded += (s, e) =>
            {
                if (_scriptItem != null)
                {
                    _scriptItem.PropertyChanged -= OnScriptItemPropertyChanged;
                    _scriptItem.PropertyChanged += OnScriptItemPropertyChanged;
                }
            };
            
            // 初始化定时器
            _showPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // Stopping before showing keeps the tick from repeating every 200 ms while the pointer
            // rests on the row.
            _showPreviewTimer.Tick += (s, e) =>
            {
                _showPreviewTimer.Stop();
                ShowPreviewInternal();
            };
            
            _hidePreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _hidePreviewTimer.Tick += (s, e) =>
            {
                _hidePreviewTimer.Stop();
                HidePreviewInternal();
            };
            
            // Looks up the script service in the application's Prism container. If the current
            // application is not App, has no container, or resolution throws, _scriptService stays
            // null and the control works through the clipboard paths only.
            try
            {
                var app = System.Windows.Application.Current as App;
                if (app?.Container != null)
                {
                    _scriptService = app.Container.Resolve<IScriptService>();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 控件卸载时取消事件订阅
        /// </summary>
        private void ScriptItemControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the handler so the item no longer posts updates into a control that has
            // left the tree; Loaded attaches it again. _scriptItem itself is kept, so clicks and
            // previews still use the same item.
            if (_scriptItem != null)
            {
                _scriptItem.PropertyChanged -= OnScriptItemPropertyChanged;
            }
        }

        /// <summary>
        /// 内容项数据
        /// </summary>
        public ScriptItem ScriptItem
        {
            get => _scriptItem;
            // Unsubscribes from the old item before subscribing to the new one, so a control
            // reused for a different item never reacts to the old item's changes. Assigning the
            // same item twice still leaves exactly one subscription.
            set
            {
                // 取消之前的事件订阅
                if (_scriptItem != null)
                {
                    _scriptItem.PropertyChanged -= OnScriptItemPropertyChanged;
                }
                
                _scriptItem = value;
                
                // 订阅新项目的属性变化事件
                if (_scriptItem != null)
                {
                    _scriptItem.PropertyChanged += OnScriptItemPropertyChanged;
                }
                
                // UpdateUI returns early on null, so assigning null keeps whatever the row last
                // showed. The title text is not written on this path; it comes from SetScriptData
                // or a later Title change.
                UpdateUI();
            }
        }

        /// <summary>
        /// 设置内容项数据
        /// </summary>
        public void SetScriptData(ScriptItem scriptItem)
        {
            // 取消之前的事件订阅
            if (_scriptItem != null)
            {
                _scriptItem.PropertyChanged -= OnScriptItemPropertyChanged;
            }
            
            // Performs the same subscription swap as the ScriptItem setter. Afterwards it also
            // writes the title directly, using the placeholder title when the item or its Title is
            // null, before UpdateUI refreshes everything else.
            _scriptItem = scriptItem;
            
            // 订阅新项目的属性变化事件
            if (_scriptItem != null)
            {
                _scriptItem.PropertyChanged += OnScriptItemPropertyChanged;
            }
            
            // 直接设置文本框内容，避免绑定问题
            TitleText.Text = scriptItem?.Title ?? "无标题";

            // 强制更新UI
            UpdateUI();
        }

        /// <summary>
        /// 获取内容类型的显示名称
        /// </summary>
        private string GetContentTypeDisplayName(string type)
        {
            // Maps a content type to its label for feedback messages, lowercasing first so "Image"
            // and "image" both match. A null type yields null from the null-conditional call and
            // lands on the unknown label, as does any unlisted type.
            return type?.ToLower() switch
            {
                "text" => "文本",
                "image" => "图片",
                "file" => "文件",
                "video" => "视频",
                "audio" => "音频",
                _ => "未知"
            };
        }

        /// <summary>
        /// 脚本项属性改变事件处理
        /// </summary>
        private void OnScriptItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 在UI线程上更新界面
            Dispatcher.BeginInvoke(() =>
            {
                // This runs through Dispatcher.BeginInvoke, so the item may raise PropertyChanged
                // from any thread. The queued work reads _scriptItem when it actually runs, and by
                // then that may be a newer item. Properties not listed here change nothing on
                // screen.
                switch (e.PropertyName)
                {
                    case nameof(ScriptItem.Title):
                        TitleText.Text = _scriptItem?.Title ?? "无标题";
                        break;
                    // DisplayName and Contents both feed only the summary line. Neither of them
                    // refreshes the icon or the title visibility.
                    case nameof(ScriptItem.DisplayName):
                    case nameof(ScriptItem.Contents):
                        UpdateContentDisplay();
                        break;
                    // A type change can move an item between the text kind and the file kinds, so
                    // both the icon and the title visibility follow it. The summary line is left
                    // unchanged.
                    case nameof(ScriptItem.Type):
                        UpdateTypeIcon();
                        UpdateTitleVisibility();
                        break;
                }
            });
        }

        /// <summary>
        /// 更新UI显示
        /// </summary>
        private void UpdateUI()
        {
            // A null item leaves the row exactly as it was. Only SetScriptData writes a
            // placeholder title in that case.
            if (_scriptItem == null)
            {
                return;
            }

            // 更新内容显示
            UpdateContentDisplay();

            // 更新类型图标
            UpdateTypeIcon();

            // 更新标题显示
            UpdateTitleVisibility();
        }

        /// <summary>
        /// 更新内容显示
        /// </summary>
        private void UpdateContentDisplay()
        {
            // A null or empty DisplayName shows the placeholder in the plain TextBlock and hides
            // the presenter. The two elements share grid row 1, so every branch below makes
            // exactly one of them visible.
            if (_scriptItem == null || string.IsNullOrEmpty(_scriptItem.DisplayName))
            {
                ContentText.Text = "暂无内容";
                ContentText.Visibility = Visibility.Visible;
                ContentPresenter.Visibility = Visibility.Collapsed;
                return;
            }

            // 使用 Emoji 转换器处理内容显示
            try
            {
                // A new EmojiTextConverter is created on each call and invoked with a null
                // parameter and culture. The result is handled by its shape: a TextBlock is
                // restyled, any other non-null object is shown as it is, and null falls back to
                // plain text.
                var converter = new EmojiTextConverter();
                var result = converter.Convert(_scriptItem.DisplayName, typeof(object), null!, null!);

                // 如果转换器返回了UIElement，使用ContentPresenter显示
                if (result is System.Windows.Controls.TextBlock textBlock)
                {
                    // 确保文字显示限制在控件区域内
                    textBlock.TextTrimming = TextTrimming.None;
                    // Ellipsis trimming is swapped for clipping, and wrapping is turned off. A
                    // long summary is therefore cut at the row's edge and stays one line tall,
                    // matching the height of ContentText.
                    textBlock.TextWrapping = TextWrapping.NoWrap;
                    textBlock.ClipToBounds = true;
                    ContentPresenter.Content = textBlock;
                    ContentPresenter.Visibility = Visibility.Visible;
                    ContentText.Visibility = Visibility.Collapsed;
                }
                else if (result != null)
                {
                    // 其他UIElement类型
                    ContentPresenter.Content = result;
                    ContentPresenter.Visibility = Visibility.Visible;
                    ContentText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // 否则使用普通文本显示
                    ContentText.Text = _scriptItem.DisplayName;
                    ContentText.Visibility = Visibility.Visible;
                    ContentPresenter.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // 出现异常时退回到普通文本显示
                ContentText.Text = _scriptItem.DisplayName;
                ContentText.Visibility = Visibility.Visible;
                ContentPresenter.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 更新标题可见性（根据类型）
        /// </summary>
        private void UpdateTitleVisibility()
        {
            // With no item the title stays visible, so the placeholder title set by SetScriptData
            // can be seen.
            if (_scriptItem == null)
            {
                TitleText.Visibility = Visibility.Visible;
                return;
            }

            // 文件类型（图片、视频、音频、文件）隐藏标题
            if (_scriptItem.Type == "file" || _scriptItem.Type == "video" || 
                _scriptItem.Type == "audio" || _scriptItem.Type == "image")
            {
                // File and media rows rely on the summary line alone. The check above matches the
                // lowercase type names exactly, while UpdateTypeIcon lowercases the type before it
                // matches.
                TitleText.Visibility = Visibility.Collapsed;
            }
            else
            {
                TitleText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 更新类型图标
        /// </summary>
        private void UpdateTypeIcon()
        {
            if (_scriptItem == null)
            {
                TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Text;
                return;
            }

            // Lowercases the type before matching, so letter case does not matter. A null or
            // unrecognised type shows the text icon, which is the same icon shown for a missing
            // item.
            switch (_scriptItem.Type?.ToLower())
            {
                case "text":
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Text;
                    break;
                case "image":
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Image;
                    break;
                case "file":
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.File;
                    break;
                case "video":
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Video;
                    break;
                case "audio":
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.MusicNote;
                    break;
                default:
                    TypeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Text;
                    break;
            }
        }

        /// <summary>
        /// 文本区域鼠标左键按下事件 - 用于双击检测
        /// </summary>
        private void TextAreaGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses wall-clock DateTime.Now on every mouse-down. Trace: downs at 0 and 300 ms make
            // a double-click at 300. A down at 800 comes 500 ms after that, inside the 1000 ms
            // cooldown, and is swallowed. A down at 1400 comes 1100 ms after the last recorded
            // click at 300, so it only records a new first click.
            var now = DateTime.Now;
            var timeSinceLastClick = (now - _lastClickTime).TotalMilliseconds;
            var timeSinceLastDoubleClick = (now - _lastDoubleClickTime).TotalMilliseconds;

            // 检查是否在双击冷却期内
            if (timeSinceLastDoubleClick < DoubleClickCooldown)
            {
                // Swallowed downs are marked handled, so the grid's children never see them. They
                // return before _lastClickTime moves, so they cannot pair with a later click.
                e.Handled = true;
                return;
            }

            // 检查是否满足双击条件
            if (timeSinceLastClick <= DoubleClickInterval)
            {
                // Marking this down as handled keeps it from reaching the grid's children. The
                // cooldown is stamped before sending begins, so it counts from the click itself,
                // not from when sending finishes.
                e.Handled = true;
                _lastDoubleClickTime = now;
                // Fire-and-forget: the returned task is discarded. HandleDoubleClickAsync wraps
                // its work in its own try/catch and reports failures as feedback.
                _ = HandleDoubleClickAsync();
            }

            // This also runs after a double-click, so the second click becomes the reference for
            // the next pair. That is why the cooldown, and not this interval, is what stops a
            // third quick click from sending again.
            _lastClickTime = now;
        }

        /// <summary>
        /// 处理双击事件 - 直接发送内容到微信
        /// </summary>
        private async Task HandleDoubleClickAsync()
        {
            // A missing item or empty Contents means there is nothing to send. The method returns
            // silently, with no feedback tint.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            try
            {
                // 使用ScriptService发送脚本内容
                if (_scriptService != null)
                {
                    // Send mode. ProcessContentsAsync supplies both the success and the failure
                    // feedback.
                    await ProcessContentsAsync(true);
                }
                else
                {
                    // 服务不可用，复制到剪贴板
                    CopyContentsToClipboard();
                    // The fallback copies at most the first text entry. Files and media never
                    // reach the clipboard this way.
                    ShowFeedback("服务不可用，已复制到剪贴板");
                }
            }
            catch (Exception)
            {
                ShowFeedback("操作失败");
            }
        }

        /// <summary>
        /// 类型图标按钮点击 - 复制内容到微信
        /// </summary>
        private async void TypeIconButton_Click(object sender, RoutedEventArgs e)
        {
            // Copy mode: the service copies the contents without sending them. Unlike the two send
            // paths, the fallback here adds nothing beyond what CopyContentsToClipboard reports
            // itself.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            try
            {
                // 使用ScriptService复制脚本内容到微信
                if (_scriptService != null)
                {
                    await ProcessContentsAsync(false);
                }
                else
                {
                    // 服务不可用，复制到剪贴板
                    CopyContentsToClipboard();
                }
            }
            catch (Exception)
            {
                ShowFeedback("操作失败");
            }
        }

        /// <summary>
        /// 发送按钮点击 - 发送内容到微信
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same flow as a double-click. The send button sits in column 2, outside
            // TextAreaGrid, so the double-click cooldown never blocks it.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            try
            {
                // 使用ScriptService发送脚本内容
                if (_scriptService != null)
                {
                    await ProcessContentsAsync(true);
                }
                else
                {
                    // 服务不可用，复制到剪贴板
                    CopyContentsToClipboard();
                    ShowFeedback("服务不可用，已复制到剪贴板");
                }
            }
            catch (Exception)
            {
                ShowFeedback("发送失败");
            }
        }

        /// <summary>
        /// 发送或复制全部内容项到微信
        /// </summary>
        private async Task ProcessContentsAsync(bool sendToWeChat)
        {
            // Expects _scriptService to be non-null, which every caller checks before calling. The
            // item guard here repeats the callers' own check.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            bool success;
            string action = sendToWeChat ? "发送" : "复制";

            // True selects CopyAndSendMultipleContentsAsync and false selects
            // CopyMultipleContentsToWeChatAsync. Both receive the whole Contents list and null as
            // the second argument, and their boolean result decides the feedback message.
            if (sendToWeChat)
            {
                success = await _scriptService.CopyAndSendMultipleContentsAsync(_scriptItem.Contents, null);
            }
            else
            {
                success = await _scriptService.CopyMultipleContentsToWeChatAsync(_scriptItem.Contents, null);
            }

            if (success)
            {
                string contentTypeDisplay;
                // Count is read after the await, so it reflects Contents as it stands when the
                // call returns. A single entry names its type, for example the image label. Three
                // entries produce the multi-item label with 3 in it.
                if (_scriptItem.Contents.Count == 1)
                {
                    contentTypeDisplay = GetContentTypeDisplayName(_scriptItem.Contents[0].Type);
                }
                else
                {
                    contentTypeDisplay = $"多项内容（共{_scriptItem.Contents.Count}项）";
                }
                ShowFeedback($"已{action}{contentTypeDisplay}到微信");
            }
            else
            {
                // A false result is reported as a failure, with a hint that the client may not be
                // open. An exception skips this line and reaches the caller's catch instead.
                ShowFeedback($"{action}失败，请检查微信是否打开");
            }
        }

        /// <summary>
        /// 复制内容到剪贴板（备选方案）
        /// </summary>
        private void CopyContentsToClipboard()
        {
            // This is the fallback used when no script service is available. It reports its own
            // outcome, including when there is nothing to copy.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            try
            {
                // 优先复制文本内容
                var textContent = _scriptItem.Contents.FirstOrDefault(c => c.Type == "text");
                // Only the first entry whose Type is exactly "text" is considered; later text
                // entries and all non-text entries are ignored. If that first text entry has empty
                // Content, the method reports nothing to copy, even when a later entry holds text.
                if (textContent != null && !string.IsNullOrEmpty(textContent.Content))
                {
                    // Clipboard.SetText can throw when another process holds the clipboard. The
                    // catch below turns that into failure feedback.
                    System.Windows.Clipboard.SetText(textContent.Content);
                    string contentTypeDisplay = GetContentTypeDisplayName(textContent.Type);
                    ShowFeedback($"已复制{contentTypeDisplay}到剪贴板");
                }
                else
                {
                    ShowFeedback($"无文本内容可复制");
                }
            }
            catch (Exception)
            {
                ShowFeedback($"复制到剪贴板失败");
            }
        }

        /// <summary>
        /// 显示操作反馈
        /// </summary>
        private void ShowFeedback(string message)
        {
            // Captures the current background so the timer can restore it; a call made while an
            // earlier feedback is still showing keeps the background captured by that one. This
            // must run on the UI thread, and the shown callers satisfy that, because their awaits
            // resume on the dispatcher context.
            if (_pendingFeedbackCount++ == 0)
                _backgroundBeforeFeedback = this.Background;

            // 显示临时反馈（短暂改变背景颜色）
            this.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(50, 76, 175, 80));

            // Each call creates its own timer, which fires only once: the last pending tick
            // restores the captured brush, and each tick stops its timer.
            var timer = new System.Windows.Threading.DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };

            timer.Tick += (s, e) =>
            {
                if (--_pendingFeedbackCount == 0)
                    this.Background = _backgroundBeforeFeedback;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// 文本区域鼠标进入事件 - 显示预览
        /// </summary>
        private void TextArea_MouseEnter(object sender, MouseEventArgs e)
        {
            // 取消隐藏定时器
            _hidePreviewTimer.Stop();
            
            // 启动显示定时器（延迟显示）
            _showPreviewTimer.Start();
        }

        /// <summary>
        /// 文本区域鼠标离开事件 - 延迟隐藏预览
        /// </summary>
        private void TextArea_MouseLeave(object sender, MouseEventArgs e)
        {
            // 取消显示定时器
            _showPreviewTimer.Stop();
            
            // 启动隐藏定时器（延迟隐藏，给用户时间移动到预览框）
            _hidePreviewTimer.Start();
        }

        /// <summary>
        /// 内部方法：立即显示预览
        /// </summary>
        private void ShowPreviewInternal()
        {
            // Runs from the show timer's tick after 200 ms of hovering. An item with no contents
            // opens no preview.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return;

            // 创建预览内容
            var previewContent = CreatePreviewContent();
            if (previewContent == null)
                return;

            // 创建或更新 Popup
            if (_previewPopup == null)
            {
                // StaysOpen is true, so clicks elsewhere do not dismiss the popup. Closing is left
                // to the hide timer, which gives the pointer time to travel from the row into the
                // popup.
                _previewPopup = new Popup
                {
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    StaysOpen = true
                };
            }

            // Because Child is replaced here on every show, edits made to the item appear the next
            // time the row is hovered.
            _previewPopup.Child = previewContent;
            
            // 设置预览框位置：优先显示在右侧，空间不足时显示在左侧
            _previewPopup.PlacementTarget = this;
            
            // Position and widths are captured now, at open time, and the placement callback reads
            // them later. The value 300 matches the preview Border's MaxWidth.
            // PointToScreen gives device pixels; the transform turns them into WPF units, as the
            // screen width is.
            var controlPosition = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(this.PointToScreen(new System.Windows.Point(0, 0)));
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var controlWidth = this.ActualWidth;
            var previewWidth = 300; // 预览框最大宽度
            
            // 判断右侧是否有足够空间
            _previewPopup.Placement = PlacementMode.Custom;
            _previewPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                System.Windows.Point popupOffset;
                
                // The popup goes on the right when the row's right edge plus the preview width
                // plus 20 fits the primary screen. With X = 1200 and width 300 on a 1920-wide
                // screen, 1200 + 300 + 300 + 20 = 1820 fits, so the popup sits 10 past the row's
                // right edge. With X = 1400 the sum is 2020, which does not fit, so the popup sits
                // 10 to the left of the row, shifted back by its own width.
                if (controlPosition.X + controlWidth + previewWidth + 20 <= screenWidth)
                {
                    // 右侧空间充足，显示在右侧
                    popupOffset = new System.Windows.Point(targetSize.Width + 10, 0);
                }
                else
                {
                    // 右侧空间不足，显示在左侧
                    popupOffset = new System.Windows.Point(-popupSize.Width - 10, 0);
                }
                
                // Offers a single candidate placement, along the horizontal axis.
                return new[] { new CustomPopupPlacement(popupOffset, PopupPrimaryAxis.Horizontal) };
            };
            
            _previewPopup.VerticalOffset = 0; // 与按钮顶部对齐
            _previewPopup.IsOpen = true;
        }
        
        /// <summary>
        /// 内部方法：立即隐藏预览
        /// </summary>
        private void HidePreviewInternal()
        {
            // Only closes the popup. The popup object is kept for the next show.
            if (_previewPopup != null)
            {
                _previewPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// 创建预览内容
        /// </summary>
        private Border CreatePreviewContent()
        {
            // Builds a fresh visual tree on every call. A MaxWidth of 300, minus 12 padding on
            // each side and a 1-unit border on each side, leaves 274 for content. CreateFileGrid's
            // rows of four 66-wide cells (264) fit inside that.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
                return null;

            // 预览容器
            var border = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                MaxWidth = 300,
                MaxHeight = 600,
                Padding = new Thickness(12)
            };

            // 添加鼠标事件，确保鼠标移动到预览框时不隐藏
            border.MouseEnter += (s, e) =>
            {
                // 取消隐藏定时器
                _hidePreviewTimer.Stop();
            };

            // Leaving the popup restarts the same 200 ms hide delay that leaving the row starts.
            // Re-entering either the row or the popup within that time stops the hide timer and
            // keeps the popup open.
            border.MouseLeave += (s, e) =>
            {
                // 延迟隐藏
                _hidePreviewTimer.Start();
            };

            // 阴影效果
            border.Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Gray,
                Direction = 315,
                ShadowDepth = 5,
                Opacity = 0.3,
                BlurRadius = 10
            };

            // 内容面板 - 使用滚动视图防止内容过多
            var scrollViewer = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
            };

            // The item's own Type decides the layout, not the type of each entry. Text items list
            // their texts and then their files; every other type, null included, goes through
            // CreateFilePreview.
            var contentPanel = new StackPanel();

            // 根据类型显示不同的内容
            if (_scriptItem.Type?.ToLower() == "text")
            {
                // 文本类型：显示所有文本内容
                CreateTextPreview(contentPanel);
            }
            else
            {
                // 文件类型：显示图标+文件名
                CreateFilePreview(contentPanel);
            }

            scrollViewer.Content = contentPanel;
            
            // 创建外层Grid来容纳ScrollViewer和按钮区域
            var outerGrid = new Grid();
            // A star row holds the scrolling content and an Auto row holds the hint and edit
            // button. Within the Border's MaxHeight of 600, the button row keeps its height and
            // the scroll area takes the rest.
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            // 将滚动视图添加到第0行
            System.Windows.Controls.Grid.SetRow(scrollViewer, 0);
            outerGrid.Children.Add(scrollViewer);
            
            // 按钮区域（第1行）
            var buttonPanel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            
            // 提示文本
            var hintText = new TextBlock
            {
                Text = "提示：双击直接发送给当前好友",
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(117, 117, 117)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // The hint appears for every item type.
            buttonPanel.Children.Add(hintText);
            
            // 编辑按钮（仅文本类型）
            if ((_scriptItem.Type?.ToLower() ?? string.Empty) == "text")
            {
                // The edit button is built only for previews of text items.
                var editButton = new Button();
                editButton.Padding = new Thickness(8, 4, 8, 4);
                editButton.MaxHeight = 24;
                editButton.MinWidth = 60;
                editButton.Background = System.Windows.Media.Brushes.Transparent;
                editButton.BorderThickness = new Thickness(1);
                editButton.ToolTip = "修改这条话术";
                editButton.Cursor = System.Windows.Input.Cursors.Hand;
                editButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;

                // Falls back to a fixed blue when the theme brush cannot be found. The same brush
                // colours the button border, the icon and the label.
                var borderBrush = (System.Windows.Media.Brush)(TryFindResource("PrimaryHueMidBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 150, 243)));
                editButton.BorderBrush = borderBrush;
                editButton.Foreground = borderBrush;

                var editButtonContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var editIcon = new MaterialDesignThemes.Wpf.PackIcon
                {
                    Kind = MaterialDesignThemes.Wpf.PackIconKind.Edit,
                    Width = 12,
                    Height = 12,
                    Foreground = borderBrush,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                var editText = new TextBlock { Text = "编辑", FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = borderBrush };
                editButtonContent.Children.Add(editIcon);
                editButtonContent.Children.Add(editText);
                editButton.Content = editButtonContent;

                // The outlined style wins when it exists, then the flat style. If neither is
                // found, only the local properties set above apply.
                var outlinedBtnStyle = TryFindResource("MaterialDesignOutlinedButton") as System.Windows.Style;
                var flatBtnStyle = TryFindResource("MaterialDesignFlatButton") as System.Windows.Style;
                if (outlinedBtnStyle != null)
                    editButton.Style = outlinedBtnStyle;
                else if (flatBtnStyle != null)
                    editButton.Style = flatBtnStyle;

                // Finds a ScriptPanelViewModel and calls Execute on its EditScriptItemCommand with
                // the current item, without checking CanExecute first. If no view model is found,
                // or the command throws, the click does nothing.
                editButton.Click += (s, e) =>
                {
                    try
                    {
                        var viewModel = FindScriptPanelViewModel();
                        if (viewModel != null && viewModel.EditScriptItemCommand != null)
                        {
                            viewModel.EditScriptItemCommand.Execute(_scriptItem);
                        }
                    }
                    catch (Exception)
                    {
                    }
                };
                buttonPanel.Children.Add(editButton);
            }
            
            // 将按钮区域添加到第1行
            System.Windows.Controls.Grid.SetRow(buttonPanel, 1);
            outerGrid.Children.Add(buttonPanel);
            
            border.Child = outerGrid;

            return border;
        }

        /// <summary>
        /// 查找并获取当前的脚本面板视图模型
        /// </summary>
        private ScriptPanelViewModel? FindScriptPanelViewModel()
        {
            // 尝试从当前数据上下文获取
            if (DataContext is ScriptPanelViewModel vm)
            {
                return vm;
            }

            // 尝试从父元素获取
            DependencyObject? parent = this;
            // Walks upward from this control through its visual parents, rechecking this control
            // first. It stops at the first element whose DataContext is a ScriptPanelViewModel.
            // The root has a null parent, which ends the loop.
            while (parent != null)
            {
                if (parent is FrameworkElement element && element.DataContext is ScriptPanelViewModel parentVm)
                {
                    return parentVm;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            // 尝试从应用程序获取
            var app = System.Windows.Application.Current;
            // As a last resort, uses the main window's DataContext. Otherwise the method returns
            // null and the edit click does nothing.
            if (app?.MainWindow?.DataContext is ScriptPanelViewModel appVm)
            {
                return appVm;
            }

            return null;
        }

        /// <summary>
        /// 创建文本类型预览（显示文本内容在上，文件内容在下）
        /// </summary>
        private void CreateTextPreview(StackPanel stackPanel)
        {
            // 先显示所有文本内容
            var textContents = _scriptItem.Contents.Where(c => c.Type?.ToLower() == "text").ToList();
            // Renders text entries in list order. Entries with empty Content add nothing.
            foreach (var content in textContents)
            {
                if (!string.IsNullOrEmpty(content.Content))
                {
                    // 添加文本支持
                    try
                    {
                        var converter = new EmojiTextConverter();
                        var result = converter.Convert(content.Content, typeof(object), null!, null!);

                        // A TextBlock from the converter is restyled to size 12, dark and
                        // wrapping. Any other result, including a non-null element, falls back to
                        // a plain TextBlock here, unlike in the summary row.
                        if (result is System.Windows.Controls.TextBlock converterTextBlock)
                        {
                            converterTextBlock.FontSize = 12;
                            converterTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(33, 33, 33));
                            converterTextBlock.TextWrapping = TextWrapping.Wrap;
                            converterTextBlock.Margin = new Thickness(0, 0, 0, 8);
                            stackPanel.Children.Add(converterTextBlock);
                        }
                        else
                        {
                            // 否则使用普通文本显示
                            var contentTextBlock = new System.Windows.Controls.TextBlock
                            {
                                Text = content.Content,
                                FontSize = 12,
                                Foreground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(33, 33, 33)),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 0, 0, 8)
                            };
                            stackPanel.Children.Add(contentTextBlock);
                        }
                    }
                    catch (Exception)
                    {
                        // 出现异常时退回到普通文本显示
                        var contentTextBlock = new System.Windows.Controls.TextBlock
                        {
                            Text = content.Content,
                            FontSize = 12,
                            Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(33, 33, 33)),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 8)
                        };
                        stackPanel.Children.Add(contentTextBlock);
                    }
                }
            }

            // 再显示文件类型内容
            var fileContents = _scriptItem.Contents.Where(c => c.Type?.ToLower() != "text").ToList();
            // Non-text entries, including those with a null Type, go after a separator in the
            // grid. In a text item the separator is drawn whenever at least one such entry exists.
            if (fileContents.Any())
            {
                // 分隔线
                var separator = new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(224, 224, 224)),
                    Margin = new Thickness(0, 4, 0, 8)
                };
                stackPanel.Children.Add(separator);

                // 文件内容网格显示
                CreateFileGrid(stackPanel, fileContents);
            }
        }

        /// <summary>
        /// 创建文件类型预览（居中显示）
        /// </summary>
        private void CreateFilePreview(StackPanel stackPanel)
        {
            // 先显示文本内容
            var textContents = _scriptItem.Contents.Where(c => c.Type?.ToLower() == "text").ToList();
            // Uses the same text handling as CreateTextPreview, so text entries come first in this
            // layout too.
            foreach (var content in textContents)
            {
                if (!string.IsNullOrEmpty(content.Content))
                {
                    // 添加文本支持
                    try
                    {
                        var converter = new EmojiTextConverter();
                        var result = converter.Convert(content.Content, typeof(object), null!, null!);

                        if (result is System.Windows.Controls.TextBlock converterTextBlock)
                        {
                            converterTextBlock.FontSize = 12;
                            converterTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(33, 33, 33));
                            converterTextBlock.TextWrapping = TextWrapping.Wrap;
                            converterTextBlock.Margin = new Thickness(0, 0, 0, 8);
                            stackPanel.Children.Add(converterTextBlock);
                        }
                        else
                        {
                            // 否则使用普通文本显示
                            var contentTextBlock = new System.Windows.Controls.TextBlock
                            {
                                Text = content.Content,
                                FontSize = 12,
                                Foreground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(33, 33, 33)),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 0, 0, 8)
                            };
                            stackPanel.Children.Add(contentTextBlock);
                        }
                    }
                    catch (Exception)
                    {
                        // 出现异常时退回到普通文本显示
                        var contentTextBlock = new System.Windows.Controls.TextBlock
                        {
                            Text = content.Content,
                            FontSize = 12,
                            Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(33, 33, 33)),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 8)
                        };
                        stackPanel.Children.Add(contentTextBlock);
                    }
                }
            }

            // 文件类型：横向显示所有文件（使用和文本一样的结构）
            var fileContents = _scriptItem.Contents.Where(c => c.Type?.ToLower() != "text").ToList();
            // Nothing is added when every entry is text. One non-text entry gets the large centred
            // layout, and two or more use the four-per-row grid.
            if (fileContents.Any())
            {
                // The separator depends on whether any text entries exist, counting empty ones
                // that drew nothing. So an item whose only text entry is empty still shows a line
                // above its files.
                if (textContents.Any())
                {
                    // 分隔线
                    var separator = new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(224, 224, 224)),
                    Margin = new Thickness(0, 4, 0, 8)
                };
                stackPanel.Children.Add(separator);
            }

                // 单个文件内容网格显示，复用文本网格布局
                if (fileContents.Count == 1)
                {
                    // 单个文件直接显示
                    CreateCenteredFileItem(stackPanel, fileContents[0]);
                }
                else
                {
                    // 多个文件使用网格显示
                    CreateFileGrid(stackPanel, fileContents);
                }
            }
        }

        /// <summary>
        /// 创建文件网格显示
        /// </summary>
        private void CreateFileGrid(StackPanel parent, List<ScriptContentItem> fileContents)
        {
            // 使用新的网格布局
            var currentRowStackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Each row holds four cells. With six files, i = 4 pushes the row holding files 0 to 3
            // and starts a new row for 4 and 5, which the check after the loop adds. An empty list
            // adds no row.
            for (int i = 0; i < fileContents.Count; i++)
            {
                // 检查是否需要换行（每4个文件一行）
                if (i > 0 && i % 4 == 0)
                {
                    parent.Children.Add(currentRowStackPanel);
                    currentRowStackPanel = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                }

                // 使用和文本网格一样的布局，但更小更紧凑
                CreateFileItemForGrid(currentRowStackPanel, fileContents[i], 60, 6);
            }

            // 添加最后一个未满的行
            if (currentRowStackPanel.Children.Count > 0)
            {
                parent.Children.Add(currentRowStackPanel);
            }
        }

        /// <summary>
        /// 创建网格中的文件项
        /// </summary>
        private void CreateFileItemForGrid(StackPanel parent, ScriptContentItem content, int itemWidth, int itemSpacing)
        {
            // 和文本网格一样的容器结构
            var itemStackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Width = itemWidth,
                Margin = new Thickness(0, 0, itemSpacing, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            // 文件图标或图片预览
            if (content.Type?.ToLower() == "image" && System.IO.File.Exists(content.Content))
            {
                // 图片类型：直接显示图片
                try
                {
                    // Loads a thumbnail only when the type is image and File.Exists confirms the
                    // path. new Uri needs an absolute path, and a relative one throws; the catch
                    // turns any such failure into the SVG icon.
                    var image = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(content.Content)),
                        Width = 40,
                        Height = 40,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    itemStackPanel.Children.Add(image);
                }
                catch
                {
                    // 图片加载失败，使用SVG图标
                    CreateFileIconForGrid(itemStackPanel, content.Type);
                }
            }
            else
            {
                // 其他文件类型：使用SVG图标
                CreateFileIconForGrid(itemStackPanel, content.Type);
            }

            // 文件名（显示文件名，不是完整路径）
            var fileName = System.IO.Path.GetFileName(content.Content);
            // Path.GetFileName strips the folder part, and an empty or null result skips the
            // caption. Size 8 and trimming to itemWidth keep the caption inside its 60-wide cell.
            if (!string.IsNullOrEmpty(fileName))
            {
                var fileNameText = new System.Windows.Controls.TextBlock
                {
                    Text = fileName,
                    FontSize = 8,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(117, 117, 117)),
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = itemWidth,
                    TextWrapping = TextWrapping.NoWrap
                };
                itemStackPanel.Children.Add(fileNameText);
            }

            parent.Children.Add(itemStackPanel);
        }

        /// <summary>
        /// 创建网格中的文件类型图标
        /// </summary>
        private void CreateFileIconForGrid(StackPanel parent, string fileType)
        {
            // Null or unknown types get the generic file icon. All icons are loaded as application
            // pack resources from Resources/UI.
            string iconFileName = fileType?.ToLower() switch
            {
                "image" => "IconImage.svg",
                "video" => "IconVideo.svg",
                "audio" => "IconMusic.svg",
                _ => "IconFile.svg"
            };

            // 创建SVG图标
            var svgImage = new SharpVectors.Converters.SvgViewbox
            {
                Source = new Uri($"pack://application:,,,/Resources/UI/{iconFileName}", UriKind.Absolute),
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 6, 0, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            parent.Children.Add(svgImage);
        }


        /// <summary>
        /// 创建单个居中文件项
        /// </summary>
        private void CreateCenteredFileItem(StackPanel parent, ScriptContentItem content)
        {
            // A larger single-item layout: a 120-square image, or a 72-square icon, above a
            // caption trimmed at 150.
            var itemStackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0, 8, 0, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // 文件图标或图片预览
            if (content.Type?.ToLower() == "image" && System.IO.File.Exists(content.Content))
            {
                // 图片类型：直接显示图片
                try
                {
                    // UniformToFill fills the square and crops whatever overflows, so non-square
                    // images are never letterboxed.
                    var image = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(content.Content)),
                        Width = 120,
                        Height = 120,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    itemStackPanel.Children.Add(image);
                }
                catch
                {
                    // 图片加载失败，使用SVG图标
                    var svgImage = new SharpVectors.Converters.SvgViewbox
                    {
                        Source = new Uri($"pack://application:,,,/Resources/UI/IconImage.svg", UriKind.Absolute),
                        Width = 72,
                        Height = 72,
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    itemStackPanel.Children.Add(svgImage);
                }
            }
            else
            {
                // 其他文件类型：使用SVG图标
                string iconFileName = content.Type?.ToLower() switch
                {
                    "video" => "IconVideo.svg",
                    "audio" => "IconMusic.svg",
                    _ => "IconFile.svg"
                };

                // Uses the same pack-resource icons as the grid, drawn at 72 instead of 28.
                var svgImage = new SharpVectors.Converters.SvgViewbox
                {
                    Source = new Uri($"pack://application:,,,/Resources/UI/{iconFileName}", UriKind.Absolute),
                    Width = 72,
                    Height = 72,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                itemStackPanel.Children.Add(svgImage);
            }

            // 文件名（显示文件名，不是完整路径）
            var fileName = System.IO.Path.GetFileName(content.Content);
            if (!string.IsNullOrEmpty(fileName))
            {
                var fileNameText = new System.Windows.Controls.TextBlock
                {
                    Text = fileName,
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(117, 117, 117)),
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 150
                };
                itemStackPanel.Children.Add(fileNameText);
            }

            parent.Children.Add(itemStackPanel);
        }

        /// <summary>
        /// 创建网格中的单个文件项
        /// </summary>
        private void CreateFileItem(StackPanel parent, ScriptContentItem content)
        {
            // A mid-size variant: an 80-square image, or a 48 PackIcon from CreateFileIcon, above
            // a caption trimmed at 100.
            var itemStackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // 文件图标或图片预览
            if (content.Type?.ToLower() == "image" && System.IO.File.Exists(content.Content))
            {
                // 图片类型：直接显示图片
                try
                {
                    var image = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(content.Content)),
                        Width = 80,
                        Height = 80,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    itemStackPanel.Children.Add(image);
                }
                catch
                {
                    // 图片加载失败，使用默认图标
                    CreateFileIcon(itemStackPanel, content.Type);
                }
            }
            else
            {
                // 其他文件类型：使用图标
                CreateFileIcon(itemStackPanel, content.Type);
            }

            // 文件名（显示文件名）
            var fileName = System.IO.Path.GetFileName(content.Content);
            if (!string.IsNullOrEmpty(fileName))
            {
                var fileNameText = new System.Windows.Controls.TextBlock
                {
                    Text = fileName,
                    FontSize = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(117, 117, 117)),
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 100
                };
                itemStackPanel.Children.Add(fileNameText);
            }

            parent.Children.Add(itemStackPanel);
        }

        /// <summary>
        /// 创建文件类型图标
        /// </summary>
        private void CreateFileIcon(StackPanel parent, string fileType)
        {
            // Uses the same type mapping as the grid's SVG icons, but draws MaterialDesign
            // PackIcons. A null or unknown type gets the file icon.
            MaterialDesignThemes.Wpf.PackIconKind iconKind = fileType?.ToLower() switch
            {
                "image" => MaterialDesignThemes.Wpf.PackIconKind.Image,
                "video" => MaterialDesignThemes.Wpf.PackIconKind.Video,
                "audio" => MaterialDesignThemes.Wpf.PackIconKind.MusicNote,
                _ => MaterialDesignThemes.Wpf.PackIconKind.File
            };

            // 文件图标
            var iconControl = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = iconKind,
                Width = 48,
                Height = 48,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(117, 117, 117)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            parent.Children.Add(iconControl);
        }
    }
}
