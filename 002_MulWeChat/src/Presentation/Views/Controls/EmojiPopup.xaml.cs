/*
 * Runs a helper window that shows a grid of emoji pictures read from numbered PNG files and
 * reports the number of the one clicked. The buttons are built on the window's Loaded event. After
 * a pick, a close click or a loss of activation to another window, the window is hidden rather
 * than closed, so ShowAt can show the same instance again. It follows the parent window it was
 * given: closing the parent closes the popup, and hiding the popup hands activation back to the
 * parent. EmojiSelected carries the file number, and the subscriber decides what to insert.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MulWeChat.Infrastructure.Utils;

using Clipboard = System.Windows.Clipboard;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// 表情选择弹窗
    /// </summary>
    public partial class EmojiPopup : Window
    {
        private Window _parentWindow;
        /// <summary>
        /// Set only after a scan of the folder finishes without an exception, so a repeated load
        /// does not add duplicate buttons.
        /// </summary>
        private bool _emojisLoaded = false;
        
        /// <summary>
        /// Carries the number from the PNG file name, not the button's position in the panel.
        /// </summary>
        public event Action<int> EmojiSelected;
        
        public EmojiPopup(Window parentWindow = null)
        {
            InitializeComponent();
            _parentWindow = parentWindow;
            
            // 设置Window属性，显示时不抢占焦点
            ShowActivated = false;
            Focusable = false;
            
            // 监听父窗口关闭事件
            if (_parentWindow != null)
            {
                // The handler is removed in OnClosed, so the parent's event does not keep holding
                // a closed popup.
                _parentWindow.Closed += ParentWindow_Closed;
            }
            
            // 在窗口加载完成后加载表情
            Loaded += EmojiPopup_Loaded;
            
            // 监听失去焦点事件，当窗口失去焦点时自动关闭
            Deactivated += EmojiPopup_Deactivated;
        }
        
        private void EmojiPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // 窗口加载完成后加载表情
            LoadEmojis();
        }
        
        private void ParentWindow_Closed(object sender, EventArgs e)
        {
            Close();
        }
        
        private void EmojiPopup_Deactivated(object sender, EventArgs e)
        {
            // 异步关闭，确保点击事件先执行
            Dispatcher.BeginInvoke(new Action(() => {
                // This runs at Background priority, after pending input such as an emoji click has
                // been handled, and a popup already hidden by that click is left alone. If
                // activation moved to the parent window, the popup stays open; otherwise it is
                // hidden.
                if (IsVisible)
                {
                    // 检查是否还有其他窗口处于激活状态
                    bool hasActiveWindow = false;
                    
                    // 检查父窗口是否激活
                    if (_parentWindow != null && _parentWindow.IsActive)
                    {
                        hasActiveWindow = true;
                    }
                    
                    // 如果没有激活的窗口，才关闭弹窗
                    if (!hasActiveWindow)
                    {
                        ClosePopup();
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopup();
        }
        
        private void ClosePopup()
        {
            // 隐藏弹窗
            Hide();
            
            // 恢复父窗口焦点
            if (_parentWindow != null)
            {
                // Activate followed by Focus sends keyboard input back to the parent once the
                // popup hides.
                _parentWindow.Activate();
                _parentWindow.Focus();
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            if (_parentWindow != null)
            {
                _parentWindow.Closed -= ParentWindow_Closed;
            }
            base.OnClosed(e);
        }
        
        /// <summary>
        /// 在指定位置显示弹窗
        /// </summary>
        public void ShowAt(double x, double y)
        {
            // 计算屏幕边界，防止弹窗超出屏幕
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            
            // Uses the primary screen's size only. Example with a 320-by-240 popup on a
            // 1920-by-1080 screen: x=1700 gives 2020 > 1920, so x becomes 1920-320-10=1590. Then
            // y=950 gives 1190 > 1080, so y becomes 950-240-10=700, which places the popup above
            // the anchor.
            if (x + Width > screenWidth)
                x = screenWidth - Width - 10;
                
            if (y + Height > screenHeight)
                y = y - Height - 10; // 显示在按钮上方
                
            // Clamping at 0 keeps the popup on screen when shifting it left or up makes a
            // coordinate negative.
            Left = Math.Max(0, x);
            Top = Math.Max(0, y);
            
            Show();
        }
        
        private void LoadEmojis()
        {
            if (_emojisLoaded) return;
            
            try
            {
                var emojiDir = Path.Combine(AppDataPathManager.ResourcesDirectory, "emface");
                // If the folder is missing, the method returns quietly with no buttons and the
                // flag unset.
                if (!Directory.Exists(emojiDir)) return;
                
                // 加载所有1-109.png表情
                for (int i = 1; i <= 109; i++)
                {
                    // Numbers with no file are skipped, so the button numbers can have gaps while
                    // the panel layout has none.
                    var emojiPath = Path.Combine(emojiDir, $"{i}.png");
                    if (File.Exists(emojiPath))
                    {
                        CreateEmojiButton(emojiPath, i);
                    }
                }
                
                _emojisLoaded = true;
            }
            catch (Exception)
            {
                // 静默处理
            }
        }
        
        private void CreateEmojiButton(string emojiPath, int emojiIndex)
        {
            try
            {
                // Tag stores the number for the click handler. Focusable and IsTabStop are false
                // so a click does not pull focus away from the parent. FindResource throws when
                // the style is missing, and the catch then skips this emoji.
                var button = new Button
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(2),
                    Padding = new Thickness(0),
                    Style = Application.Current.FindResource("MaterialDesignFlatButton") as Style,
                    Tag = emojiIndex,
                    Focusable = false,
                    IsTabStop = false
                };
                
                var bitmap = new BitmapImage(new Uri(emojiPath));
                var image = new Image
                {
                    Source = bitmap,
                    Width = 24,
                    Height = 24,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                
                button.Content = image;
                button.Click += EmojiButton_Click;
                
                EmojiPanel.Children.Add(button);
            }
            catch (Exception)
            {
                // 静默处理
            }
        }
        
        private void EmojiButton_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is not an int are ignored.
            if (sender is Button button && button.Tag is int emojiIndex)
            {
                // 触发事件，让主窗口处理表情插入
                EmojiSelected?.Invoke(emojiIndex);
                // The popup hides only after the event is raised, so subscribers run while it is
                // still visible.
                ClosePopup();
            }
        }
    }
}
