/*
 * Shows one saved image template as a thumbnail and sends its contents to the chat client when the
 * tile is double-clicked. Setting ScriptItem or calling SetScriptData loads the first image
 * content into ImageDisplay, and falls back to a drawn grey placeholder. Double-clicks are
 * detected by hand from the timing of left-button presses. They are then passed to the
 * IScriptService resolved from the Prism container at construction. Each attempt ends with a brief
 * background flash, and hovering toggles the HoverTip border.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using Prism.Ioc;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// ImageScriptItemControl.xaml 的交互逻辑
    /// 图片话术条目控件 - 显示图片话术的缩略图
    /// </summary>
    public partial class ImageScriptItemControl : UserControl
    {
        private ScriptItem _scriptItem;
        private IScriptService _scriptService;
        
        // 双击检测相关
        private DateTime _lastClickTime = DateTime.MinValue;
        /// <summary>
        /// Two presses at most this many milliseconds apart count as a double-click; the comparison
        /// is inclusive, so presses exactly 500 ms apart still qualify.
        /// </summary>
        private const int DoubleClickInterval = 500; // 双击时间间隔（毫秒）
        private DateTime _lastDoubleClickTime = DateTime.MinValue; // 上次双击处理时间
        /// <summary>
        /// After a double-click is handled, presses within this many milliseconds are swallowed and
        /// not recorded, so a third quick press cannot trigger a second send.
        /// </summary>
        private const int DoubleClickCooldown = 1000; // 双击冷却时间（毫秒）

        public ImageScriptItemControl()
        {
            InitializeComponent();
            
            // 鼠标事件处理
            PreviewMouseLeftButtonDown += ImageScriptItemControl_PreviewMouseLeftButtonDown;
            MouseEnter += ImageScriptItemControl_MouseEnter;
            MouseLeave += ImageScriptItemControl_MouseLeave;
            
            // 获取脚本服务
            try
            {
                // If the application is not the Prism App or resolution throws, _scriptService
                // stays null and a double-click only flashes the tile instead of sending.
                if (Application.Current is App app && app.Container != null)
                {
                    _scriptService = app.Container.Resolve<IScriptService>();
                }
            }
            catch (Exception)
            {
                // 如果无法获取服务，控件仍然可以工作，只是无法执行发送功能
            }
        }

        #region 属性

        public ScriptItem ScriptItem
        {
            get => _scriptItem;
            // Every assignment reloads the thumbnail; assigning null keeps whatever image was
            // already shown, because UpdateUI returns early.
            set
            {
                _scriptItem = value;
                UpdateUI();
            }
        }

        public void SetScriptData(ScriptItem scriptItem)
        {
            _scriptItem = scriptItem;
            UpdateUI();
        }

        private void UpdateUI()
        {
            if (_scriptItem == null)
            {
                return;
            }
            
            LoadImage();
        }
        
        private void LoadImage()
        {
            try
            {
                // 获取图片文件路径
                var imageContent = _scriptItem?.Contents?.FirstOrDefault(c => c.Type == "image");
                // Only the first content whose Type is "image" is used; a missing entry or an
                // empty path falls through to the placeholder.
                if (imageContent != null && !string.IsNullOrEmpty(imageContent.Content))
                {
                    string imagePath = imageContent.Content;
                    
                    // 如果是相对路径，转换为绝对路径
                    if (!Path.IsPathRooted(imagePath))
                    {
                        // Relative paths resolve against the application folder, so "images/a.png"
                        // becomes that folder plus "images/a.png".
                        imagePath = Path.Combine(AppContext.BaseDirectory, imagePath);
                    }
                    
                    // 检查文件是否存在
                    if (File.Exists(imagePath))
                    {
                        // 加载图片
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                        // OnLoad reads the whole image during EndInit and then releases the file,
                        // so the template file is not held open while the thumbnail is shown.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        
                        ImageDisplay.Source = bitmap;
                    }
                    else
                    {
                        // 文件不存在，显示占位符
                        ShowPlaceholderImage();
                    }
                }
                else
                {
                    // 没有图片内容，显示占位符
                    ShowPlaceholderImage();
                }
            }
            catch (Exception)
            {
                // 加载失败，显示占位符
                ShowPlaceholderImage();
            }
        }
        
        private void ShowPlaceholderImage()
        {
            // 创建一个简单的占位符图片
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(
                    Brushes.LightGray, 
                    new Pen(Brushes.Gray, 1), 
                    new Rect(0, 0, 100, 100));
                
                drawingContext.DrawText(
                    new FormattedText(
                        "图片",
                        CultureInfo.CurrentCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        new Typeface("Microsoft YaHei"),
                        12,
                        Brushes.DarkGray,
                        1),
                    new Point(35, 40));
            }
            
            // 100 by 100 pixels at 96 DPI maps one to one onto the 100 by 100 unit rectangle drawn
            // above.
            var bitmap = new RenderTargetBitmap(100, 100, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawingVisual);
            
            ImageDisplay.Source = bitmap;
        }

        #endregion

        #region 双击处理

        /// <summary>
        /// 处理鼠标左键按下事件
        /// </summary>
        private void ImageScriptItemControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Example: presses at 0 and 300 ms fire a double-click at 300. A press at 800 is only
            // 500 ms after it, so it is swallowed and leaves _lastClickTime at 300. A press at
            // 1400 is past the cooldown but 1100 ms after 300, so it only starts a new pair.
            var now = DateTime.Now;
            var timeSinceLastClick = (now - _lastClickTime).TotalMilliseconds;
            var timeSinceLastDoubleClick = (now - _lastDoubleClickTime).TotalMilliseconds;

            // 如果距离上次双击处理时间不足冷却时间，忽略此次点击
            if (timeSinceLastDoubleClick < DoubleClickCooldown)
            {
                e.Handled = true; // 标记事件已处理，防止WPF自动产生额外的Click/DoubleClick事件
                return;
            }

            if (timeSinceLastClick <= DoubleClickInterval)
            {
                // 双击确认
                _lastDoubleClickTime = now; // 记录双击时间
                e.Handled = true;
                // The press handler does not wait for sending; HandleDoubleClickAsync turns
                // exceptions from the send into feedback.
                _ = HandleDoubleClickAsync();
            }
            
            // Recorded for every press that passes the cooldown, including the second press of a
            // double-click; the cooldown, not this timestamp, keeps a third press from pairing
            // with it.
            _lastClickTime = now;
        }

        /// <summary>
        /// 处理双击事件的核心逻辑
        /// </summary>
        private async Task HandleDoubleClickAsync()
        {
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
            {
                return;
            }

            try
            {
                // 发送图片到微信
                if (_scriptService != null)
                {
                    await ProcessContentsAsync(true);
                }
                else
                {
                    ShowFeedback("服务不可用");
                }
            }
            catch (Exception)
            {
                ShowFeedback("操作失败");
            }
        }

        /// <summary>
        /// 处理内容（复制或发送）
        /// </summary>
        private async Task ProcessContentsAsync(bool sendToWeChat)
        {
            // Repeats the empty check so the method can be called on its own; the caller must
            // already have confirmed that _scriptService is not null.
            if (_scriptItem == null || _scriptItem.Contents == null || _scriptItem.Contents.Count == 0)
            {
                return;
            }

            bool success = false;
            string action = sendToWeChat ? "发送" : "复制";

            if (sendToWeChat)
            {
                // Receives every content of the item, not only the image shown in the thumbnail,
                // and its boolean result picks the feedback message.
                success = await _scriptService.CopyAndSendMultipleContentsAsync(_scriptItem.Contents);
            }
            else
            {
                success = await _scriptService.CopyMultipleContentsToWeChatAsync(_scriptItem.Contents);
            }

            if (success)
            {
                ShowFeedback($"已{action}图片到微信");
            }
            else
            {
                ShowFeedback($"{action}失败，请检查微信是否打开");
            }
        }

        /// <summary>
        /// 显示操作反馈
        /// </summary>
        private void ShowFeedback(string message)
        {
            // 简单的视觉反馈：临时改变背景色
            var originalBrush = this.Background;
            // Alpha 50 of 255 gives a faint green wash over the tile for 300 ms; the timer then
            // restores the brush captured before the flash.
            this.Background = new SolidColorBrush(Color.FromArgb(50, 76, 175, 80)); // 淡绿色
            
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };

            timer.Tick += (s, e) =>
            {
                this.Background = originalBrush;
                // Stopping inside Tick makes the timer fire only once.
                timer.Stop();
            };
            timer.Start();
        }

        #endregion

        #region 鼠标事件处理

        private void ImageScriptItemControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // 显示提示
            HoverTip.Visibility = Visibility.Visible;
        }

        private void ImageScriptItemControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // 隐藏提示
            HoverTip.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
