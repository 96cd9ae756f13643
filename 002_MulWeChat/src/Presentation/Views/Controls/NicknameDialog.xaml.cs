/*
 * Edits a nickname inside a MaterialDesign DialogHost and closes the host with a
 * NicknameDialogResult as the close parameter. Escape or the close button produce a cancelled
 * result carrying the original nickname, while Enter in the text box or the confirm button run
 * validation first. Input is trimmed, then rejected if it is empty, longer than 50 characters or
 * equal to the original. The reason is shown in ErrorText and the dialog stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using MulWeChat.Core.Models;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// NicknameDialog.xaml 的交互逻辑
    /// 昵称修改对话框
    /// </summary>
    public partial class NicknameDialog : UserControl
    {
        private string _originalNickname;

        public NicknameDialog(string originalNickname = "")
        {
            InitializeComponent();
            _originalNickname = originalNickname;
            InitializeDialog();
            
            // 键盘事件
            this.KeyDown += NicknameDialog_KeyDown;
            // Escape pressed in the text box bubbles up to the control's KeyDown handler, so it
            // cancels from there too; Enter is acted on only here.
            this.InputTextBox.KeyDown += InputTextBox_KeyDown;
        }

        /// <summary>
        /// 初始化对话框
        /// </summary>
        private void InitializeDialog()
        {
            InputTextBox.Text = _originalNickname;
            if (!string.IsNullOrEmpty(_originalNickname))
            {
                // Selecting the prefilled name lets typing replace it outright.
                InputTextBox.SelectAll();
            }
            InputTextBox.Focus();
        }

        /// <summary>
        /// 键盘快捷键处理
        /// </summary>
        private void NicknameDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                var result = NicknameDialogResult.Cancelled(_originalNickname);
                DialogHost.CloseDialogCommand.Execute(result, this);
            }
        }

        /// <summary>
        /// 输入框键盘事件
        /// </summary>
        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Both arguments are null because the confirm handler reads neither of them.
                ConfirmButton_Click(null, null);
            }
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var result = NicknameDialogResult.Cancelled(_originalNickname);
            DialogHost.CloseDialogCommand.Execute(result, this);
        }

        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Example: "  Bob  " trims to "Bob"; with original "Bob" it is refused as unchanged,
            // and a 51-character name is refused as too long.
            var newNickname = InputTextBox.Text?.Trim();
            
            // 验证输入
            if (string.IsNullOrEmpty(newNickname))
            {
                ShowError("昵称不能为空");
                return;
            }
            
            if (newNickname.Length > 50)
            {
                ShowError("昵称不能超过50个字符");
                return;
            }
            
            if (newNickname == _originalNickname)
            {
                ShowError("新昵称与原昵称相同");
                return;
            }
            
            // 隐藏错误信息
            HideError();
            
            // Passed as the close parameter, so the code that opened the dialog receives this
            // result from the host.
            var result = NicknameDialogResult.Confirmed(newNickname, _originalNickname);
            DialogHost.CloseDialogCommand.Execute(result, this);
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            // Focus returns to the input so the user can correct the name and press Enter again.
            InputTextBox.Focus();
        }

        /// <summary>
        /// 隐藏错误信息
        /// </summary>
        private void HideError()
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
