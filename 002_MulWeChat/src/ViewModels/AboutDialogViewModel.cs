/*
 * Backs the about dialog. The constructor resolves the version mode service from the running Prism
 * application's container and fills VersionText from it. A check-for-updates command shows an
 * information message box.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using System.Windows;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.ViewModels
{
    public class AboutDialogViewModel : BindableBase
    {
        private readonly IAppVersionModeService _versionModeService;
        private string _appName = "分身多开大师";
        private string _versionText;

        public AboutDialogViewModel()
        {
            CheckUpdateCommand = new DelegateCommand(CheckForUpdates);

            // 获取服务
            var app = System.Windows.Application.Current as Prism.PrismApplicationBase;
            // Assumes Application.Current is a PrismApplicationBase, and resolves the service
            // before InitializeAppInfo reads it.
            _versionModeService = app.Container.Resolve<IAppVersionModeService>();

            // 初始化应用信息
            InitializeAppInfo();
        }

        public string AppName
        {
            get { return _appName; }
            set { SetProperty(ref _appName, value); }
        }

        public string VersionText
        {
            get { return _versionText; }
            set { SetProperty(ref _versionText, value); }
        }

        public DelegateCommand CheckUpdateCommand { get; }

        private void InitializeAppInfo()
        {
            try
            {
                // 使用版本模式服务获取版本信息
                VersionText = _versionModeService?.AppVersion ?? "1.0.0";
            }
            catch
            {
                // 如果获取失败，使用默认值
                VersionText = "1.0.0";
            }
        }

        private void CheckForUpdates()
        {
            // 显示一个提示
            MessageBox.Show("检查更新功能待实现", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
