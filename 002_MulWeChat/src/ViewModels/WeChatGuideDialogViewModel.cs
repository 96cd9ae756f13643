/*
 * Backs the dialog that is shown when the chat client cannot be found. One command opens the
 * client's download link in the default browser. The other command first tries automatic detection
 * and, if that fails, lets the user pick the executable, which the detection service then checks.
 * Every successful path closes the surrounding MaterialDesign DialogHost through its static
 * CloseDialogCommand. This view model keeps no path of its own, so a chosen or detected path is
 * not returned from here.
 */
using System;
using System.Diagnostics;
using System.Windows;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using MulWeChat.Core.Services.Interfaces;
using Prism.Commands;
using Prism.Mvvm;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 微信引导对话框视图模型
    /// </summary>
    public class WeChatGuideDialogViewModel : BindableBase
    {
        private readonly IWeChatDetectionService _weChatDetectionService;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="weChatDetectionService">微信检测服务</param>
        public WeChatGuideDialogViewModel(IWeChatDetectionService weChatDetectionService)
        {
            _weChatDetectionService = weChatDetectionService;

            // 初始化命令
            DownloadWeChatCommand = new DelegateCommand(ExecuteDownloadWeChat);
            // Neither command has a CanExecute condition, so both are always enabled.
            SelectWeChatPathCommand = new DelegateCommand(ExecuteSelectWeChatPath);
        }

        /// <summary>
        /// 下载微信命令
        /// </summary>
        public DelegateCommand DownloadWeChatCommand { get; }

        /// <summary>
        /// 选择微信路径命令
        /// </summary>
        public DelegateCommand SelectWeChatPathCommand { get; }

        /// <summary>
        /// 执行下载微信操作
        /// </summary>
        private void ExecuteDownloadWeChat()
        {
            // UseShellExecute set to true passes the link to the shell, which opens the default
            // browser. Without it, .NET would try to start the string as an executable file.
            try
            {
                // 打开微信官方下载链接
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://dldir1v6.qq.com/weixin/Universal/Windows/WeChatWin_4.1.4.exe",
                    UseShellExecute = true
                });

                // 关闭对话框
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open, so the user can still choose a path.
                MessageBox.Show($"无法打开下载链接：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 执行选择微信路径操作
        /// </summary>
        private void ExecuteSelectWeChatPath()
        {
            // 首先尝试自动检测微信
            if (_weChatDetectionService.IsWeChatInstalled())
            {
                // The detected path is only written to debug output before the dialog closes.
                var weChatPath = _weChatDetectionService.GetWeChatPath();
                System.Diagnostics.Debug.WriteLine($"已检测到微信路径：{weChatPath}");

                // 关闭对话框
                DialogHost.CloseDialogCommand.Execute(null, null);
                return;
            }

            // 如果自动检测失败，则打开文件选择对话框
            var openFileDialog = new OpenFileDialog
            {
                Title = "选择微信可执行文件",
                Filter = "微信可执行文件 (WeChat.exe;weixin.exe)|WeChat.exe;weixin.exe|可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
                FileName = "Weixin.exe", // 优先找新版本
                DefaultExt = "exe"
            };

            // ShowDialog returns a nullable bool. Cancelling gives false or null, so nothing
            // happens and the guide stays open.
            if (openFileDialog.ShowDialog() == true)
            {
                // The first filter in the list is applied first. It matches only the two expected
                // executable names, and the other filters let the user pick any file.
                var selectedPath = openFileDialog.FileName;

                // 验证选择的文件是否为有效的微信可执行文件
                if (_weChatDetectionService.IsValidWeChatPath(selectedPath))
                {
                    // 保存路径并刷新检测缓存，主界面重新检测时即可找到并启动
                    MulWeChat.Infrastructure.Utils.ConfigurationHelper.SetWeChatAppPath(selectedPath);
                    MulWeChat.Infrastructure.Utils.ConfigurationHelper.SaveConfiguration();
                    _weChatDetectionService.RefreshVersionCache();

                    // 关闭对话框，让主界面重新检测
                    DialogHost.CloseDialogCommand.Execute(null, null);
                }
                else
                {
                    // 显示错误提示
                    ShowInvalidPathDialog();
                }
            }
        }

        /// <summary>
        /// 显示无效路径对话框
        /// </summary>
        private void ShowInvalidPathDialog()
        {
            // The dialog stays open after this message, so the user can pick again.
            MessageBox.Show(
                "所选文件不是有效的微信可执行文件，请重新选择。\n\n请确保选择的是 WeChat.exe 或 weixin.exe 文件。",
                "路径错误",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
