/*
 * Shows one small form for adding, renaming or deleting a category of canned replies, set up by
 * the dialog type passed to the constructor. The constructor fills in the title, prompt and text
 * box for that type, then wires Escape to cancel and Enter in the text box to confirm. Confirm
 * checks the trimmed name. On success it stores the name in CategoryName and sets IsConfirmed; a
 * failed check shows ErrorText and keeps the dialog open. Every close path goes through
 * CloseWithResult when the control sits inside an OwnedDialogWindow, and otherwise through
 * DialogHost's close command, so callers read CategoryName and IsConfirmed after it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MulWeChat.Core.Models;
using MulWeChat.Views.Controls;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// 分类管理对话框 - 支持新增、重命名、删除分类操作
    /// </summary>
    public partial class CategoryDialog : UserControl
    {
        /// <summary>
        /// 当前对话框类型
        /// </summary>
        private CategoryDialogType _dialogType;

        /// <summary>
        /// 原始分类名称（用于重命名操作）
        /// </summary>
        private string _originalName;

        /// <summary>
        /// 用户输入的分类名称
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// 是否确认操作
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dialogType">对话框类型</param>
        /// <param name="originalName">原始分类名称（重命名和删除时需要提供）</param>
        public CategoryDialog(CategoryDialogType dialogType, string originalName = "")
        {
            // InitializeComponent must run first, because InitializeDialog writes to the named
            // elements it creates.
            InitializeComponent();
            _dialogType = dialogType;
            _originalName = originalName;
            
            // _dialogType and _originalName must be set before this call, since every branch reads
            // them.
            InitializeDialog();
            
            // 添加键盘事件处理
            this.KeyDown += CategoryDialog_KeyDown;
            // Enter is watched only on the text box, which is collapsed in delete mode, so Enter
            // does not confirm a delete. Escape is handled on the whole control, so it still
            // cancels while focus is on a child element.
            InputTextBox.KeyDown += InputTextBox_KeyDown;
        }

        /// <summary>
        /// 初始化对话框内容
        /// </summary>
        private void InitializeDialog()
        {
            // A type outside these three cases leaves the XAML defaults untouched.
            switch (_dialogType)
            {
                case CategoryDialogType.Add:
                    TitleText.Text = "新增分类";
                    PromptText.Text = "请输入新分类名称：";
                    InputTextBox.Text = "";
                    // 为新增对话框添加边框
                    RootBorder.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#E0E0E0");
                    RootBorder.BorderThickness = new Thickness(1);
                    break;
                    
                case CategoryDialogType.Rename:
                    TitleText.Text = "重命名分类";
                    PromptText.Text = "请输入新的分类名称：";
                    InputTextBox.Text = _originalName;
                    InputTextBox.SelectAll(); // 选中所有文本以便快速修改
                    // 重命名对话框不需要额外边框，弹窗本身已有边框
                    RootBorder.BorderThickness = new Thickness(0);
                    break;
                    
                case CategoryDialogType.Delete:
                    TitleText.Text = "删除分类";
                    // The name is put into the prompt because the text box is hidden for a delete,
                    // and no typed input is used.
                    PromptText.Text = $"确定要删除分类 '{_originalName}' 吗？\n此操作将同时删除该分类下的所有话术项，且无法撤销。";
                    InputTextBox.Visibility = Visibility.Collapsed; // 删除确认不需要输入框
                    // 删除确认对话框不需要额外边框
                    RootBorder.BorderThickness = new Thickness(0);
                    break;
            }
            
            // 设置焦点到输入框
            if (_dialogType != CategoryDialogType.Delete)
            {
                InputTextBox.Focus();
            }
        }

        /// <summary>
        /// 对话框键盘事件处理
        /// </summary>
        private void CategoryDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Passes a null sender and null args, which the cancel handler never reads.
                CancelButton_Click(null, null);
            }
        }

        /// <summary>
        /// 输入框键盘事件处理
        /// </summary>
        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ConfirmButton_Click(null, null);
            }
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // IsConfirmed is reset so that a caller reading it after the close sees a cancel.
            IsConfirmed = false;
            if (Window.GetWindow(this) is OwnedDialogWindow ownedWindow)
            {
                ownedWindow.CloseWithResult(IsConfirmed);
                return;
            }

            // Without an owning OwnedDialogWindow, this falls back to DialogHost's close command
            // with a null parameter and target.
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            if (Window.GetWindow(this) is OwnedDialogWindow ownedWindow)
            {
                ownedWindow.CloseWithResult(IsConfirmed);
                return;
            }

            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// 确认按钮点击事件
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (_dialogType == CategoryDialogType.Delete)
            {
                // 删除确认，直接返回原始名称
                IsConfirmed = true;
                // Delete skips all validation and reports the original name as CategoryName.
                CategoryName = _originalName;
                if (Window.GetWindow(this) is OwnedDialogWindow deleteOwnedWindow)
                {
                    deleteOwnedWindow.CloseWithResult(IsConfirmed);
                    return;
                }

                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
                return;
            }

            // The null-conditional keeps a null Text from throwing. Trimming happens before every
            // check, so input made only of spaces counts as empty.
            string inputName = InputTextBox.Text?.Trim();
            
            // 验证输入
            if (string.IsNullOrEmpty(inputName))
            {
                ShowError("分类名称不能为空");
                return;
            }
            
            // Length counts UTF-16 code units, so 50 Chinese characters pass and a 51st fails.
            // Characters outside the basic plane count as two.
            if (inputName.Length > 50)
            {
                ShowError("分类名称不能超过50个字符");
                return;
            }
            
            // 重命名时检查是否与原名称相同
            if (_dialogType == CategoryDialogType.Rename && inputName == _originalName)
            {
                // The trimmed input is compared case-sensitively with the untrimmed original, so
                // renaming "abc" to " abc " is rejected, but renaming it to "ABC" is accepted.
                ShowError("新名称与原名称相同");
                return;
            }

            // 清除错误提示
            HideError();
            
            // 设置确认结果
            IsConfirmed = true;
            // Callers receive the trimmed text, not what was typed.
            CategoryName = inputName;
            
            // 关闭对话框
            if (Window.GetWindow(this) is OwnedDialogWindow ownedWindow)
            {
                ownedWindow.CloseWithResult(IsConfirmed);
                return;
            }

            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        private void ShowError(string message)
        {
            // Leaves IsConfirmed and CategoryName unchanged and puts focus back in the text box
            // for correction.
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            InputTextBox.Focus();
        }

        /// <summary>
        /// 隐藏错误信息
        /// </summary>
        private void HideError()
        {
            // Only hides the message; its text stays until the next ShowError.
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
