/*
 * Starts the Prism application and runs a fixed startup sequence: global exception handlers,
 * bringing the main window forward, overlay and version-cache setup, the first-run disclaimer,
 * then the IPC listener, the delayed retention offer and background initialization. Nearly every
 * step swallows its own exceptions, so one failing service never stops startup. On exit it kills
 * all tracked client processes and clears the instance manager's lists.
 */
using MulWeChat.Core.Services.Implementations;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.ViewModels;
using MulWeChat.Views;
using Prism.DryIoc;
using Prism.Ioc;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MulWeChat
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Shared across the process; OnApplicationExit releases and disposes it in its finally
        /// block, and the null-conditional calls there do nothing when it was never assigned.
        /// </summary>
        private static Mutex? _mutex;
        private const string APP_MUTEX_NAME = "MulWeChat_SingleInstance_Mutex";
        
        // 卸载保留窗口 IPC 服务
        private IUninstallRetentionIpcService? _ipcService;
        
        private static bool DiagnosticsEnabled = false;

        /// <summary>
        /// Prism calls this during base.OnStartup; resolving MainWindow from the container lets
        /// DryIoc supply its constructor dependencies.
        /// </summary>
        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        /// <summary>
        /// Registers the services (AppServiceRegistrations) and the views that regions navigate to.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            AppServiceRegistrations.RegisterServices(containerRegistry);

            containerRegistry.RegisterForNavigation<MainContentView>();
            containerRegistry.RegisterForNavigation<AvatarListView>();
            containerRegistry.RegisterForNavigation<WeChatMainView>();
            containerRegistry.RegisterForNavigation<ScriptPanelView>();
        }


        /// <summary>
        /// async void, so WPF does not wait for it: everything after the first await runs later as
        /// a continuation on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            
            // Builds the container and shell first; the steps below resolve services from
            // Container and read Application.Current.MainWindow, so they depend on this running
            // first.
            // 单实例：已有实例在运行时，把 --show-vip-offer 交给它或激活它，然后退出
            bool showVipOffer = ParseCommandLineArguments(e.Args);
            _mutex = new Mutex(true, APP_MUTEX_NAME, out bool createdNew);
            if (!createdNew)
            {
                _mutex.Dispose();
                _mutex = null;
                if (showVipOffer)
                    await NotifyExistingInstanceForVipOffer();
                else
                    ActivateExistingInstance();
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // Installed before the first await, so an exception that escapes any later step's own
            // try/catch still reaches the logger.
            SetupGlobalExceptionHandlers();

            // Runs strictly in sequence: the window comes first, the overlay is initialized next
            // because the disclaimer is shown through OverlayWindow, and the disclaimer comes
            // last.
            async Task InitializeMainWindowAsync()
            {
                await WaitForMainWindowReady();

                await PrewarmOverlayWindow();

                // 初始化微信版本缓存服务
                try
                {
                    // Resolved inside the try, so a missing registration or a cache failure still
                    // lets the disclaimer appear.
                    var wechatDetectionService = Container.Resolve<MulWeChat.Core.Services.Interfaces.IWeChatDetectionService>();
                    wechatDetectionService.InitializeVersionCache();
                }
                catch (Exception)
                {
                    // 忽略初始化失败
                }
                
                await ShowDisclaimerIfFirstRun();
            }

            // 初始化应用程序级服务（在后台异步执行）
            async Task InitializeApplicationServicesAsync()
            {
                try
                {
                    // Started without being awaited at the end of OnStartup; the catch keeps its
                    // failure from becoming an unobserved task exception.
                    var initService = Container.Resolve<IApplicationInitializationService>();
                    await initService.InitializeApplicationAsync();
                }
                catch (Exception)
                {
                    // 初始化失败不影响应用使用
                }
            }

            // Awaited, so the first-run disclaimer is answered before the IPC listener starts and
            // before the retention offer is scheduled.
            await InitializeMainWindowAsync();

            // 初始化 IPC 服务
            await InitializeIpcServiceAsync();

            // 初始化应用程序级服务
            var initializationTask = InitializeApplicationServicesAsync();

            // 由卸载程序以 --show-vip-offer 启动时，在取得免费/付费模式后弹出 VIP 优惠窗口
            if (showVipOffer) _ = Task.Run(async () =>
            {
                // Runs on a thread-pool thread; ShowVipOfferDialog marshals the dialog onto the UI
                // dispatcher. It waits for initialization, which fetches the free/paid mode first.
                await initializationTask;
                await Task.Delay(500);
                await ShowVipOfferDialog();
            });
        }
        
        /// <summary>
        /// 设置全局异常处理器
        /// </summary>
        private void SetupGlobalExceptionHandlers()
        {
            // 捕获 WPF Dispatcher 中的未处理异常（主线程）
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            
            // 捕获 AppDomain 中的未处理异常（所有线程）
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            // 捕获 Task 异常（异步任务）
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }
        
        /// <summary>
        /// WPF Dispatcher 未处理异常处理器
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging is wrapped so a failing logger cannot throw out of the handler; Handled is
            // then set in every case, so the UI thread keeps running.
            try
            {
                MulWeChat.Infrastructure.Utils.MessageMonitorLogger.LogError(
                    "Dispatcher 未处理异常",
                    e.Exception
                );
            }
            catch
            {
                // 忽略日志记录失败
            }
            
            // 标记异常已处理，防止应用崩溃
            e.Handled = true;
        }
        
        /// <summary>
        /// AppDomain 未处理异常处理器
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed object, so anything that is not an Exception gets a
                // fixed message only. This handler only logs; it cannot stop the process from
                // terminating.
                if (e.ExceptionObject is Exception ex)
                {
                    MulWeChat.Infrastructure.Utils.MessageMonitorLogger.LogError(
                        "AppDomain 未处理异常",
                        ex
                    );
                }
                else
                {
                    MulWeChat.Infrastructure.Utils.MessageMonitorLogger.LogError(
                        "AppDomain 未处理异常: 非 Exception 对象"
                    );
                }
            }
            catch
            {
                // 忽略日志记录失败
            }
        }
        
        /// <summary>
        /// Task 未观察异常处理器
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (e.Exception != null)
                {
                    MulWeChat.Infrastructure.Utils.MessageMonitorLogger.LogError(
                        "Task 未观察异常",
                        e.Exception
                    );
                }
            }
            catch
            {
                // 忽略日志记录失败
            }
            
            // 标记异常已观察，防止应用崩溃
            e.SetObserved();
        }
        /// <summary>
        /// Waits for the main window and brings it forward; every failure is swallowed so the
        /// startup sequence continues.
        /// </summary>
        private async Task WaitForMainWindowReady()
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow == null)
                {
                    // Polls every 100 ms up to 50 times, about 5 seconds at most; if the window is
                    // still null afterwards the rest is skipped.
                    int maxWait = 50;
                    while (Application.Current.MainWindow == null && maxWait > 0)
                    {
                        await Task.Delay(100);
                        maxWait--;
                    }
                    mainWindow = Application.Current.MainWindow;
                }
                if (mainWindow != null)
                {
                    if (!mainWindow.IsVisible)
                    {
                        mainWindow.Show();
                    }
                    // 等待窗口完全加载
                    await Task.Delay(200);
                    
                    // 确保窗口处于正常状态
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    
                    // 激活窗口
                    mainWindow.Activate();
                    mainWindow.Focus();
                    
                    // 确保窗口在最前面
                    mainWindow.Topmost = true;
                    // Topmost is on for 100 ms and then off, which raises the window above others
                    // without leaving it pinned on top.
                    await Task.Delay(100);
                    mainWindow.Topmost = false;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private async Task PrewarmOverlayWindow()
        {
            try
            {
                // Initialize runs through the dispatcher so it executes on the UI thread; a
                // failure is ignored and the disclaimer still tries to show.
                await Dispatcher.InvokeAsync(() =>
                {
                    MulWeChat.Views.Controls.OverlayWindow.Initialize();
                });
            }
            catch (Exception)
            {
            }
        }

        private async Task ShowDisclaimerIfFirstRun()
        {
            try
            {
                var firstRunService = Container.Resolve<IFirstRunService>();

                // When this is not the first run the method returns without showing anything or
                // reporting a launch.
                if (firstRunService.IsFirstRun())
                {
                    try
                    {
                        var dialog = new Views.Dialogs.DisclaimerDialog();
                        var result = await Views.Controls.OverlayWindow
                            .ShowOwnedContentDialogAsync(dialog);
                        
                        // Three outcomes: true marks the first run done and reports install and
                        // launch; null reports only the launch and leaves the flag unset, so the
                        // disclaimer returns next start; any other value, such as false, shuts the
                        // application down.
                        if (result is bool confirmed && confirmed)
                        {
                            firstRunService.MarkAsRun();
                            
                            // 首次运行确认后上报安装，用于广告点击归因
                            try
                            {
                                // Both reports share one try, so if the install report throws the
                                // launch report is skipped; MarkAsRun has already happened either
                                // way.
                                var ocpcTrackingService = Container.Resolve<IOcpcTrackingService>();
                                await ocpcTrackingService.TryReportInstallAsync();

                                var versionLaunchService = Container.Resolve<IVersionLaunchService>();
                                await versionLaunchService.ReportLaunchAsync(null);
                            }
                            catch
                            {
                            }
                        }
                        else if (result == null)
                        {
                            try
                            {
                                var versionLaunchService = Container.Resolve<IVersionLaunchService>();
                                await versionLaunchService.ReportLaunchAsync(null);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Kills every tracked client process, then clears the instance and logged-in account
        /// lists; the finally block releases the mutex even if resolving the service fails.
        /// </summary>
        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            try
            {
                
                var wechatService = Container.Resolve<IWeChatInstanceManagerService>();
                
                // 关闭所有微信实例
                var instances = wechatService.GetWeChatInstances().ToList();
                foreach (var instance in instances)
                {
                    try
                    {
                        // GetProcessById throws when the process no longer exists, so each
                        // instance has its own try and one failure never stops the rest from being
                        // killed.
                        var process = System.Diagnostics.Process.GetProcessById(instance.ProcessId);
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // 清理微信实例列表
                wechatService.ClearAllInstances();
                
                // 清理已登录账号信息
                wechatService.ClearLoggedInAccounts();
            }
            catch (Exception)
            {
            }
            finally
            {
                // 释放互斥锁
                _mutex?.ReleaseMutex();
                _mutex?.Dispose();
            }
        }
        

        /// <summary>
        /// 解析命令行参数
        /// </summary>
        /// <param name="args">命令行参数数组</param>
        /// <returns>是否包含 --show-vip-offer 参数</returns>
        private bool ParseCommandLineArguments(string[] args)
        {
            try
            {
                // A null or empty array returns false; otherwise the first matching argument
                // returns true.
                if (args != null && args.Length > 0)
                {
                    foreach (var arg in args)
                    {
                        // Whole-argument, case-insensitive match: "--SHOW-VIP-OFFER" matches,
                        // while "--show-vip-offer=1" does not.
                        if (string.Equals(arg, "--show-vip-offer", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// 通知已运行的实例显示 VIP 优惠窗口
        /// </summary>
        private async Task NotifyExistingInstanceForVipOffer()
        {
            try
            {
                // 尝试通过 IPC 通知已运行的实例
                var ipcService = new MulWeChat.Core.Services.Implementations.UninstallRetentionIpcService();
                // A new service object is created here rather than taken from the container,
                // separate from the listening _ipcService; false or an exception falls back to
                // ActivateExistingInstance.
                var success = await ipcService.SendRetentionRequestAsync();

                if (!success)
                {
                    // IPC 通知失败，仍然激活窗口
                    ActivateExistingInstance();
                }
            }
            catch (System.Exception ex)
            {
                ActivateExistingInstance();
            }
        }

        /// <summary>
        /// 激活已运行实例的主窗口
        /// </summary>
        private void ActivateExistingInstance()
        {
            try
            {
                var current = System.Diagnostics.Process.GetCurrentProcess();
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id && process.MainWindowHandle != IntPtr.Zero)
                    {
                        Infrastructure.WinAPI.User32.ShowWindow(process.MainWindowHandle, Infrastructure.WinAPI.User32.SW_RESTORE);
                        Infrastructure.WinAPI.User32.SetForegroundWindow(process.MainWindowHandle);
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 激活主窗口（带等待确保窗口加载完成）
        /// </summary>
        private async Task ActivateMainWindowAsync()
        {
            try
            {
                // Unlike WaitForMainWindowReady this does not poll: if MainWindow is null nothing
                // happens.
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // 确保窗口在正常状态
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    
                    // 确保窗口可见
                    if (!mainWindow.IsVisible)
                    {
                        mainWindow.Show();
                    }
                    
                    // 激活窗口
                    mainWindow.Activate();
                    mainWindow.Focus();
                    
                    // 确保窗口在最前面
                    mainWindow.Topmost = true;
                    await Task.Delay(100);
                    mainWindow.Topmost = false;
                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// 显示 VIP 优惠窗口
        /// </summary>
        private async Task ShowVipOfferDialog()
        {
            try
            {
                var appVersionModeService = Container.Resolve<IAppVersionModeService>();
                // Returns early only when the service resolves and reports free mode; a null
                // service lets the offer show.
                if (appVersionModeService != null && !appVersionModeService.IsPaidMode)
                {
                    return;
                }

                // Awaiting InvokeAsync with an async lambda completes once the lambda reaches its
                // first await, not when the dialog closes, so dialog exceptions are caught inside
                // the lambda.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await Views.Controls.OverlayWindow.ShowDialogAsync(new RetentionDialog("uninstall_retention"));
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private async Task InitializeIpcServiceAsync()
        {
            try
            {
                // 启动 IPC 监听服务
                _ipcService = Container.Resolve<IUninstallRetentionIpcService>();
                // The handler is attached before StartAsync so an early request is not missed; if
                // anything throws, the app runs without a listener.
                _ipcService.RetentionRequestReceived += OnRetentionRequestReceived;
                await _ipcService.StartAsync();

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Dispatcher.InvokeAsync moves the work onto the UI thread whatever thread raises the
        /// event; the window is activated before the offer is shown.
        /// </summary>
        private async void OnRetentionRequestReceived(object? sender, RetentionRequestEventArgs e)
        {
            try
            {
                // 端 2 收到请求后，只显示软件窗口和 VIP 优惠窗口
                // 端 2 和端 1 是两个完全独立的软件，端 2 不会执行端 1 的特定功能
                await Dispatcher.InvokeAsync(async () =>
                {
                    // 显示主窗口（确保窗口已加载）
                    await ActivateMainWindowAsync();
                    
                    // 显示 VIP 优惠窗口
                    await ShowVipOfferDialog();
                });
            }
            catch (Exception ex)
            {
            }
        }
    }
}
