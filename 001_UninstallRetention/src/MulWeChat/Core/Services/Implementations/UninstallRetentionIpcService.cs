/*
 * Lets the uninstaller process ask a running main program to show its VIP offer over a local named
 * pipe. On the main-program side, StartAsync runs RunServerAsync on a thread-pool thread. That
 * loop creates a single-instance inbound pipe, waits for one client and passes it to
 * HandleClientAsync, which raises RetentionRequestReceived only when the bytes read equal the
 * fixed message. On the uninstaller side, SendRetentionRequestAsync connects as a client and
 * writes that message. StopAsync cancels the shared token, closes the current pipe and awaits the
 * loop, and Dispose blocks on StopAsync.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations;

/// <summary>
/// 卸载续命服务IPC实现
/// 使用命名管道实现跨进程通信
/// </summary>
public class UninstallRetentionIpcService : IUninstallRetentionIpcService, IDisposable
{
    /// <summary>
    /// Client and server meet only through this exact name, so both sides must use the same
    /// constant.
    /// </summary>
    private const string PIPE_NAME = "MulWeChat_UninstallRetention_Pipe";
    /// <summary>
    /// The server compares with exact string equality, so the client must send these bytes alone,
    /// with no terminator or trailing newline.
    /// </summary>
    private const string RETENTION_MESSAGE = "SHOW_VIP_OFFER";
    
    private NamedPipeServerStream? _pipeServer;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _serverTask;
    private bool _isRunning;
    
    public bool IsRunning => _isRunning;
    
    /// <summary>
    /// 续命请求事件
    /// </summary>
    public event EventHandler<RetentionRequestEventArgs>? RetentionRequestReceived;
    
    /// <summary>
    /// 启动IPC服务
    /// </summary>
    public async Task<bool> StartAsync()
    {
        try
        {
            // A second call while running returns true without starting another loop.
            if (_isRunning) return true;
            
            _cancellationTokenSource = new CancellationTokenSource();
            // The loop runs on a thread-pool thread, so this method returns at once, and errors
            // inside the loop never reach this try block.
            _serverTask = Task.Run(() => RunServerAsync(_cancellationTokenSource.Token));
            _isRunning = true;
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// 停止IPC服务
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            if (!_isRunning) return;
            
            // The flag is cleared before cancelling, so a repeated StopAsync returns at the guard
            // above.
            _isRunning = false;
            _cancellationTokenSource?.Cancel();
            
            // Closing the current pipe ends any wait or read pending on it, and the loop then
            // leaves through the cancelled token.
            _pipeServer?.Close();
            _pipeServer?.Dispose();
            
            if (_serverTask != null)
            {
                // 不回到调用线程继续，UI 线程在 Dispose 中阻塞等待时也不会死锁
                await _serverTask.ConfigureAwait(false);
            }
            
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception)
        {
            // 忽略停止时的异常
        }
    }
    
    /// <summary>
    /// 检查主程序是否正在运行
    /// </summary>
    /// <param name="processName">进程名称（不包含扩展名）</param>
    public bool IsMainApplicationRunning(string processName = "MulWeChat")
    {
        try
        {
            // Matches by name without the extension, and any match counts, including this process
            // if it carries the same name.
            var processes = System.Diagnostics.Process.GetProcessesByName(processName);
            bool isRunning = processes.Length > 0;
            
            // 释放进程对象
            foreach (var process in processes)
            {
                process.Dispose();
            }
            
            return isRunning;
        }
        catch (Exception)
        {
            // An enumeration failure is reported as not running.
            return false;
        }
    }
    
    /// <summary>
    /// 发送续命请求
    /// </summary>
    public async Task<bool> SendRetentionRequestAsync()
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);
            // The timeout is in milliseconds; if no server accepts within one second, a
            // TimeoutException is thrown and the method returns false.
            await pipeClient.ConnectAsync(1000); // 1秒超时
            
            if (pipeClient.IsConnected)
            {
                var messageBytes = Encoding.UTF8.GetBytes(RETENTION_MESSAGE);
                await pipeClient.WriteAsync(messageBytes, 0, messageBytes.Length);
                await pipeClient.FlushAsync();
                return true;
            }
        }
        catch (TimeoutException)
        {
            // 连接超时，主程序可能没有运行
        }
        catch (Exception)
        {
            // 其他异常，记录但不抛出
        }
        
        // Reached on timeout, on any other exception, or when the connection reports not
        // connected.
        return false;
    }
    
    /// <summary>
    /// 运行IPC服务器
    /// </summary>
    private async Task RunServerAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // With at most one instance allowed, a new pipe is created for each client only
                // after the previous one is disposed in the finally block.
                _pipeServer = new NamedPipeServerStream(
                    PIPE_NAME, 
                    PipeDirection.In, 
                    1, 
                    PipeTransmissionMode.Byte, 
                    PipeOptions.Asynchronous);
                
                // Cancellation raises OperationCanceledException here, and the catch below turns
                // it into a break.
                await _pipeServer.WaitForConnectionAsync(cancellationToken);
                
                if (_pipeServer.IsConnected)
                {
                    await HandleClientAsync(_pipeServer, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // 记录异常但继续运行
                System.Diagnostics.Debug.WriteLine($"IPC服务器异常: {ex.Message}");
                // If the token is cancelled during this delay, the exception is thrown from inside
                // the catch and leaves RunServerAsync instead of hitting the break above.
                await Task.Delay(1000, cancellationToken); // 等待1秒后重试
            }
            finally
            {
                // Runs after every client, error or cancellation, freeing the single allowed
                // instance for the next iteration.
                _pipeServer?.Dispose();
            }
        }
    }
    
    /// <summary>
    /// 处理客户端请求
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipeServer, CancellationToken cancellationToken)
    {
        try
        {
            // Only one read is made, so the whole message must arrive in a single read of at most
            // 1024 bytes to match.
            var buffer = new byte[1024];
            var bytesRead = await pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            
            if (bytesRead > 0)
            {
                var message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                
                if (message == RETENTION_MESSAGE)
                {
                    var args = new RetentionRequestEventArgs
                    {
                        RequestTime = DateTime.Now,
                        SourceProcessId = GetClientProcessId(),
                        RequestType = "VipOffer"
                    };
                    
                    // Raised on the server loop's pool thread, so UI subscribers must marshal to
                    // their dispatcher; exceptions from handlers land in the catch below and are
                    // only logged.
                    RetentionRequestReceived?.Invoke(this, args);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"处理客户端请求异常: {ex.Message}");
        }
    }
    
    /// <summary>
    /// 获取客户端进程ID（简单实现）
    /// </summary>
    private int GetClientProcessId()
    {
        // Returns the ID of the process hosting the server, or -1 if that lookup throws.
        try
        {
            // 简单起见，返回当前进程ID
            return System.Diagnostics.Process.GetCurrentProcess().Id;
        }
        catch
        {
            return -1;
        }
    }
    
    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Blocks the calling thread until the server loop has ended.
        StopAsync().Wait();
    }
}
