/*
 * Tests the uninstall retention window's services from the uninstaller assembly, reached through
 * the uninstall alias. The main program's IPC service is used directly, so both builds of
 * UninstallRetentionIpcService appear in one test. Pricing is read from the test server and also
 * with the server down. The saved config is checked for price persistence, a shared countdown end
 * time and defaults for a corrupt file. The last test checks the process-name check and that a
 * "buy VIP" request reaches a listening main program.
 */
extern alias uninstall;

using System.Diagnostics;
using MulWeChat.Core.Services.Interfaces;
using Xunit;
using ConfigManager = uninstall::UninstallRetention.Services.ConfigManager;
using ConfigurationService = uninstall::UninstallRetention.Services.ConfigurationService;
using PricingService = uninstall::UninstallRetention.Services.PricingService;
using UninstallIpcService = uninstall::MulWeChat.Core.Services.Implementations.UninstallRetentionIpcService;

namespace MulWeChat.Tests
{
    /// <summary>
    /// 卸载挽留窗口：价格、保存的配置与倒计时、“开通 VIP” 的管道请求
    /// </summary>
    public class UninstallRetentionTests
    {
        [Fact]
        public async Task PricingComesFromTheServersUninstallRetentionPlan()
        {
            // Calls the local test server started by TestEnvironment, which supplies 19 and 39 for
            // this plan.
            var result = await new PricingService().GetUninstallRetentionPricingAsync();
            Assert.True(result.Success);
            Assert.Equal(19m, result.Data!.Price);
            Assert.Equal(39m, result.Data.OriginalPrice);
        }

        [Fact]
        public async Task PricingReportsFailureWhenTheServerIsDown()
        {
            // While the address points at a dead port, the result must carry failure, no data and
            // a non-empty error.
            await TestEnvironment.WithServerDownAsync(async () =>
            {
                var result = await new PricingService().GetUninstallRetentionPricingAsync();
                Assert.False(result.Success);
                Assert.Null(result.Data);
                Assert.False(string.IsNullOrEmpty(result.Error));
            });
        }

        [Fact]
        public void SavedPriceIsShownNextTimeAndBothCountdownsAgree()
        {
            // Deleting the file makes LoadConfig start from defaults, so the price set below is
            // the only change saved.
            if (File.Exists(ConfigManager.ConfigFilePath)) File.Delete(ConfigManager.ConfigFilePath);
            var config = ConfigManager.LoadConfig();
            config.Price = 23.5m;
            ConfigManager.SaveConfig(config);

            Assert.Equal(23.5m, new ConfigurationService().GetPrice());
            // Two separate service instances must give the same end time, so the window and the
            // view model count down together.
            var windowEnd = new ConfigurationService().GetCountdownEndTime();
            var viewModelEnd = new ConfigurationService().GetCountdownEndTime();
            Assert.Equal(windowEnd, viewModelEnd);
            // The end time must lie between 14 and 15 minutes from now.
            Assert.InRange(windowEnd - DateTime.Now, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
            // Reading the price and countdown must not overwrite the price that was saved.
            Assert.Equal(23.5m, ConfigManager.LoadConfig().Price);
        }

        [Fact]
        public void ViewModelSavingItsEarlierCopyKeepsTheStartedCountdown()
        {
            if (File.Exists(ConfigManager.ConfigFilePath)) File.Delete(ConfigManager.ConfigFilePath);
            // 视图模型的顺序：先读配置，再开始倒计时，价格到达后保存先前读到的副本
            var config = ConfigManager.LoadConfig();
            // The end time is fixed here, after the config copy was read, so that copy does not
            // contain it yet.
            var endTime = new ConfigurationService().GetCountdownEndTime();
            config.Price = 21m;
            ConfigManager.SaveConfig(config);

            // Saving the older copy must keep the countdown already started.
            Assert.Equal(endTime, new ConfigurationService().GetCountdownEndTime());
            Assert.Equal(21m, new ConfigurationService().GetPrice());
        }

        [Fact]
        public void CorruptConfigFileGivesTheDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.ConfigFilePath)!);
            File.WriteAllText(ConfigManager.ConfigFilePath, "{ not json");
            var config = ConfigManager.LoadConfig();
            // When the file cannot be parsed, the defaults are 19 and 39, the same figures the
            // server plan gives.
            Assert.Equal(19m, config.Price);
            Assert.Equal(39m, config.OriginalPrice);
            // Removed so later tests do not load the corrupt file.
            File.Delete(ConfigManager.ConfigFilePath);
        }

        [Fact]
        public async Task BuyVipRequestReachesTheRunningMainProgram()
        {
            var mainProgram = new MulWeChat.Core.Services.Implementations.UninstallRetentionIpcService();
            var received = new TaskCompletionSource<RetentionRequestEventArgs>();
            // TrySetResult keeps only the first request, even if the event fires more than once.
            mainProgram.RetentionRequestReceived += (_, e) => received.TrySetResult(e);
            await mainProgram.StartAsync();
            try
            {
                var uninstaller = new UninstallIpcService();
                // The test process's own name counts as a running main program, and a random name
                // does not.
                Assert.True(uninstaller.IsMainApplicationRunning(Process.GetCurrentProcess().ProcessName));
                Assert.False(uninstaller.IsMainApplicationRunning("NoSuchProgram_" + Guid.NewGuid().ToString("N")));
                Assert.True(await uninstaller.SendRetentionRequestAsync());
                // WhenAny returns the request task only if it finished within the 5-second delay.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
            }
            finally
            {
                await mainProgram.StopAsync();
            }
        }
    }
}
