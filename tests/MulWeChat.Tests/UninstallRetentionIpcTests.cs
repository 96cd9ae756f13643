/*
 * Tests the named-pipe link the uninstaller uses to ask the running main program to show a VIP
 * offer. A listening service collects the events it raises. Raw text and a real request from a
 * second service instance are sent over the same pipe. The tests also check that sending with no
 * listener reports failure, and that disposing on a UI thread that never runs posted work still
 * returns.
 */
using MulWeChat.Core.Services.Implementations;
using MulWeChat.Core.Services.Interfaces;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace MulWeChat.Tests
{
    /// <summary>
    /// 卸载程序经命名管道请求主程序显示 VIP 优惠
    /// </summary>
    public class UninstallRetentionIpcTests
    {
        [Fact]
        public async Task RetentionRequestReachesTheListeningServiceAndAStrayMessageDoesNot()
        {
            var listener = new UninstallRetentionIpcService();
            var received = new List<RetentionRequestEventArgs>();
            // The lock is there because the event may be raised on the listener's own thread while
            // the test reads the list.
            listener.RetentionRequestReceived += (_, e) => { lock (received) received.Add(e); };
            Assert.True(await listener.StartAsync());
            try
            {
                // A stray message on the same pipe raises nothing.
                await SendRawAsync("HELLO");
                // Gives the listener time to read and drop the message before checking that
                // nothing was raised.
                await Task.Delay(300);
                Assert.Empty(received);

                // A second instance acts as the sender, the way the uninstaller would.
                var sent = await new UninstallRetentionIpcService().SendRetentionRequestAsync();
                Assert.True(sent);
                await WaitUntilAsync(() => received.Count > 0);
                Assert.Single(received);
                Assert.Equal("VipOffer", received[0].RequestType);
            }
            finally
            {
                // Stopping in finally frees the fixed pipe name for the tests that follow.
                await listener.StopAsync();
            }
        }

        [Fact]
        public async Task SendingWithNoListenerReportsFailure()
        {
            // No service is listening, so the send must return false instead of waiting forever.
            Assert.False(await new UninstallRetentionIpcService().SendRetentionRequestAsync());
        }

        [Fact]
        public async Task DisposeOnABlockedUiThreadDoesNotHang()
        {
            var listener = new UninstallRetentionIpcService();
            Assert.True(await listener.StartAsync());
            await Task.Delay(200);
            var uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                // Dispose runs under a context that swallows every Post, so any wait that relies
                // on a posted continuation would block this thread.
                listener.Dispose();
            }) { IsBackground = true };
            uiThread.Start();
            // If the thread has not ended within 5 seconds, Dispose is treated as hung.
            Assert.True(uiThread.Join(5000));
        }

        /// <summary>
        /// 被 Dispose 阻塞的 UI 线程不会执行投递给它的后续操作
        /// </summary>
        private sealed class BlockedUiContext : SynchronizationContext
        {
            /// <summary>
            /// Drops the callback, like a UI thread busy inside Dispose.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state) { }
        }

        private static async Task SendRawAsync(string message)
        {
            // A connect timeout is retried for attempts 0 to 4; a timeout on attempt 5 is no
            // longer caught and fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new NamedPipeClientStream(".", "MulWeChat_UninstallRetention_Pipe", PipeDirection.Out);
                    await client.ConnectAsync(1000);
                    var bytes = Encoding.UTF8.GetBytes(message);
                    await client.WriteAsync(bytes);
                    await client.FlushAsync();
                    return;
                }
                catch (TimeoutException) when (attempt < 5)
                {
                }
            }
        }

        private static async Task WaitUntilAsync(Func<bool> condition)
        {
            // Polls 50 times at 100 ms, about 5 seconds, and returns without failing on timeout.
            for (int i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        }
    }
}
