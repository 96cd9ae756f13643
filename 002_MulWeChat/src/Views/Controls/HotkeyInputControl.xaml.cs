/*
 * Records a hotkey by installing a low-level keyboard hook while the text box is clicked or
 * focused, and writes the captured combination into the two-way bound HotkeyConfiguration
 * property. StartListening saves the current value and shows a prompt. The hook callback then
 * decides, for each key-down, whether to pass the key on, cancel, or accept. StopListening removes
 * the hook and either shows the new value or restores the saved one. Changes made from the
 * callback are queued with Dispatcher.BeginInvoke, so they run after the callback has returned its
 * value to Windows. _isListening guards both StartListening and StopListening, so repeated calls
 * to either are ignored.
 */
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.WinAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MulWeChat.Views.Controls
{
    /// <summary>
    /// 快捷键输入控件，用于捕获用户按下的快捷键组合
    /// </summary>
    public partial class HotkeyInputControl : UserControl
    {
        /// <summary>
        /// BindsTwoWayByDefault lets a captured hotkey flow back to the bound source without
        /// Mode=TwoWay in XAML.
        /// </summary>
        public static readonly DependencyProperty HotkeyConfigurationProperty =
            DependencyProperty.Register(
                nameof(HotkeyConfiguration),
                typeof(HotkeyConfiguration),
                typeof(HotkeyInputControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHotkeyConfigurationChanged));

        /// <summary>
        /// These are virtual-key codes queried with GetAsyncKeyState. KEY_PRESSED is the high bit,
        /// which is set while the key is held down.
        /// </summary>
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_ALT = 0x12;
        private const int KEY_PRESSED = 0x8000;

        /// <summary>
        /// This handle is non-zero while a hook is installed, and InstallHook returns early when it
        /// is set, so a second hook is not installed.
        /// </summary>
        private nint _hookId = IntPtr.Zero;
        private bool _isListening = false;
        /// <summary>
        /// Holds the value present when recording began, restored on cancel. Null means there is
        /// nothing to restore, and the text is cleared instead.
        /// </summary>
        private HotkeyConfiguration _backupConfiguration = null;
        /// <summary>
        /// The delegate passed to native code is kept in a field so the garbage collector cannot
        /// collect it while the hook may still call it.
        /// </summary>
        private LowLevelKeyboardProc _hookProc;

        public HotkeyConfiguration HotkeyConfiguration
        {
            get => (HotkeyConfiguration)GetValue(HotkeyConfigurationProperty);
            set => SetValue(HotkeyConfigurationProperty, value);
        }

        /// <summary>
        /// 初始化快捷键输入控件
        /// </summary>
        public HotkeyInputControl()
        {
            InitializeComponent();
            HotkeyTextBox.PreviewMouseLeftButtonUp += HotkeyTextBox_PreviewMouseLeftButtonUp;
            this.Unloaded += HotkeyInputControl_Unloaded;
            _hookProc = HookCallback;
        }

        private void HotkeyInputControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading cancels any recording, so the hook does not outlive the control.
            StopListening(false);
        }

        private void HotkeyTextBox_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_isListening)
            {
                // Clicking a box that already has focus raises no GotFocus event, so the mouse-up
                // also starts recording.
                StartListening();
            }
        }

        private static void OnHotkeyConfigurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value leaves the text unchanged. During recording the prompt stays, and
            // StopListening sets the final text.
            if (d is HotkeyInputControl control && e.NewValue is HotkeyConfiguration config)
            {
                if (!control._isListening)
                {
                    control.HotkeyTextBox.Text = config.ToDisplayString();
                }
            }
        }

        private void HotkeyTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            StartListening();
        }

        /// <summary>
        /// 开始监听快捷键
        /// </summary>
        private void StartListening()
        {
            if (_isListening) return;

            _isListening = true;
            _backupConfiguration = HotkeyConfiguration;
            HotkeyTextBox.Text = "请按下快捷键...";

            InstallHook();
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        private void StopListening(bool success)
        {
            if (!_isListening) return;

            UninstallHook();
            _isListening = false;

            // Focus is cleared so that the next click or focus raises GotFocus again and can start
            // a new recording.
            Keyboard.ClearFocus();
            HotkeyTextBox.ReleaseMouseCapture();

            if (success)
            {
                // 成功则更新显示文本
                if (HotkeyConfiguration != null)
                {
                    HotkeyTextBox.Text = HotkeyConfiguration.ToDisplayString();
                }
            }
            else
            {
                // 取消监听或不支持则恢复原文本
                if (_backupConfiguration != null)
                {
                    HotkeyConfiguration = _backupConfiguration;
                    HotkeyTextBox.Text = _backupConfiguration.ToDisplayString();
                }
                else
                {
                    HotkeyTextBox.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// 安装全局键盘钩子
        /// </summary>
        private void InstallHook()
        {
            if (_hookId != IntPtr.Zero) return;

            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                // If the hook cannot be installed, the zero handle leads straight to
                // StopListening(false), which restores the previous text.
                _hookId = User32.SetWindowsHookEx(13, _hookProc, User32.GetModuleHandle(curModule.ModuleName), 0);
                if (_hookId == IntPtr.Zero)
                {
                    StopListening(false);
                }
            }
        }

        /// <summary>
        /// 钩子回调处理
        /// </summary>
        private nint HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Key-up messages and negative nCode values fall through to CallNextHookEx at the end,
            // so other hooks still receive them.
            if (nCode >= 0 && (wParam == (IntPtr)0x0100 || wParam == (IntPtr)0x0104)) // WM_KEYDOWN或WM_SYSKEYDOWN
            {
                // The virtual-key code is read as the first 32-bit field of the structure that
                // lParam points to.
                int vkCode = Marshal.ReadInt32(lParam);
                Key key = KeyInterop.KeyFromVirtualKey(vkCode);

                // 跳过修饰键本身
                if (IsStandaloneModifier(key))
                {
                    // Ctrl, Alt or Shift pressed on its own is passed on and recording continues,
                    // so the user can hold the modifiers before pressing the main key.
                    return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
                }

                // Esc取消录制
                if (key == Key.Escape)
                {
                    // Escape is checked before the modifiers, so Ctrl+Esc cancels recording
                    // instead of being recorded.
                    this.Dispatcher.BeginInvoke(() => { StopListening(false); });
                    return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
                }

                // Modifiers are read with GetAsyncKeyState at callback time. For example, holding
                // Ctrl and Shift and pressing K gives Modifiers [Ctrl, Shift] and MainKey 0x4B.
                var modifiers = GetCurrentModifiers();

                // 必须至少有一个修饰键
                if (modifiers.Count == 0)
                {
                    // A key pressed without any modifier ends recording and restores the previous
                    // value; it does not wait for another attempt.
                    this.Dispatcher.BeginInvoke(() => { StopListening(false); });
                    return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
                }

                // 检查按键是否受支持
                if (!IsSupportedKey(key))
                {
                    this.Dispatcher.BeginInvoke(() => { StopListening(false); });
                    return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
                }

                // 获取按键名称
                string keyName = GetKeyName(key);
                // modifiers, vkCode and keyName are captured by the lambda, so the queued update
                // uses the values from this key press.
                this.Dispatcher.BeginInvoke(() =>
                {
                    // 更新快捷键配置
                    var newConfig = new HotkeyConfiguration
                    {
                        Modifiers = modifiers,
                        MainKey = (byte)vkCode,
                        MainKeyName = keyName
                    };

                    this.HotkeyConfiguration = newConfig;
                    StopListening(true);
                });

                // 拦截按键事件，快捷键录制过程中不允许输入字符
                return (IntPtr)1;
            }

            return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// 判断按键是否受支持
        /// </summary>
        private bool IsSupportedKey(Key key)
        {
            // 字母A-Z
            if (key >= Key.A && key <= Key.Z) return true;

            // 数字0-9
            if (key >= Key.D0 && key <= Key.D9) return true;
            // Keypad digits are accepted, but GetKeyName strips the letter only from main-row
            // digits. Keypad keys therefore fall to the default case and display as NumPad0 to
            // NumPad9.
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return true;

            // 特殊按键
            if (key == Key.Back) return true;
            if (key == Key.Tab) return true;
            if (key == Key.Enter) return true;
            if (key == Key.Escape) return true;
            if (key == Key.PageUp) return true;
            if (key == Key.PageDown) return true;
            if (key == Key.Up) return true;
            if (key == Key.Down) return true;
            if (key == Key.Left) return true;
            if (key == Key.Right) return true;
            if (key == Key.Delete || key == Key.Home || key == Key.End || key == Key.Insert) return true;
            if (key == Key.OemTilde || key == Key.OemMinus || key == Key.OemPlus ||
                key == Key.OemOpenBrackets || key == Key.OemCloseBrackets || key == Key.OemPipe ||
                key == Key.OemSemicolon || key == Key.OemQuotes || key == Key.OemComma ||
                key == Key.OemPeriod || key == Key.OemQuestion || key == Key.OemBackslash) return true;

            // Function keys, Space and any key not listed above return false, which cancels
            // recording.
            return false;
        }

        /// <summary>
        /// 获取当前按下的修饰键
        /// </summary>
        private List<ModifierKey> GetCurrentModifiers()
        {
            var modifiers = new List<ModifierKey>();

            // The checks run in the order Ctrl, Alt, Shift, which fixes the order of the stored
            // list regardless of which modifier was pressed first.
            if ((User32.GetAsyncKeyState(VK_CONTROL) & KEY_PRESSED) != 0)
                modifiers.Add(ModifierKey.Ctrl);

            if ((User32.GetAsyncKeyState(VK_ALT) & KEY_PRESSED) != 0)
                modifiers.Add(ModifierKey.Alt);

            if ((User32.GetAsyncKeyState(VK_SHIFT) & KEY_PRESSED) != 0)
                modifiers.Add(ModifierKey.Shift);

            return modifiers;
        }

        /// <summary>
        /// 判断是否为单一的修饰键
        /// </summary>
        private bool IsStandaloneModifier(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl ||
                   key == Key.LeftAlt || key == Key.RightAlt ||
                   key == Key.LeftShift || key == Key.RightShift ||
                   key == Key.System;
        }

        /// <summary>
        /// 阻止文本框默认按键输入
        /// </summary>
        private void HotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Typed characters never reach the box; its text is set only by this control.
            e.Handled = true;
        }

        /// <summary>
        /// 获取按键名称
        /// </summary>
        private string GetKeyName(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
                return key.ToString();
            // Main-row digits lose the letter D, so D7 displays as 7.
            if (key >= Key.D0 && key <= Key.D9)
                return key.ToString().Replace("D", "");

            switch (key)
            {
                case Key.Tab: return "Tab";
                case Key.Enter: return "Enter";
                case Key.Escape: return "Esc";
                case Key.Back: return "Backspace";
                case Key.Delete: return "Delete";
                case Key.Insert: return "Insert";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.PageUp: return "PageUp";
                case Key.PageDown: return "PageDown";
                case Key.Up: return "Up";
                case Key.Down: return "Down";
                case Key.Left: return "Left";
                case Key.Right: return "Right";
                // OEM keys are shown by their unshifted character, so OemPlus shows = and
                // OemQuestion shows /.
                case Key.OemTilde: return "`";
                case Key.OemMinus: return "-";
                case Key.OemPlus: return "=";
                case Key.OemOpenBrackets: return "[";
                case Key.OemCloseBrackets: return "]";
                // OemPipe and OemBackslash both display as a backslash.
                case Key.OemPipe: return "\\";
                case Key.OemBackslash: return "\\";
                case Key.OemSemicolon: return ";";
                case Key.OemQuotes: return "'";
                case Key.OemComma: return ",";
                case Key.OemPeriod: return ".";
                case Key.OemQuestion: return "/";
                // Any other key uses its enum name, for example NumPad3.
                default: return key.ToString();
            }
        }
    }
}
