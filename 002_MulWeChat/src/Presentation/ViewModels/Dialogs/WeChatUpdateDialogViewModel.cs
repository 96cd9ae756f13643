/*
 * Backs the dialog shown when an older WeChat version is detected. One command opens the download
 * page through the shell. The other re-reads the installed version and either closes the dialog or
 * shows a message for two seconds. Closing prefers an action supplied through the constructor or
 * SetCloseAction, and falls back to the DialogHost close command when none is set.
 */
using Prism.Commands;
using Prism.Mvvm;
using MulWeChat.Core.Services.Interfaces;
using System.Diagnostics;
using System;
using System.Threading.Tasks;

namespace MulWeChat.Presentation.ViewModels.Dialogs
{
    public class WeChatUpdateDialogViewModel : BindableBase
    {
        private readonly IWeChatDetectionService _weChatDetectionService;
        private string _errorMessage;
        private bool _hasError;
        private Action _closeAction;

        public WeChatUpdateDialogViewModel(IWeChatDetectionService weChatDetectionService, Action closeAction = null)
        {
            _weChatDetectionService = weChatDetectionService;
            _closeAction = closeAction;
            DownloadCommand = new DelegateCommand(ExecuteDownload);
            CheckUpdateCommand = new DelegateCommand(ExecuteCheckUpdate);
        }

        public void SetCloseAction(Action action)
        {
            _closeAction = action;
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                SetProperty(ref _errorMessage, value);
                // Setting ErrorMessage also drives HasError: null or empty text hides the error,
                // and any other text shows it.
                HasError = !string.IsNullOrEmpty(value);
            }
        }

        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        public DelegateCommand DownloadCommand { get; }
        public DelegateCommand CheckUpdateCommand { get; }

        private void ExecuteDownload()
        {
            try
            {
                // UseShellExecute must be true so the address is handed to the shell and opened in
                // the default browser, instead of being started as an executable. Any exception
                // becomes the error text.
                Process.Start(new ProcessStartInfo 
                { 
                    FileName = "https://pc.weixin.qq.com/", 
                    UseShellExecute = true 
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = $"无法打开下载页面：{ex.Message}";
            }
        }

        private async void ExecuteCheckUpdate()
        {
            // The cache is refreshed before detection, so the version that is read is not one
            // cached earlier, for example before the user updated.
            _weChatDetectionService.RefreshVersionCache();
            var version = _weChatDetectionService.DetectWeChatVersion();
            
            if (version == Core.Models.WeChatVersion.Version40)
            {
                if (_closeAction != null)
                {
                    _closeAction();
                }
                else
                {
                    MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
                }
            }
            else
            {
                ErrorMessage = "检测到旧版本微信。请您前往官网下载并更新微信。";
                // The message stays for 2000 ms and is then cleared, which also resets HasError.
                // If the button is clicked again after one second, the first delay still clears
                // the text one second after that second click.
                await Task.Delay(2000);
                ErrorMessage = string.Empty;
            }
        }
    }
}
