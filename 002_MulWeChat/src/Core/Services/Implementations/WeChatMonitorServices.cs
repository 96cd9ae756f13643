/*
 * The background monitors started beside the avatar list and at start-up. Each polls the client
 * processes of its version and logs when one starts or ends; no part of the program reads
 * messages or events from them, and the launch service already hands the clients it starts to
 * the instance list and the sign-in monitor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 按版本轮询微信进程的监控基类
    /// </summary>
    public abstract class WeChatProcessPollingMonitor
    {
        private readonly string _processName;
        private Timer? _timer;
        private int[] _knownProcessIds = Array.Empty<int>();

        protected WeChatProcessPollingMonitor(string processName)
        {
            _processName = processName;
        }

        public bool IsMonitoring => _timer != null;

        public void StartMonitoring()
        {
            if (_timer != null) return;
            _timer = new Timer(_ => Poll(), null, 0, 2000);
        }

        public void StopMonitoring()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            try
            {
                var processes = Process.GetProcessesByName(_processName);
                var current = processes.Select(p => p.Id).ToArray();
                foreach (var p in processes) p.Dispose();
                foreach (var pid in current.Except(_knownProcessIds)) OnProcessStarted(pid);
                foreach (var pid in _knownProcessIds.Except(current)) OnProcessExited(pid);
                _knownProcessIds = current;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagWarning($"{_processName} 进程监控异常: {ex.Message}");
            }
        }

        private void OnProcessStarted(int processId) =>
            MessageMonitorLogger.LogDiagInfo($"监控到 {_processName} 进程启动，PID: {processId}");

        private void OnProcessExited(int processId) =>
            MessageMonitorLogger.LogDiagInfo($"监控到 {_processName} 进程退出，PID: {processId}");
    }

    /// <summary>
    /// 微信消息监控服务（3.9）
    /// </summary>
    public class WeChatMessageMonitorService : WeChatProcessPollingMonitor, IWeChatMessageMonitorService
    {
        public WeChatMessageMonitorService() : base("WeChat") { }
    }

    /// <summary>
    /// 微信消息监控服务（4.0）
    /// </summary>
    public class WeChatMessageMonitorV4Service : WeChatProcessPollingMonitor, IWeChatMessageMonitorV4Service
    {
        public WeChatMessageMonitorV4Service() : base("Weixin") { }
    }

    /// <summary>
    /// 微信进程监控服务：记录当前版本微信进程的启动与退出
    /// </summary>
    public class WeChatProcessHookService : WeChatProcessPollingMonitor, IWeChatProcessHookService
    {
        public WeChatProcessHookService(IWeChatDetectionService detectionService)
            : base(detectionService.DetectWeChatVersion() == WeChatVersion.Version40 ? "Weixin" : "WeChat")
        {
        }
    }
}
