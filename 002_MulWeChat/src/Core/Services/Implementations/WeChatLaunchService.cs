/*
 * Starts another chat client: the given or detected executable, after the multi-instance service
 * has released the single-instance mutex of the running ones; the new process joins the instance
 * list and the sign-in monitor watches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信启动服务
    /// </summary>
    public class WeChatLaunchService : IWeChatLaunchService
    {
        private readonly IWeChatDetectionService _detectionService;
        private readonly IWeChatMultiInstanceService _multiInstanceService;
        private readonly IWeChatInstanceManagerService _instanceManagerService;
        private readonly IWeChatLoginMonitorService _loginMonitorService;

        public WeChatLaunchService(
            IWeChatDetectionService detectionService,
            IWeChatMultiInstanceService multiInstanceService,
            IWeChatInstanceManagerService instanceManagerService,
            IWeChatLoginMonitorService loginMonitorService)
        {
            _detectionService = detectionService;
            _multiInstanceService = multiInstanceService;
            _instanceManagerService = instanceManagerService;
            _loginMonitorService = loginMonitorService;
        }

        /// <summary>
        /// Returns the new process id, or null after reporting through onError. Exceptions are
        /// caught and reported the same way, so callers only need to check for null.
        /// </summary>
        public async Task<int?> LaunchWeChatWithMultiInstanceAsync(string? weChatPath, Action<string> onError)
        {
            try
            {
                // A null or empty argument falls back to the detected install path.
                var path = string.IsNullOrEmpty(weChatPath) ? _detectionService.GetWeChatPath() : weChatPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    onError("未找到微信程序，请先安装微信或在设置中指定微信路径。");
                    return null;
                }

                var version = _detectionService.DetectWeChatVersion();
                // AllowNewInstance starts handle.exe once or more per running client, so it runs
                // on the thread pool to keep the caller responsive. A false result is only logged,
                // and the launch still goes ahead.
                if (!await Task.Run(() => _multiInstanceService.AllowNewInstance(version)))
                {
                    MessageMonitorLogger.LogDiagWarning("未能释放全部单实例互斥体，新微信可能无法启动");
                }

                // The client runs from its own folder. GetDirectoryName returns null for a root
                // path, and the empty string is used in that case.
                var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty });
                if (process == null)
                {
                    onError("启动微信失败。");
                    return null;
                }

                int processId = process.Id;
                // Only the pid is kept. Disposing releases this Process object's handle; the
                // client process keeps running.
                process.Dispose();
                // The instance is registered before monitoring starts, so it is already in the
                // list when the monitor's first events for this pid are raised.
                _instanceManagerService.AddWeChatInstance(processId, null, true, WeChatLaunchSource.Internal);
                // StartMonitoring ignores a pid that is already being watched.
                _loginMonitorService.StartMonitoring(processId);
                MessageMonitorLogger.LogDiagInfo($"已启动微信，PID: {processId}，路径: {path}");
                return processId;
            }
            catch (Exception ex)
            {
                onError($"启动微信失败: {ex.Message}");
                return null;
            }
        }
    }
}
