/*
 * The chat-client instances: the shared list of running clients, their launch with multiple
 * instances allowed, the watch over their sign-in windows, the handling of a finished sign-in, and
 * the monitors that run beside them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 微信实例管理服务（单例）
    /// </summary>
    public interface IWeChatInstanceManagerService
    {
        event EventHandler<WeChatInstanceChangedEventArgs> InstanceChanged;
        ObservableCollection<WeChatInstance> GetWeChatInstances();
        WeChatInstance? FindWeChatInstance(int processId);
        void AddWeChatInstance(int processId, string? wxId, bool isOnline, WeChatLaunchSource launchSource);
        void RemoveWeChatInstance(int processId);
        void TriggerInstanceUpdate(WeChatInstance? instance);
        void ClearAllInstances();
        void AddLoggedInAccount(string wxId, int processId);
        List<string> GetLoggedInAccounts();
        void RemoveLoggedInAccount(string wxId);
        void ClearLoggedInAccounts();
        IEnumerable<WeChatInstance> GetLoggedInInstances();
    }

    /// <summary>
    /// 微信登录监控服务
    /// </summary>
    public interface IWeChatLoginMonitorService
    {
        event EventHandler<WeChatLoginEventArgs> WeChatLoginSuccess;
        event EventHandler<WeChatLoginEventArgs> WeChatLogout;
        event EventHandler<WeChatLoginEventArgs> WeChatLoginCancelled;
        event EventHandler<WeChatLoginWindowDetectedEventArgs> WeChatLoginWindowDetected;
        void StartMonitoring(int processId);
    }

    /// <summary>
    /// 微信登录成功处理服务
    /// </summary>
    public interface IWeChatLoginHandlerService
    {
        event EventHandler<WeChatLoginProcessedEventArgs> LoginProcessed;
        Task HandleLoginSuccess(int processId, WeChatLaunchSource launchSource);
    }

    /// <summary>
    /// 微信启动服务
    /// </summary>
    public interface IWeChatLaunchService
    {
        /// <summary>
        /// 多开启动微信，返回新进程 ID，失败返回 null
        /// </summary>
        Task<int?> LaunchWeChatWithMultiInstanceAsync(string? weChatPath, Action<string> onError);
    }

    /// <summary>
    /// 微信多开服务
    /// </summary>
    public interface IWeChatMultiInstanceService
    {
        event EventHandler<MultiInstanceEventArgs> MutexCreated;
        event EventHandler<MultiInstanceEventArgs> MutexReleased;
        bool AllowNewInstance(WeChatVersion version);
        void ReleaseMutex(WeChatVersion version);
    }

    /// <summary>
    /// 微信消息监控服务（3.9）
    /// </summary>
    public interface IWeChatMessageMonitorService
    {
        void StartMonitoring();
        void StopMonitoring();
    }

    /// <summary>
    /// 微信消息监控服务（4.0）
    /// </summary>
    public interface IWeChatMessageMonitorV4Service
    {
        void StartMonitoring();
        void StopMonitoring();
    }

    /// <summary>
    /// 微信进程监控服务
    /// </summary>
    public interface IWeChatProcessHookService
    {
        bool IsMonitoring { get; }
        void StartMonitoring();
    }

    /// <summary>
    /// 截图服务
    /// </summary>
    public interface IScreenshotService
    {
        Task TakeScreenshotAsync(bool hideWindow);
    }
}
