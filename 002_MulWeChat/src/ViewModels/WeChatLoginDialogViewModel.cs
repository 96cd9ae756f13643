/*
 * Runs the QR-code login dialog. On construction it asks the backend for a session and login
 * parameters, builds a file URL to a local HTML page that carries those parameters in its query
 * string, and exposes it as WeChatLoginUrl. It then polls the session status every two seconds. A
 * success status, from polling or from HandleWeChatCallback, saves the tokens through the
 * authentication service and raises LoginCompleted. The polling loop, retry and close all share
 * one CancellationTokenSource, and closing also asks the backend to cancel the session.
 */
using Microsoft.Web.WebView2.Core;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Core.Services.Implementations;
using MulWeChat.Infrastructure.Utils;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WPFCommand = System.Windows.Input.ICommand;

namespace MulWeChat.ViewModels
{
    public class WeChatLoginDialogViewModel : BindableBase
    {
        private readonly IWeChatApiService _weChatApiService;
        private readonly IUserAuthenticationService _authService;
        private readonly IDeviceIdentificationService _deviceService;
        /// <summary>
        /// Replaced by every StartLoginProcess call. Retry and close cancel and dispose the current
        /// instance.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Starts as true so the loading state is visible before the first backend call returns.
        /// </summary>
        private bool _isQrCodeLoading = true;
        private bool _isQrCodeLoaded;
        private string _weChatLoginUrl;
        private string _statusMessage = "正在加载微信登录...";
        /// <summary>
        /// Taken from the login response. Status polling and the backend cancel on close both use
        /// it.
        /// </summary>
        private string _sessionId;
        private WeChatLoginResponse _loginResponse;
        private bool _showRetryButton = false;

        /// <summary>
        /// Only the authentication service can be supplied; null gets a new default instance. The
        /// API and device services are always created here.
        /// </summary>
        public WeChatLoginDialogViewModel(IUserAuthenticationService authService = null)
        {
            _weChatApiService = new WeChatApiService();
            _authService = authService ?? new UserAuthenticationService();
            _deviceService = new DeviceIdentificationService();
            CloseDialogCommand = new DelegateCommand(CloseDialog);

            // CanExecute reads ShowRetryButton, so ShowRetryButtonOnError has to raise
            // CanExecuteChanged after setting it.
            RetryCommand = new DelegateCommand(async () => await RetryLogin(), () => ShowRetryButton);

            // 开始登录流程
            StartLoginProcess();
        }

        /// <summary>
        /// Raised at most once per successful login. It runs on whichever thread completed
        /// HandleLoginSuccess.
        /// </summary>
        public event EventHandler<WeChatLoginResult> LoginCompleted;

        public bool IsQrCodeLoading
        {
            get => _isQrCodeLoading;
            set => SetProperty(ref _isQrCodeLoading, value);
        }

        public bool IsQrCodeLoaded
        {
            get => _isQrCodeLoaded;
            set => SetProperty(ref _isQrCodeLoaded, value);
        }

        public string WeChatLoginUrl
        {
            get => _weChatLoginUrl;
            set => SetProperty(ref _weChatLoginUrl, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool ShowRetryButton
        {
            get => _showRetryButton;
            set => SetProperty(ref _showRetryButton, value);
        }

        public ICommand CloseDialogCommand { get; }
        public ICommand RetryCommand { get; }

        /// <summary>
        /// 对话框关闭时的清理工作
        /// </summary>
        public void OnDialogClosed()
        {
            // 取消所有进行中的异步操作
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            // 如果有sessionId，取消后端会话
            if (!string.IsNullOrEmpty(_sessionId))
            {
                // Runs without being awaited, and exceptions are discarded, so closing neither
                // waits for the network nor fails because of it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _weChatApiService.CancelLoginAsync(_sessionId);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        private void CloseDialog()
        {
            OnDialogClosed();
        }

        /// <summary>
        /// async void: every failure is caught inside. The constructor and RetryLogin call it
        /// without waiting, so they return at its first await.
        /// </summary>
        private async void StartLoginProcess()
        {
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // 1. 向后端请求登录参数
                StatusMessage = "正在请求登录...";
                _loginResponse = await _weChatApiService.RequestLoginAsync();
                // A null response throws here, and the catch below shows the failure and the retry
                // button.
                _sessionId = _loginResponse.SessionId;

                // 2. 准备微信登录页面
                StatusMessage = "正在加载微信登录...";
                await CreateWeChatLoginPage();

                // 3. 显示加载完成状态
                StatusMessage = "请使用微信扫一扫登录";
                IsQrCodeLoading = false;
                IsQrCodeLoaded = true;

                // 开始轮询登录状态
                await StartStatusPolling(_cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                StatusMessage = $"登录失败: {ex.Message}";
                IsQrCodeLoading = false;
                ShowRetryButtonOnError();
            }
        }

        private async Task CreateWeChatLoginPage()
        {
            // 在后台线程处理耗时操作，避免阻塞UI
            await Task.Run(() =>
            {
                try
                {
                    // 微信特定的加载页面路径
                    var htmlPath = Path.Combine(AppDataPathManager.ResourcesDirectory, "wechat_login.html");

                    // 处理device_id参数
                    var deviceId = _deviceService.GetDeviceId();
                    var wechatParams = _loginResponse.WeChatParams;

                    // 处理redirect_uri参数，确保包含device_id
                    var redirectUri = wechatParams.RedirectUri;
                    // Adds device_id with the right separator. Example: cb becomes cb?device_id=D,
                    // and cb?x=1 becomes cb?x=1&device_id=D.
                    if (redirectUri.Contains("?"))
                    {
                        redirectUri += "&device_id=" + Uri.EscapeDataString(deviceId);
                    }
                    else
                    {
                        redirectUri += "?device_id=" + Uri.EscapeDataString(deviceId);
                    }

                    var loginUrl = $"file:///{htmlPath.Replace('\\', '/')}?" +
                                  $"appid={Uri.EscapeDataString(wechatParams.AppId)}&" +
                                  $"redirect_uri={Uri.EscapeDataString(redirectUri)}&" +
                                  $"response_type={Uri.EscapeDataString(wechatParams.ResponseType)}&" +
                                  $"scope={Uri.EscapeDataString(wechatParams.Scope)}&" +
                                  $"state={Uri.EscapeDataString(wechatParams.State)}";

                    // 在UI线程更新属性
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // This code runs on a pool thread, so the assignment is sent to the UI
                        // thread with Invoke, which blocks the worker until it is done.
                        WeChatLoginUrl = loginUrl;
                    });
                }
                catch (Exception)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusMessage = "创建微信登录页面失败";
                        ShowRetryButtonOnError();
                    });
                    // 抛给调用方，使其不再显示二维码和轮询
                    throw;
                }
            });
        }

        private async Task StartStatusPolling(CancellationToken cancellationToken)
        {
            // 150 attempts at 2 seconds each is 300 seconds of delays. The real elapsed time is
            // longer by the time each status request takes.
            var maxAttempts = 150; // 5分钟，每2秒一次
            var attempts = 0;

            try
            {
                while (!cancellationToken.IsCancellationRequested && attempts < maxAttempts)
                {
                    // The delay comes before each query, so the first check happens after about 2
                    // seconds. Cancelling during the delay throws OperationCanceledException,
                    // which is caught below.
                    await Task.Delay(2000, cancellationToken); // 2秒间隔
                    attempts++;

                    // The token is not passed to this request, so a cancel made meanwhile is
                    // checked right after it returns.
                    var response = await _weChatApiService.GetLoginStatusAsync(_sessionId);
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!response.Success)
                    {
                        StatusMessage = $"查询状态失败: {response.Error}";
                        ShowRetryButtonOnError();
                        break;
                    }

                    var status = response.Data;

                    // Lower-casing makes the match case-insensitive. A null status goes to the
                    // default branch.
                    switch (status.Status?.ToLower())
                    {
                        case "pending":
                            StatusMessage = "等待扫码...";
                            break;

                        case "scanned":
                            StatusMessage = "已扫码，请在手机上确认登录";
                            break;

                        case "success":
                            StatusMessage = "登录成功！";

                            // 处理登录成功
                            await HandleLoginSuccess(status);
                            return; // 成功后退出轮询

                        case "cancelled":
                            StatusMessage = "登录已取消";
                            ShowRetryButtonOnError();
                            return;

                        case "expired":
                            StatusMessage = "二维码已过期，请重新获取";
                            ShowRetryButtonOnError();
                            return;

                        default:
                            // 如果有错误信息
                            if (!string.IsNullOrEmpty(status.Error))
                            {
                                StatusMessage = $"登录失败: {status.Error}";
                                ShowRetryButtonOnError();
                                return;
                            }
                            // An unknown status with no error text keeps polling.
                            break;
                    }
                }

                // A failed query leaves the loop with attempts below the limit, so only running
                // out of attempts reaches the timeout message.
                if (attempts >= maxAttempts)
                {
                    StatusMessage = "登录超时，请重试";
                    ShowRetryButtonOnError();
                }
            }
            catch (OperationCanceledException)
            {
                // 用户取消，不需要特殊处理
            }
            catch (Exception)
            {
                // Any other exception, for example from the status request, ends polling with this
                // generic message and the retry button.
                StatusMessage = "网络连接失败";
                ShowRetryButtonOnError();
            }
        }

        private async Task HandleLoginSuccess(WeChatLoginStatus status)
        {
            try
            {
                StatusMessage = "登录成功，正在处理用户信息...";


                // 创建账号信息
                var accountInfo = new WeChatAccountInfo
                {
                    WxId = status.User?.WechatOpenid ?? "unknown",
                    Nickname = status.User?.WechatNickname ?? "未知用户",
                    AvatarUrl = status.User?.WechatAvatar ?? "",
                    LocalAvatarPath = ""
                };

                // 保存认证信息
                if (!string.IsNullOrEmpty(status.AccessToken) && !string.IsNullOrEmpty(status.RefreshToken))
                {
                    // Tokens are saved only when both are present. LoginCompleted is raised either
                    // way.
                    _authService.SaveUserAuthentication(
                        status.User,
                        status.AccessToken,
                        status.RefreshToken,
                        status.ExpiresIn
                    );
                }

                StatusMessage = $"欢迎，{accountInfo.Nickname}！登录完成。";

                // 触发登录完成事件
                var loginResult = WeChatLoginResult.Success(status.User, accountInfo, status.AccessToken, status.RefreshToken);
                LoginCompleted?.Invoke(this, loginResult);
            }
            catch (Exception)
            {
                StatusMessage = "处理登录信息失败";
                ShowRetryButtonOnError();
            }
        }

        private async Task RetryLogin()
        {
            try
            {
                // 重置状态
                ShowRetryButton = false;
                // Clearing the URL lets the view see a real change when the new session sets it
                // again.
                WeChatLoginUrl = null; // 重置登录URL
                IsQrCodeLoading = true;
                IsQrCodeLoaded = false;
                StatusMessage = "正在重新初始化...";

                // 取消之前的登录
                _cancellationTokenSource?.Cancel();
                // The old polling loop sees the cancellation at its next delay. StartLoginProcess
                // then creates a new source for the new session.
                _cancellationTokenSource?.Dispose();

                // 重新开始登录流程
                StartLoginProcess();
            }
            catch (Exception ex)
            {
                StatusMessage = $"重试失败: {ex.Message}";
                ShowRetryButtonOnError();
            }
        }

        private void ShowRetryButtonOnError()
        {
            // CanExecute is read only when CanExecuteChanged is raised, so the button's enabled
            // state follows this flag.
            ShowRetryButton = true;
            ((DelegateCommand)RetryCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// WeChat回调处理方法
        /// </summary>
        public async void HandleWeChatCallback(string code, string state, string deviceId = null)
        {
            try
            {
                if (string.IsNullOrEmpty(code))
                {
                    StatusMessage = "登录失败：未获取到授权码";
                    ShowRetryButtonOnError();
                    return;
                }

                StatusMessage = "正在处理登录信息...";

                // 取消正在进行的轮询
                _cancellationTokenSource?.Cancel();

                // 直接使用code获取登录状态
                var response = await _weChatApiService.GetLoginStatusAsync(code);
                // Here the status must equal success exactly, in lower case, unlike the
                // case-insensitive match used in polling.
                if (response.Success && response.Data != null &&
                    response.Data.Status == "success")
                {
                    // 处理登录成功
                    await HandleLoginSuccess(response.Data);
                }
                else
                {
                    StatusMessage = "登录验证失败，请重试";
                    ShowRetryButtonOnError();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"处理登录回调失败: {ex.Message}";
                ShowRetryButtonOnError();
            }
        }
    }
}
