/*
 * Tests of the instance manager, login handling, the per-account config files and the first-run
 * flag, mostly on a fresh container from TestEnvironment. Instance and account tests use made-up
 * process ids, so no real process is touched, and the config test points the program at a new
 * temporary folder through ConfigurationHelper and resets that path afterwards. Several checks pin
 * down repeat behaviour: a second add or remove of the same process raises no extra event, and
 * handling the same login again is reported once.
 */
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using Prism.Ioc;
using Xunit;

namespace MulWeChat.Tests
{
    /// <summary>
    /// 微信实例列表、登录成功处理、按账号保存与恢复的配置、首次运行标记
    /// </summary>
    public class InstanceAndAccountTests
    {
        [Fact]
        public void InstanceListRaisesAddedUpdatedAndRemovedWithTheInstance()
        {
            var manager = TestEnvironment.CreateContainer().Resolve<IWeChatInstanceManagerService>();
            var events = new List<WeChatInstanceChangedEventArgs>();
            manager.InstanceChanged += (_, e) => events.Add(e);

            // Adding pid 101 twice must keep a single instance and raise Added only once; the new
            // instance starts with window type Unknown.
            manager.AddWeChatInstance(101, null, true, WeChatLaunchSource.Internal);
            manager.AddWeChatInstance(101, null, true, WeChatLaunchSource.Internal);
            var instance = manager.FindWeChatInstance(101)!;
            // Repeated calls must return one and the same collection object rather than a fresh
            // copy each time.
            Assert.Same(manager.GetWeChatInstances(), manager.GetWeChatInstances());
            Assert.Single(manager.GetWeChatInstances());
            Assert.Equal(WeChatWindowType.Unknown, instance.WindowType);

            manager.TriggerInstanceUpdate(instance);
            manager.RemoveWeChatInstance(101);
            // The second remove of an already removed pid must raise nothing, so the events are
            // exactly Added, Updated, Removed, and the last one carries the very instance that was
            // added.
            manager.RemoveWeChatInstance(101);

            Assert.Equal(new[] { WeChatInstanceChangeType.Added, WeChatInstanceChangeType.Updated, WeChatInstanceChangeType.Removed },
                events.Select(e => e.ChangeType));
            Assert.Same(instance, events.Last().Instance);
            Assert.Null(manager.FindWeChatInstance(101));
        }

        [Fact]
        public void MainContentFollowsTheInstanceListAgainAfterNavigatingBack()
        {
            var manager = TestEnvironment.CreateContainer().Resolve<IWeChatInstanceManagerService>();
            // Built by hand with a region manager that does nothing, so any navigation the view
            // model requests has no effect and only the instance manager matters.
            var mainContent = new ViewModels.MainContentViewModel(new NoRegions(), manager);
            var notifications = 0;
            mainContent.PropertyChanged += (_, e) => { if (e.PropertyName == "HasOnlineInstances") notifications++; };

            // To, From, To imitates leaving the page and coming back; since one added instance
            // must then raise exactly one HasOnlineInstances change, navigating away has to drop
            // the subscription and navigating back must add it only once. The context is passed as
            // null, so these methods must not read it.
            mainContent.OnNavigatedTo(null!);
            mainContent.OnNavigatedFrom(null!);
            mainContent.OnNavigatedTo(null!);
            manager.AddWeChatInstance(201, null, true, WeChatLaunchSource.Internal);

            Assert.Equal(1, notifications);
            Assert.True(mainContent.HasOnlineInstances);
        }

        /// <summary>
        /// 不显示任何视图的区域管理器
        /// </summary>
        private sealed class NoRegions : Prism.Regions.IRegionManager
        {
            public void RequestNavigate(string regionName, string source) { }
        }

        [Fact]
        public void LoggedInAccountsAreRecordedAndCleared()
        {
            var manager = TestEnvironment.CreateContainer().Resolve<IWeChatInstanceManagerService>();
            manager.AddLoggedInAccount("wxid_a", 201);
            manager.AddLoggedInAccount("wxid_b", 202);
            manager.RemoveLoggedInAccount("wxid_a");
            // Removing wxid_a must leave only wxid_b, and the logged-in instance list follows the
            // accounts, giving pid 202.
            Assert.Equal(new[] { "wxid_b" }, manager.GetLoggedInAccounts());
            Assert.Equal(202, manager.GetLoggedInInstances().Single().ProcessId);
            manager.ClearLoggedInAccounts();
            Assert.Empty(manager.GetLoggedInAccounts());
        }

        [Fact]
        public async Task LoginSuccessIsHandledOncePerProcess()
        {
            var container = TestEnvironment.CreateContainer();
            var handler = container.Resolve<IWeChatLoginHandlerService>();
            var processed = new List<WeChatLoginProcessedEventArgs>();
            // The two concurrent calls below may raise the event on different threads, hence the
            // lock around the list.
            handler.LoginProcessed += (_, e) => { lock (processed) processed.Add(e); };

            // 两个视图模型都会调用
            await Task.WhenAll(handler.HandleLoginSuccess(301, WeChatLaunchSource.Internal),
                               handler.HandleLoginSuccess(301, WeChatLaunchSource.Internal));
            // A third call after both have finished must be ignored too, so the handler has to
            // remember the pid and not only guard against overlapping calls.
            await handler.HandleLoginSuccess(301, WeChatLaunchSource.Internal);

            var result = Assert.Single(processed);
            Assert.Equal(301, result.ProcessId);
            // 这台机器上没有微信，账号无法识别
            Assert.False(result.Result.Success);
            // A failed result must still carry an error message.
            Assert.False(string.IsNullOrEmpty(result.Result.ErrorMessage));
        }

        [Fact]
        public void SavedAccountConfigIsListedAndRestored()
        {
            // The WeChat files path is pointed at a new temporary folder holding the live config
            // at All Users/config/config.data, and is set before any manager call so every read
            // and write goes there.
            var filesPath = Directory.CreateTempSubdirectory("wechat-files-").FullName;
            var liveConfig = Path.Combine(filesPath, "All Users", "config", "config.data");
            Directory.CreateDirectory(Path.GetDirectoryName(liveConfig)!);
            ConfigurationHelper.SetWeChatFilesPath(filesPath);
            try
            {
                File.WriteAllText(liveConfig, "last=wxid_first");
                // The current wxid is read out of the text last=wxid_first, and saving under that
                // id keeps a copy of the file.
                Assert.Equal("wxid_first", WeChatAccountConfigManager.ExtractCurrentWxIdFromConfig());
                Assert.True(WeChatAccountConfigManager.SaveAccountConfig("wxid_first"));

                File.WriteAllText(liveConfig, "last=wxid_second");
                Assert.True(WeChatAccountConfigManager.SaveAccountConfig("wxid_second"));
                Assert.Contains("wxid_first", WeChatAccountConfigManager.GetSavedAccountConfigList());
                Assert.Contains("wxid_second", WeChatAccountConfigManager.GetSavedAccountConfigList());

                // Restoring wxid_first must write its saved text back over the live file, while an
                // id that was never saved returns false.
                Assert.True(WeChatAccountConfigManager.RestoreAccountConfig("wxid_first"));
                Assert.Equal("last=wxid_first", File.ReadAllText(liveConfig));
                Assert.False(WeChatAccountConfigManager.RestoreAccountConfig("wxid_never_saved"));
                // The V40 manager keeps its own list, so the copy saved here must not show up
                // among its saved configs.
                Assert.DoesNotContain("wxid_first", WeChatAccountConfigManagerV40.GetSavedAccountConfigList());
            }
            finally
            {
                // Runs in finally so later tests do not keep reading and writing the temporary
                // folder.
                ConfigurationHelper.SetWeChatFilesPath(string.Empty);
            }
        }

        [Fact]
        public void MutantHandlesAreFoundInBothHandleListingForms()
        {
            var listing = "WeChat.exe  pid: 1234  type: Mutant  1F0: \\Sessions\\1\\BaseNamedObjects\\_WeChat_App_Instance_Identity_Mutex_Name\r\n"
                        + "  2A4: Mutant  \\Sessions\\1\\BaseNamedObjects\\_WeChat_App_Instance_Identity_Mutex_Name\r\n"
                        + "  2B0: File  C:\\Users\\me\\Documents\r\n";
            // The listing mixes two line forms, one with process, pid and type before the handle
            // and one with handle then type; both Mutant lines must yield their handles in order,
            // 1F0 then 2A4, and the File line is skipped.
            Assert.Equal(new[] { "1F0", "2A4" }, Core.Services.Implementations.WeChatMultiInstanceService.FindMutantHandles(listing));
        }

        [Fact]
        public void FirstRunIsOverOnceMarked()
        {
            var firstRun = TestEnvironment.CreateContainer().Resolve<IFirstRunService>();
            // The flag file is deleted first so the result does not depend on earlier runs; the
            // check after MarkAsRun uses a service from a new container, so the mark must outlive
            // the service instance.
            File.Delete(AppDataPathManager.GetConfigurationFilePath("first_run.flag"));
            Assert.True(firstRun.IsFirstRun());
            firstRun.MarkAsRun();
            Assert.False(TestEnvironment.CreateContainer().Resolve<IFirstRunService>().IsFirstRun());
        }
    }
}
