using System;
using System.Threading.Tasks;

namespace MulWeChat.Core.Services.Interfaces;

/// <summary>
/// 卸载续命服务IPC通信接口
/// </summary>
public interface IUninstallRetentionIpcService
{
    /// <summary>
    /// 启动IPC服务器（主程序端）
    /// </summary>
    Task<bool> StartAsync();
    
    /// <summary>
    /// 停止IPC服务器
    /// </summary>
    Task StopAsync();
    
    /// <summary>
    /// 检查主程序是否正在运行
    /// </summary>
    /// <param name="processName">进程名称（不包含扩展名）</param>
    bool IsMainApplicationRunning(string processName = "MulWeChat");
    
    /// <summary>
    /// 发送续命请求（卸载程序端）
    /// </summary>
    Task<bool> SendRetentionRequestAsync();
    
    /// <summary>
    /// 续命请求事件
    /// </summary>
    event EventHandler<RetentionRequestEventArgs>? RetentionRequestReceived;
    
    /// <summary>
    /// IPC服务是否正在运行
    /// </summary>
    bool IsRunning { get; }
}

/// <summary>
/// 续命请求事件参数
/// </summary>
public class RetentionRequestEventArgs : EventArgs
{
    /// <summary>
    /// 请求时间
    /// </summary>
    public DateTime RequestTime { get; set; }
    
    /// <summary>
    /// 请求来源进程ID
    /// </summary>
    public int SourceProcessId { get; set; }
    
    /// <summary>
    /// 请求类型
    /// </summary>
    public string RequestType { get; set; } = string.Empty;
}
