/*
 * Backs the disclaimer dialog with accept and decline commands that close it with the result true
 * or false. A CloseDialogAction set by the owner takes priority. Otherwise MaterialDesign's
 * DialogHost close command runs with that result and a null target.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows;
using MaterialDesignThemes.Wpf;
using MulWeChat.Core.Services.Interfaces;
using Prism.Ioc;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 免责声明对话框ViewModel
    /// </summary>
    public class DisclaimerDialogViewModel : BindableBase
    {
        public DisclaimerDialogViewModel()
        {
            // 初始化命令
            AcceptCommand = new DelegateCommand(ExecuteAccept);
            DeclineCommand = new DelegateCommand(ExecuteDecline);
        }

        /// <summary>
        /// 接受命令
        /// </summary>
        public DelegateCommand AcceptCommand { get; }

        /// <summary>
        /// 拒绝命令
        /// </summary>
        public DelegateCommand DeclineCommand { get; }

        /// <summary>
        /// 关闭对话框的委托（由外部设置）
        /// </summary>
        public Action<bool> CloseDialogAction { get; set; }

        /// <summary>
        /// 执行接受操作
        /// </summary>
        private void ExecuteAccept()
        {
            // 使用外部设置的关闭对话框委托
            if (CloseDialogAction != null)
            {
                // Accept always passes true, whichever closer is used, so the caller reads true as
                // accepted.
                CloseDialogAction(true);
            }
            else
            {
                // 使用DialogHost.CloseDialogCommand关闭对话框
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
        }

        /// <summary>
        /// 执行拒绝操作
        /// </summary>
        private void ExecuteDecline()
        {
            // 使用外部设置的关闭对话框委托
            if (CloseDialogAction != null)
            {
                // Decline always passes false along the same two paths, so both closers report the
                // same result.
                CloseDialogAction(false);
            }
            else
            {
                // 使用DialogHost.CloseDialogCommand关闭对话框
                DialogHost.CloseDialogCommand.Execute(false, null);
            }
        }
    }
}
