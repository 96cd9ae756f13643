/*
 * Sets up the test run once, before any test code runs. It points HOME and the XDG folders at a
 * fresh temporary directory, starts the local API server and publishes its address in the
 * environment variable the app reads. It also offers helpers: a container built from the app's own
 * registrations, a way to run code while the API address points at a dead port, a free-port finder
 * and a polling wait. Tests do not run in parallel, which keeps these process-wide variables safe
 * to switch.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ApiServer;
using MulWeChat.Core.Services.Implementations;
using Prism.Ioc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MulWeChat.Tests
{
    /// <summary>
    /// 测试环境：用户数据目录指向临时目录，本机启动后端替代服务器并通过 MULWECHAT_API_BASE_URL 指向它
    /// </summary>
    internal static class TestEnvironment
    {
        public static string HomeDirectory { get; private set; } = string.Empty;

        public static Server Server { get; private set; } = null!;

        /// <summary>
        /// A module initializer runs before any other code in this assembly, so every service sees
        /// the redirected folders and URL from its first use.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            HomeDirectory = Directory.CreateTempSubdirectory("mulwechat-tests-").FullName;
            Environment.SetEnvironmentVariable("HOME", HomeDirectory);
            // GetFolderPath gives an empty path for a folder that does not exist, so both are created.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(HomeDirectory, ".config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(HomeDirectory, ".local", "share")).FullName);

            // The server takes its canned responses from data.json in the test output folder.
            Server = new Server($"http://127.0.0.1:{FreePort()}/", ApiState.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));
            Server.Start();
            Environment.SetEnvironmentVariable(ApiConfigurationService.BaseUrlVariable, Server.BaseUrl);
        }

        /// <summary>
        /// 按程序自己的注册（AppServiceRegistrations）建立容器
        /// </summary>
        public static IContainerProvider CreateContainer()
        {
            var container = new ServiceCollectionContainerExtension();
            AppServiceRegistrations.RegisterServices(container);
            return container;
        }

        /// <summary>
        /// 在执行期间让 API 地址指向一个没有服务的本机端口
        /// </summary>
        public static async Task WithServerDownAsync(Func<Task> action)
        {
            // The new address is a port that was just released and has no listener, so requests
            // fail to connect.
            Environment.SetEnvironmentVariable(ApiConfigurationService.BaseUrlVariable, $"http://127.0.0.1:{FreePort()}");
            try
            {
                await action();
            }
            finally
            {
                // The real address is restored even if the action throws, so later tests reach the
                // server again.
                Environment.SetEnvironmentVariable(ApiConfigurationService.BaseUrlVariable, Server.BaseUrl);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is released again before it is
        /// returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 5000)
        {
            // Checks every 50 ms, up to about timeoutMs in total, and returns quietly when time
            // runs out.
            for (int waited = 0; waited < timeoutMs && !condition(); waited += 50) await Task.Delay(50);
        }
    }
}
