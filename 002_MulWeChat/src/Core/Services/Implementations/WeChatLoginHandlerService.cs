/*
 * Finishes a chat-client sign-in once per process and sign-in, however many listeners ask (a
 * logout of the process allows the next sign-in to be handled): finds the account's
 * WxId, records it on the instance and as signed in, keeps its account configuration for a later
 * restore, refreshes the account's nickname and avatar, marks the instance for the VIP prompt when
 * it is a further main window of a non-member in paid mode, and reports the result.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信登录成功处理服务
    /// </summary>
    public class WeChatLoginHandlerService : IWeChatLoginHandlerService
    {
        private readonly IWeChatInstanceManagerService _instanceManagerService;
        private readonly IWeChatAccountInfoService _accountInfoService;
        private readonly IWeChatDetectionService _detectionService;
        private readonly IMembershipStatusService _membershipStatusService;
        private readonly IAppVersionModeService _appVersionModeService;
        private readonly ConcurrentDictionary<int, Task> _handled = new ConcurrentDictionary<int, Task>();

        public WeChatLoginHandlerService(
            IWeChatInstanceManagerService instanceManagerService,
            IWeChatAccountInfoService accountInfoService,
            IWeChatDetectionService detectionService,
            IMembershipStatusService membershipStatusService,
            IAppVersionModeService appVersionModeService,
            IWeChatLoginMonitorService loginMonitorService)
        {
            loginMonitorService.WeChatLogout += (_, e) => _handled.TryRemove(e.ProcessId, out Task? _);
            _instanceManagerService = instanceManagerService;
            _accountInfoService = accountInfoService;
            _detectionService = detectionService;
            _membershipStatusService = membershipStatusService;
            _appVersionModeService = appVersionModeService;
        }

        public event EventHandler<WeChatLoginProcessedEventArgs>? LoginProcessed;

        public Task HandleLoginSuccess(int processId, WeChatLaunchSource launchSource)
        {
            return _handled.GetOrAdd(processId, pid => Task.Run(() => Process(pid)));
        }

        private void Process(int processId)
        {
            var result = new WeChatLoginProcessResult();
            try
            {
                var wxId = _accountInfoService.GetCurrentWxId(processId);
                if (string.IsNullOrEmpty(wxId))
                {
                    result.ErrorMessage = $"无法识别进程 {processId} 登录的微信账号";
                }
                else
                {
                    var instance = _instanceManagerService.FindWeChatInstance(processId);
                    if (instance != null)
                    {
                        instance.WxId = wxId;
                        instance.IsOnline = true;
                        instance.ShouldShowVipDialog = _appVersionModeService.IsPaidMode && !_membershipStatusService.IsVip
                            && _instanceManagerService.GetWeChatInstances().Any(i => i.ProcessId != processId && !string.IsNullOrEmpty(i.WxId));
                    }
                    _instanceManagerService.AddLoggedInAccount(wxId, processId);
                    bool saved = _detectionService.DetectWeChatVersion() == WeChatVersion.Version40
                        ? WeChatAccountConfigManagerV40.SaveAccountConfig(wxId)
                        : WeChatAccountConfigManager.SaveAccountConfig(wxId);
                    if (!saved)
                    {
                        MessageMonitorLogger.LogDiagWarning($"保存账号配置失败，WxId: {wxId}");
                    }
                    _accountInfoService.ProcessAccountInfoAfterLogin(wxId, processId);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            LoginProcessed?.Invoke(this, new WeChatLoginProcessedEventArgs { ProcessId = processId, Result = result });
        }
    }
}
