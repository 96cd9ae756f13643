/*
 * Listens on a named pipe for one fixed text message and raises RetentionRequestReceived when it
 * arrives. StartAsync launches RunServerAsync on a background task. That loop creates a
 * single-instance inbound pipe, waits for a client, passes the connection to HandleClientAsync,
 * then disposes the pipe and starts over. StopAsync cancels the shared token source, disposes the
 * current pipe and awaits the loop. SendRetentionRequestAsync takes the opposite role, connecting
 * as a client to the same pipe name and writing the same message.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 卸载挽留IPC服务实现
    /// </summary>
    public class UninstallRetentionIpcService : IUninstallRetentionIpcService
    {
        // IPC命名管道名称（静默卸载程序会连接这个管道）
        private const string PIPE_NAME = "MulWeChat_UninstallRetention_Pipe";

        // 挽留消息常量
        private const string RETENTION_MESSAGE = "SHOW_VIP_OFFER";

        /// <summary>
        /// Holds the pipe of the current loop pass so StopAsync can close it; RunServerAsync
        /// replaces it on every pass.
        /// </summary>
        private NamedPipeServerStream? _pipeServer;
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _serverTask;
        /// <summary>
        /// Set by StartAsync and cleared by StopAsync; it stops a second loop from starting and
        /// makes a repeated stop do nothing.
        /// </summary>
        private bool _isRunning = false;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Raised on the background server task, not on the thread that called StartAsync, so
        /// handlers that touch UI objects need to marshal to the dispatcher.
        /// </summary>
        public event EventHandler<RetentionRequestEventArgs>? RetentionRequestReceived;

        /// <summary>
        /// 启动IPC服务，监听来自静默卸载程序的挽留请求
        /// </summary>
        public async Task<bool> StartAsync()
        {
            try
            {
                // A repeated call returns true without starting another loop.
                if (_isRunning)
                {
                    return true;
                }

                _cancellationTokenSource = new CancellationTokenSource();
                // The token is captured here, so a later Cancel in StopAsync reaches this loop.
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
                if (!_isRunning)
                {
                    return;
                }

                _isRunning = false;
                // Cancelling ends a pending WaitForConnectionAsync or ReadAsync with
                // OperationCanceledException, which RunServerAsync takes as its signal to leave
                // the loop.
                _cancellationTokenSource?.Cancel();

                // 关闭管道服务器
                _pipeServer?.Close();
                _pipeServer?.Dispose();

                // 等待服务器任务完成
                if (_serverTask != null)
                {
                    // Awaited after the pipe is disposed, so the loop has nothing left to block
                    // on; the token source is disposed only once the loop no longer uses its
                    // token. The continuation does not need the calling thread, so Dispose can
                    // block the UI thread without a deadlock.
                    await _serverTask.ConfigureAwait(false);
                }

                _cancellationTokenSource?.Dispose();
            }
            catch (Exception)
            {
                // 忽略异常
            }
        }

        /// <summary>
        /// 发送挽留请求到静默卸载程序（反向请求）
        /// </summary>
        public async Task<bool> SendRetentionRequestAsync()
        {
            try
            {
                // Write-only client that pairs with the server's inbound pipe of the same name on
                // the local machine.
                using var pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);

                // 尝试连接静默卸载程序，超时3秒
                await pipeClient.ConnectAsync(3000);

                // ConnectAsync throws TimeoutException after 3000 ms when no server is listening,
                // so this check only guards the write after a completed connect.
                if (pipeClient.IsConnected)
                {
                    // 发送挽留请求消息
                    var messageBytes = Encoding.UTF8.GetBytes(RETENTION_MESSAGE);
                    // Sends the bare UTF-8 message with no length prefix or terminator; the
                    // receiving side compares the whole of one read against the same constant.
                    await pipeClient.WriteAsync(messageBytes, 0, messageBytes.Length);
                    await pipeClient.FlushAsync();

                    return true;
                }
            }
            catch (TimeoutException)
            {
                // 连接超时，说明静默卸载程序可能没有运行或不需要挽留
                return false;
            }
            catch (IOException)
            {
                // IO异常，可能管道已关闭或不存在
                return false;
            }
            catch (Exception)
            {
                // 其他异常，返回false
                return false;
            }

            // Reached only when the connect completed but the pipe reports itself as not
            // connected.
            return false;
        }

        /// <summary>
        /// 运行IPC服务器
        /// </summary>
        private async Task RunServerAsync(CancellationToken cancellationToken)
        {
            // Each pass serves exactly one client; with a single allowed instance, the next client
            // can connect only after this pipe is disposed and a new one created.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    _pipeServer = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    // 等待客户端连接
                    await _pipeServer.WaitForConnectionAsync(cancellationToken);

                    if (_pipeServer.IsConnected)
                    {
                        await HandleClientAsync(_pipeServer, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // 正常取消
                    break;
                }
                catch (Exception)
                {
                    // 其他异常，继续监听
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The one-second pause stops a persistent error from spinning the loop. A
                        // cancellation during the delay throws from inside the catch and ends the
                        // task, and StopAsync swallows that exception when it awaits.
                        await Task.Delay(1000, cancellationToken); // 等待1秒后重试
                    }
                }
                finally
                {
                    try
                    {
                        // Disposing after every pass frees the single pipe instance so the next
                        // iteration can create it again.
                        _pipeServer?.Dispose();
                    }
                    catch (Exception)
                    {
                        // 忽略清理异常
                    }
                }
            }
        }

        /// <summary>
        /// 处理客户端连接
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream pipeServer, CancellationToken cancellationToken)
        {
            try
            {
                // A single read of at most 1024 bytes. A message split across reads, or one longer
                // than the buffer, does not equal the constant and is ignored.
                var buffer = new byte[1024];
                var bytesRead = await pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                if (bytesRead > 0)
                {
                    // The comparison is exact and ordinal, with no trimming, so trailing newlines
                    // or whitespace make the message not match.
                    var receivedMessage = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                    // 验证消息格式
                    if (receivedMessage == RETENTION_MESSAGE)
                    {
                        // 触发挽留请求事件
                        var eventArgs = new RetentionRequestEventArgs
                        {
                            RequestTime = DateTime.Now,
                            SourceProcessId = GetClientProcessId(),
                            RequestType = "VipOffer"
                        };

                        // Handlers run synchronously on the server task, so the loop accepts no
                        // new client until every handler returns.
                        RetentionRequestReceived?.Invoke(this, eventArgs);
                    }
                }
            }
            catch (Exception)
            {
                // 忽略客户端处理异常
            }
        }

        /// <summary>
        /// 获取客户端进程ID
        /// </summary>
        private int GetClientProcessId()
        {
            try
            {
                // Returns this process's own id, or -1 if it cannot be read.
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
            // Blocks the calling thread until StopAsync has finished.
            StopAsync().Wait();
        }
    }
}
