/*
 * Lets the user view, change and save two stored paths: the client's program path and its data
 * folder. The constructor reads both from ConfigurationHelper. The browse commands open a file
 * picker for the program and a folder picker for the data folder, each starting at the current
 * value. Save validates both paths, writes them and persists the
 * configuration, and only then closes the surrounding DialogHost. Cancel and close do not write
 * anything, so edits are kept only after a successful Save.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 设置对话框视图模型
    /// </summary>
    public class SettingsDialogViewModel : BindableBase
    {
        /// <summary>
        /// 微信应用程序路径
        /// </summary>
        private string _weChatAppPath;

        /// <summary>
        /// 微信文件存储路径
        /// </summary>
        private string _weChatFilesPath;

        /// <summary>
        /// 初始化设置对话框视图模型
        /// </summary>
        public SettingsDialogViewModel()
        {
            // 初始化命令
            BrowseWeChatAppPathCommand = new DelegateCommand(BrowseWeChatAppPath);
            BrowseWeChatFilesPathCommand = new DelegateCommand(BrowseWeChatFilesPath);
            SaveCommand = new DelegateCommand(Save);
            CancelCommand = new DelegateCommand(Cancel);
            // Close and Cancel share the same handler, which stores nothing, so closing discards
            // unsaved edits.
            CloseDialogCommand = new DelegateCommand(Cancel);

            // 加载当前配置
            LoadCurrentConfiguration();
        }

        /// <summary>
        /// 微信应用程序路径
        /// </summary>
        public string WeChatAppPath
        {
            get => _weChatAppPath;
            set => SetProperty(ref _weChatAppPath, value);
        }

        /// <summary>
        /// 微信文件存储路径
        /// </summary>
        public string WeChatFilesPath
        {
            get => _weChatFilesPath;
            set => SetProperty(ref _weChatFilesPath, value);
        }

        /// <summary>
        /// 浏览微信应用程序路径命令
        /// </summary>
        public ICommand BrowseWeChatAppPathCommand { get; }

        /// <summary>
        /// 浏览微信文件存储路径命令
        /// </summary>
        public ICommand BrowseWeChatFilesPathCommand { get; }

        /// <summary>
        /// 保存命令
        /// </summary>
        public ICommand SaveCommand { get; }

        /// <summary>
        /// 取消命令
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// 关闭对话框命令
        /// </summary>
        public ICommand CloseDialogCommand { get; }

        /// <summary>
        /// 加载当前配置
        /// </summary>
        public void LoadCurrentConfiguration()
        {
            // A null result becomes an empty string, so bindings and the validation checks never
            // see null.
            try
            {
                // 加载微信应用程序路径
                WeChatAppPath = ConfigurationHelper.GetWeChatAppPath() ?? string.Empty;

                // 加载微信文件路径
                WeChatFilesPath = ConfigurationHelper.GetWeChatFilesPath() ?? string.Empty;
            }
            catch (Exception)
            {
                // 静默处理异常
                WeChatAppPath = string.Empty;
                // If reading fails, both fields are set to empty, even if the first one had
                // already loaded.
                WeChatFilesPath = string.Empty;
            }
        }

        /// <summary>
        /// 浏览微信应用程序路径
        /// </summary>
        private void BrowseWeChatAppPath()
        {
            try
            {
                // The using declaration disposes the WinForms dialog when the method returns.
                using var dialog = new OpenFileDialog();
                dialog.Title = "请选择微信应用程序";
                dialog.Filter = "可执行文件 (*.exe)|*.exe";
                
                // Preselects the current path so the picker opens there. An empty path leaves the
                // picker's default.
                if (!string.IsNullOrEmpty(WeChatAppPath))
                {
                    dialog.FileName = WeChatAppPath;
                }

                // Only OK changes the path, so a cancelled picker keeps the old value.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    WeChatAppPath = dialog.FileName;
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 浏览微信文件存储路径
        /// </summary>
        private void BrowseWeChatFilesPath()
        {
            try
            {
                using var dialog = new FolderBrowserDialog();
                dialog.Description = "请选择微信文件存储目录";
                dialog.ShowNewFolderButton = false;
                
                if (!string.IsNullOrEmpty(WeChatFilesPath))
                {
                    dialog.SelectedPath = WeChatFilesPath;
                }

                // The same flow as the program path: only OK replaces the folder.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    WeChatFilesPath = dialog.SelectedPath;
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private void Save()
        {
            try
            {
                // 验证输入
                if (!ValidatePaths())
                {
                    // On failed validation ValidatePaths has already shown the message. Nothing is
                    // written and the dialog stays open.
                    return;
                }

                // 保存微信应用程序路径
                ConfigurationHelper.SetWeChatAppPath(WeChatAppPath);

                // 保存微信文件路径
                ConfigurationHelper.SetWeChatFilesPath(WeChatFilesPath);

                // 保存配置到文件
                ConfigurationHelper.SaveConfiguration();

                // 关闭对话框
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            }
            catch (Exception ex)
            {
                // Save errors leave the dialog open, so the user can correct the paths and try
                // again.
                System.Windows.MessageBox.Show($"保存配置失败: {ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 验证路径有效性
        /// </summary>
        /// <returns>如果路径有效则返回true，否则返回false</returns>
        private bool ValidatePaths()
        {
            // 验证微信应用程序路径
            if (!string.IsNullOrEmpty(WeChatAppPath))
            {
                // Empty paths skip all checks and are saved as empty. The existence check runs
                // first, so a missing path gets this message and not the extension message.
                if (!System.IO.File.Exists(WeChatAppPath))
                {
                    System.Windows.MessageBox.Show("微信应用程序路径不存在或不是有效的文件路径。", "路径错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }
                
                // The comparison ignores case, so "WeChat.EXE" passes.
                if (!WeChatAppPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.MessageBox.Show("微信应用程序路径必须指向一个可执行文件(.exe)。", "路径错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }
            }

            // 验证微信文件路径
            if (!string.IsNullOrEmpty(WeChatFilesPath))
            {
                // The folder has to exist already. Nothing here creates it.
                if (!System.IO.Directory.Exists(WeChatFilesPath))
                {
                    System.Windows.MessageBox.Show("微信文件存储路径不存在或不是有效的文件夹路径。", "路径错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }
            }

            // Reached only when each non-empty path passed its checks.
            return true;
        }

        /// <summary>
        /// 取消操作
        /// </summary>
        private void Cancel()
        {
        }
    }
}
