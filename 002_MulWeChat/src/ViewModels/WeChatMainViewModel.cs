/*
 * Drives the host view that shows either a login panel or chat client windows embedded inside it,
 * reacting to events from the monitor, login handler, multi-instance, instance manager and
 * embedding services wired in the constructor. LoginCommand checks installation, may let the user
 * pick a saved account and restore its configuration, then starts a new instance; IsLoggingIn
 * stays true from launch until a cancel, failure or processed-login path clears it. Every embed,
 * removal or embed-status event re-reads the embedded ids and visible id from the embedding
 * service and shows the overlay only when the visible instance is a Main window. Dispose unembeds
 * everything before detaching handlers.
 */
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Views.Controls;
using MulWeChat.Views.Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 微信主窗口视图模型
    /// </summary>
    public partial class WeChatMainViewModel : BindableBase, IDisposable
    {
        #region 字段

        /// <summary>
        /// Zero means no embedded process is visible, and the overlay code only looks up an
        /// instance when the value is above zero. EmbedWeChatWindow sets it to the process it just
        /// embedded, while removal and embed-status events copy it from the embedding service.
        /// </summary>
        private int _currentVisibleProcessId = 0;
        private bool _hasEmbeddedWindow = false;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatDetectionService _weChatDetectionService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatLoginMonitorService _weChatLoginMonitorService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatMultiInstanceService _weChatMultiInstanceService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatAccountInfoService _weChatAccountInfoService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatInstanceManagerService _weChatInstanceManagerService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatLaunchService _weChatLaunchService;
        private readonly MulWeChat.Core.Services.Interfaces.IWeChatLoginHandlerService _weChatLoginHandlerService;
        private readonly MulWeChat.Core.Services.Interfaces.IWindowEmbeddingService _windowEmbeddingService;
        
        /// <summary>
        /// Holds the last list read from the embedding service and is only ever replaced through
        /// the property, never edited in place. Prism's SetProperty uses the default equality
        /// comparer, which for a List is reference equality, so a change notification fires only
        /// when a different list object is assigned.
        /// </summary>
        private List<int> _embeddedProcessIds = new();
        /// <summary>
        /// True from the start of a launch until a cancel, a failed launch or a processed login
        /// clears it; while it is true LoginCommand cannot execute.
        /// </summary>
        private bool _isLoggingIn = false;
        private bool _showWeChatContent = false;
        /// <summary>
        /// The two panel flags start with the login panel visible, and every assignment in this
        /// class sets them as an opposite pair, so exactly one of the two panels is shown.
        /// </summary>
        private bool _showLoginContent = true;

        #endregion

        #region 构造函数

        public WeChatMainViewModel(
            MulWeChat.Core.Services.Interfaces.IWeChatDetectionService weChatDetectionService,
            MulWeChat.Core.Services.Interfaces.IWeChatLoginMonitorService weChatLoginMonitorService,
            MulWeChat.Core.Services.Interfaces.IWeChatMultiInstanceService weChatMultiInstanceService,
            MulWeChat.Core.Services.Interfaces.IWeChatAccountInfoService weChatAccountInfoService,
            MulWeChat.Core.Services.Interfaces.IWeChatInstanceManagerService weChatInstanceManagerService,
            MulWeChat.Core.Services.Interfaces.IWeChatLaunchService weChatLaunchService,
            MulWeChat.Core.Services.Interfaces.IWeChatLoginHandlerService weChatLoginHandlerService,
            MulWeChat.Core.Services.Interfaces.IWindowEmbeddingService windowEmbeddingService)
        {
            _weChatDetectionService = weChatDetectionService;
            _weChatLoginMonitorService = weChatLoginMonitorService;
            _weChatMultiInstanceService = weChatMultiInstanceService;
            _weChatAccountInfoService = weChatAccountInfoService;
            _weChatInstanceManagerService = weChatInstanceManagerService;
            _weChatLaunchService = weChatLaunchService;
            _weChatLoginHandlerService = weChatLoginHandlerService;
            _windowEmbeddingService = windowEmbeddingService;
            
            // 订阅窗口嵌入状态变化事件
            _windowEmbeddingService.EmbedStatusChanged += OnEmbedStatusChanged;
            
            // 初始化命令
            LoginCommand = new DelegateCommand(ExecuteLogin, CanExecuteLogin);

            // 监听微信登录成功事件
            _weChatLoginMonitorService.WeChatLoginSuccess += OnWeChatLoginSuccess;
            // Success, logout and cancel all carry a process id in WeChatLoginEventArgs, and each
            // handler marshals onto the UI dispatcher before touching bound properties.
            _weChatLoginMonitorService.WeChatLogout += OnWeChatLogout;
            _weChatLoginMonitorService.WeChatLoginCancelled += OnWeChatLoginCancelled;
            
            // 监听微信登录窗口检测事件
            _weChatLoginMonitorService.WeChatLoginWindowDetected += OnWeChatLoginWindowDetected;
            
            // 监听统一登录处理服务事件
            _weChatLoginHandlerService.LoginProcessed += OnLoginProcessed;
            
            // 监听多实例服务事件
            _weChatMultiInstanceService.MutexCreated += OnMutexCreated;
            _weChatMultiInstanceService.MutexReleased += OnMutexReleased;

            // 监听实例管理服务事件
            _weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;
            
            // The starting panel follows whether the instance manager already lists instances.
            // Nothing is embedded here, so with existing instances no window is embedded until a
            // later event or call does it.
            bool hasInstances = _weChatInstanceManagerService.GetWeChatInstances().Any();
            ShowLoginContent = !hasInstances;
            ShowWeChatContent = hasInstances;
            if (hasInstances)
            {
                var initialInstance = _weChatInstanceManagerService.GetWeChatInstances()
                    .FirstOrDefault();
            }
        }
        #endregion

        #region 属性

        /// <summary>
        /// 是否正在登录中
        /// </summary>
        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set
            {
                SetProperty(ref _isLoggingIn, value);
                // CanExecuteLogin returns the negation of this flag, so raising CanExecuteChanged
                // after every set disables LoginCommand for the length of a launch and enables it
                // again once the flag is cleared.
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 是否显示登录内容
        /// </summary>
        public bool ShowLoginContent
        {
            get => _showLoginContent;
            set => SetProperty(ref _showLoginContent, value);
        }

        /// <summary>
        /// 是否显示微信内容
        /// </summary>
        public bool ShowWeChatContent
        {
            get => _showWeChatContent;
            set => SetProperty(ref _showWeChatContent, value);
        }

        /// <summary>
        /// 是否已嵌入微信窗口
        /// </summary>
        public bool HasEmbeddedWindow
        {
            get => _hasEmbeddedWindow;
            set => SetProperty(ref _hasEmbeddedWindow, value);
        }

        /// <summary>
        /// 当前可见的进程ID
        /// </summary>
        public int CurrentVisibleProcessId
        {
            get => _currentVisibleProcessId;
            private set => SetProperty(ref _currentVisibleProcessId, value);
        }

        /// <summary>
        /// 已嵌入的进程ID列表
        /// </summary>
        public List<int> EmbeddedProcessIds
        {
            get => _embeddedProcessIds;
            private set => SetProperty(ref _embeddedProcessIds, value);
        }

        #endregion

        #region 命令

        /// <summary>
        /// 登录命令
        /// </summary>
        public DelegateCommand LoginCommand { get; }

        #endregion

        #region 命令实现

        private bool CanExecuteLogin()
        {
            return !IsLoggingIn;
        }

        /// <summary>
        /// Chooses one of three paths: no install found opens the guide dialog, saved login records
        /// open the account picker, and otherwise a new instance starts at once. The dialog methods
        /// are async void, so this returns as soon as a dialog opens; IsLoggingIn is only set true
        /// once a launch actually begins.
        /// </summary>
        private void ExecuteLogin()
        {
            // 检查微信是否已安装
            if (!_weChatDetectionService.IsWeChatInstalledSmartCheck())
            {
                // 显示微信安装指导对话框
                ShowWeChatGuideDialog();
                return;
            }
            
            // 检查是否有现有登录记录
            if (_weChatAccountInfoService.HasAvailableLoginRecords())
            {
                // 显示账号选择对话框
                ShowAccountSelectionDialog();
            }
            else
            {
                // 直接启动微信
                LaunchWeChatWithMultiInstance();
            }
        }
        
        /// <summary>
        /// The dialog result decides the path: an account item means restore that account's
        /// configuration and then launch, the string LOGIN_NEW_USER means launch without restoring,
        /// and any other value, including null, is treated as a cancel.
        /// </summary>
        private async void ShowAccountSelectionDialog()
        {
            try
            {
                var dialog = new WeChatAccountSelectionDialog();
                var result = await OverlayWindow.ShowDialogAsync(dialog);
                
                if (result is WeChatAccountItemViewModel selectedAccount)
                {
                    // 用户选择了现有账号，先恢复配置
                    var version = _weChatDetectionService.DetectWeChatVersion();
                    var restored = false;
                    
                    // The restore is done by the manager matching the detected version: Version40
                    // uses WeChatAccountConfigManagerV40, and any other detected value uses
                    // WeChatAccountConfigManager. Both are given the account's WxId.
                    if (version == WeChatVersion.Version40)
                    {
                        restored = WeChatAccountConfigManagerV40.RestoreAccountConfig(selectedAccount.WxId);
                    }
                    else
                    {
                        restored = WeChatAccountConfigManager.RestoreAccountConfig(selectedAccount.WxId);
                    }
                    
                    // The launch happens only after a successful restore; when the restore returns
                    // false, IsLoggingIn is cleared and an error box names the account by its
                    // nickname.
                    if (restored)
                    {
                        LaunchWeChatWithMultiInstance();
                    }
                    else
                    {
                        IsLoggingIn = false;
                        ShowErrorMessage($"无法恢复账号 {selectedAccount.Nickname} 的配置文件，请重试。");
                    }
                }
                else if (result is string action && action == "LOGIN_NEW_USER")
                {
                    // 用户选择以新账号登录
                    LaunchWeChatWithMultiInstance();
                }
                else
                {
                    // 用户取消了选择，不启动微信
                    IsLoggingIn = false;
                }
            }
            catch (Exception)
            {
                // Any exception from the dialog, version detection or restore lands here and only
                // clears IsLoggingIn; nothing is shown to the user.
                IsLoggingIn = false;
            }
        }
        
        /// <summary>
        /// Shows the install guide, then re-checks installation with IsWeChatInstalled rather than
        /// the smart check that ExecuteLogin used. When it now reports installed, the path from
        /// GetWeChatPath is passed to the launch; otherwise the flag is cleared and nothing starts.
        /// </summary>
        private async void ShowWeChatGuideDialog()
        {
            try
            {
                var guideDialog = new WeChatGuideDialog(_weChatDetectionService);
                await OverlayWindow.ShowDialogAsync(guideDialog);
                
                // 用户关闭引导对话框后，如果微信已安装，则启动微信
                if (_weChatDetectionService.IsWeChatInstalled())
                {
                    // 获取自定义微信路径（如果有）
                    var wechatPath = _weChatDetectionService.GetWeChatPath();
                    LaunchWeChatWithMultiInstance(wechatPath);
                }
                else
                {
                    // 如果微信未安装，则重置登录状态
                    IsLoggingIn = false;
                }
            }
            catch (Exception)
            {
                IsLoggingIn = false;
            }
        }
        
        /// <summary>
        /// Sets IsLoggingIn before the await so LoginCommand is disabled during the launch. A null
        /// process id is the failure signal and clears the flag here; a real id leaves it set,
        /// because the login is only finished when the monitor or login handler later reports on
        /// that process. ShowErrorMessage is passed into the launch service.
        /// </summary>
        private async void LaunchWeChatWithMultiInstance(string? wechatPath = null)
        {
            IsLoggingIn = true;
            
            try
            {
                var processId = await _weChatLaunchService.LaunchWeChatWithMultiInstanceAsync(wechatPath, ShowErrorMessage);
                
                if (processId == null)
                {
                    // 启动失败，重置状态
                    IsLoggingIn = false;
                }
                // 启动成功还需要等待监控检测
            }
            catch (Exception ex)
            {
                // Exceptions from the launch service clear the flag and are shown with their
                // message, so a thrown failure and a null result both leave LoginCommand usable
                // again.
                IsLoggingIn = false;
                ShowErrorMessage($"启动微信时发生错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Shows a modal error box; any exception raised while showing it is swallowed, so the
        /// launch and dialog paths that call it never fail because of it.
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            try
            {
                MessageBox.Show(message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception)
            {
                // 忽略错误消息显示的错误
            }
        }
        
        private void OnWeChatLoginSuccess(object? sender, WeChatLoginEventArgs e)
        {
            // Dispatcher.Invoke runs the body synchronously on the UI thread whatever thread
            // raised the event, which matters because the panel flags are bound properties and the
            // embedding state is shared with the other UI-thread handlers.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: OnWeChatLoginSuccess，进程ID: {e.ProcessId}");
                
                // 立即切换到微信界面
                ShowLoginContent = false;
                ShowWeChatContent = true;
                
                // 立即嵌入窗口，确保入口窗口消失
                try
                {
                    // The process may already be embedded as its login window by
                    // OnWeChatLoginWindowDetected, so that entry is removed first and the process
                    // is embedded again as Main. Passing Main explicitly matters: the instance's
                    // cached WindowType can still be Login, and without the argument
                    // EmbedWeChatWindow would reuse it and keep the overlay hidden.
                    _windowEmbeddingService.RemoveEmbeddedProcess(e.ProcessId);
                    EmbedWeChatWindow(e.ProcessId, MulWeChat.Core.Models.WeChatWindowType.Main);
                    MessageMonitorLogger.LogDiagInfo($"已嵌入微信主窗口，进程ID: {e.ProcessId}");
                }
                catch (Exception ex)
                {
                    MessageMonitorLogger.LogDiagError($"嵌入主窗口失败，进程ID: {e.ProcessId}，错误: {ex.Message}");
                }
                
                // 异步处理登录逻辑，避免阻塞
                _ = Task.Run(async () =>
                {
                    // HandleLoginSuccess runs on the thread pool and is never awaited, so the UI
                    // thread is released as soon as the window is embedded, and failures are only
                    // logged here. IsLoggingIn is cleared in OnLoginProcessed, the handler for
                    // this service's LoginProcessed event, not in this method.
                    try
                    {
                        await _weChatLoginHandlerService.HandleLoginSuccess(e.ProcessId, WeChatLaunchSource.Internal);
                        MessageMonitorLogger.LogDiagInfo($"调用函数: HandleLoginSuccess，进程ID: {e.ProcessId}");
                    }
                    catch (Exception ex)
                    {
                        MessageMonitorLogger.LogDiagError($"登录处理异常，进程ID: {e.ProcessId}，错误: {ex.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Both outcomes clear IsLoggingIn and so re-enable LoginCommand. On success the client
        /// panel is set again, which changes nothing when OnWeChatLoginSuccess already switched to
        /// it; on failure the embedded window and the panels are left as they are.
        /// </summary>
        private void OnLoginProcessed(object? sender, WeChatLoginProcessedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: OnLoginProcessed，进程ID: {e.ProcessId}，成功: {e.Result.Success}");
                
                if (e.Result.Success)
                {
                    IsLoggingIn = false;
                    
                    // 窗口嵌入已经在OnWeChatLoginSuccess中立即处理了
                    ShowLoginContent = false;
                    ShowWeChatContent = true;
                    MessageMonitorLogger.LogDiagInfo($"登录处理成功，已切换到微信窗口显示，进程ID: {e.ProcessId}");
                    // 会员提示标记在登录处理时才设置，嵌入时的蒙版判断早于它
                    if (e.ProcessId == CurrentVisibleProcessId)
                    {
                        Task.Run(async () => await WeChatMainOverlayWindow.ShowAsync(e.ProcessId));
                    }
                }
                else
                {
                    MessageMonitorLogger.LogDiagError($"登录处理失败，进程ID: {e.ProcessId}，错误: {e.Result.ErrorMessage}");
                    
                    // 窗口嵌入已经在OnWeChatLoginSuccess中立即处理了，这里不需要额外操作
                    IsLoggingIn = false;
                }
            });
        }
        

        private void OnWeChatLogout(object? sender, WeChatLoginEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                HandleLogoutCommon(e.ProcessId);
            });
        }

        /// <summary>
        /// Goes back to the login panel when the logged-out process is the one currently visible or
        /// when the manager lists no instances; otherwise, if the client panel is showing, the
        /// first listed instance is embedded with its cached window type. Example: processes 100
        /// and 200 embedded with 200 visible; a logout of 200 returns to login even though 100 is
        /// still listed, while a logout of 100 re-embeds the first listed instance.
        /// </summary>
        private void HandleLogoutCommon(int processId)
        {
            var hasInstances = _weChatInstanceManagerService.GetWeChatInstances().Any();
            
            bool shouldReturnToLogin = CurrentVisibleProcessId == processId || !hasInstances;
            if (shouldReturnToLogin)
            {
                ShowLoginContent = true;
                ShowWeChatContent = false;
            }
            else
            {
                // Nothing is re-embedded while the login panel is the one showing.
                if (ShowWeChatContent && hasInstances)
                {
                    var nextInstance = _weChatInstanceManagerService.GetWeChatInstances()
                        .FirstOrDefault(); // 使用第一个实例
                    if (nextInstance != null)
                    {
                        EmbedWeChatWindow(nextInstance.ProcessId);
                    }
                }
            }
        }

        private void OnWeChatLoginCancelled(object? sender, WeChatLoginEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A cancelled login only re-enables LoginCommand; the panels and embedded windows
                // stay as they are.
                IsLoggingIn = false;
            });
        }

        /// <summary>
        /// Handles a login window appearing for a process the instance manager already tracks; a
        /// process it does not know is logged as a warning and ignored.
        /// </summary>
        private void OnWeChatLoginWindowDetected(object? sender, WeChatLoginWindowDetectedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: OnWeChatLoginWindowDetected，进程ID: {e.ProcessId}，窗口句柄: 0x{e.WindowHandle.ToInt64():X}");
                
                // 获取微信实例
                var instance = _weChatInstanceManagerService.FindWeChatInstance(e.ProcessId);
                
                if (instance == null)
                {
                    MessageMonitorLogger.LogDiagWarning($"未找到对应微信实例，进程ID: {e.ProcessId}");
                    return;
                }
                
                // 统一所有启动方式的头像昵称处理逻辑
                var launchSource = instance.LaunchSource;
                
                // 统一设置为登录状态和默认值
                instance.WindowType = MulWeChat.Core.Models.WeChatWindowType.Login;
                // With the Login type set just above, storing the handle means later calls to
                // EmbedWeChatWindow without a type reuse Login and keep the overlay hidden. Avatar
                // and nickname go back to placeholder values for every launch source, so details
                // of an earlier session are not shown while the login window is up.
                instance.WindowHandle = e.WindowHandle;
                instance.AvatarPath = "/Resources/Images/default_avatar.png";
                instance.Nickname = "用户";
                
                MessageMonitorLogger.LogDiagInfo($"登录窗口检测后重置头像昵称为默认值，进程ID: {e.ProcessId}，昵称: {instance.Nickname}");
                
                // 切换到微信界面
                ShowLoginContent = false;
                // The client panel is shown before embedding; the embed call passes no type, so it
                // uses the Login type just cached on the instance.
                ShowWeChatContent = true;
                
                // 嵌入登录窗口
                EmbedWeChatWindow(e.ProcessId);
                MessageMonitorLogger.LogDiagInfo($"已嵌入微信登录窗口，进程ID: {e.ProcessId}");
            });
        }

        /// <summary>
        /// Debug.WriteLine is conditional on the DEBUG symbol, so in release builds both mutex
        /// handlers do nothing.
        /// </summary>
        private void OnMutexCreated(object? sender, MultiInstanceEventArgs e)
        {
            // Mutex创建成功的处理逻辑
            System.Diagnostics.Debug.WriteLine($"已为进程 {e.ProcessId} 创建Mutex {e.MutexName}");
        }

        private void OnMutexReleased(object? sender, MultiInstanceEventArgs e)
        {
            // Mutex释放的处理逻辑
            System.Diagnostics.Debug.WriteLine($"已释放进程 {e.ProcessId} 的Mutex {e.MutexName}");
        }
        
        /// <summary>
        /// Unlike the login handlers, this one does not go through the dispatcher and runs on
        /// whatever thread raises InstanceChanged. A removed instance is unembedded first, then the
        /// panels follow the instance count: an addition while the login panel shows switches to
        /// the client panel, and, when the manager then lists none while the client panel shows,
        /// the view returns to login.
        /// </summary>
        private void OnInstanceChanged(object? sender, WeChatInstanceChangedEventArgs e)
        {
            if (e.ChangeType == WeChatInstanceChangeType.Removed)
            {
                RemoveWeChatWindow(e.Instance.ProcessId);
            }

            var hasInstances = _weChatInstanceManagerService.GetWeChatInstances().Any();
            
            if (!ShowWeChatContent && e.ChangeType == WeChatInstanceChangeType.Added)
            {
                ShowLoginContent = false;
                ShowWeChatContent = true;
            }
            else if (!hasInstances && ShowWeChatContent)
            {
                ShowLoginContent = true;
                ShowWeChatContent = false;
            }
        }
        
        /// <summary>
        /// 嵌入微信窗口
        /// </summary>
        public void EmbedWeChatWindow(int processId, MulWeChat.Core.Models.WeChatWindowType? windowType = null)
        {
            // The window type is resolved in three steps: an explicit argument wins; otherwise the
            // instance's cached WindowType is used unless it is Unknown; otherwise
            // DetectWeChatWindowType runs and its result is cached on the instance so the next
            // call skips detection. When the manager has no instance for the process, the detected
            // type is used but not stored.
            try
            {
                // 确定窗口类型：优先使用传入值，否则使用实例已检测类型
                MulWeChat.Core.Models.WeChatWindowType finalWindowType;
                if (windowType.HasValue)
                {
                    finalWindowType = windowType.Value;
                }
                else
                {
                    // 获取实例记录（由监控服务缓存）
                    var instance = _weChatInstanceManagerService.FindWeChatInstance(processId);
                    if (instance != null && instance.WindowType != MulWeChat.Core.Models.WeChatWindowType.Unknown)
                    {
                        // 直接使用之前检测缓存的类型
                        finalWindowType = instance.WindowType;
                    }
                    else
                    {
                        // 如果没有缓存，执行检测（通常发生在刷新等极端场景）
                        finalWindowType = DetectWeChatWindowType(processId);
                        if (instance != null) instance.WindowType = finalWindowType;
                    }
                }

                // 嵌入窗口
                if (_windowEmbeddingService.EmbedWeChatProcess(processId, finalWindowType))
                {
                    // State and overlay change only when the embedding service reports success; on
                    // a false return the visible id, the id list and the overlay keep their
                    // previous values.
                    CurrentVisibleProcessId = processId;
                    EmbeddedProcessIds = _windowEmbeddingService.GetAllEmbeddedProcessIds();
                    HasEmbeddedWindow = EmbeddedProcessIds.Count > 0;
                    // 根据窗口类型控制蒙版的显示或隐藏
                    if (finalWindowType == MulWeChat.Core.Models.WeChatWindowType.Main)
                    {
                        // The overlay call is started on the thread pool and not awaited, so this
                        // method returns before the overlay is shown or hidden; a Main window gets
                        // the overlay and every other type hides it.
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.ShowAsync(processId);
                        });
                    }
                    else
                    {
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.HideAsync();
                        });
                    }
                }
            }
            catch (Exception)
            {
                // 嵌入失败，但不影响整体功能
            }
            finally
            {
                // 确保操作在实例管理服务中被更新
                var instance = _weChatInstanceManagerService.FindWeChatInstance(processId);
                // This runs after success, a false return or a thrown exception, because
                // exceptions are swallowed by the empty catch and the finally block always
                // executes. Callers therefore cannot tell whether the embed worked; the update is
                // skipped only when the manager has no instance for the process.
                if (instance != null)
                {
                    _weChatInstanceManagerService.TriggerInstanceUpdate(instance);
                }
            }
        }
        
        /// <summary>
        /// 移除微信窗口
        /// </summary>
        public void RemoveWeChatWindow(int processId)
        {
            // After removal the visible id is read back from the embedding service, which decides
            // what becomes visible next. A value above zero means another embedded process is on
            // screen and the overlay follows that instance's cached type, while zero hides it.
            // Errors are swallowed, and the finally block always calls TriggerInstanceUpdate with
            // null rather than with a specific instance.
            try
            {
                _windowEmbeddingService.RemoveEmbeddedProcess(processId);
                EmbeddedProcessIds = _windowEmbeddingService.GetAllEmbeddedProcessIds();
                HasEmbeddedWindow = EmbeddedProcessIds.Count > 0;
                CurrentVisibleProcessId = _windowEmbeddingService.GetCurrentVisibleProcessId();
                if (CurrentVisibleProcessId > 0)
                {
                    // 查找切换后的实例是否为主窗口
                    var instance = _weChatInstanceManagerService.FindWeChatInstance(CurrentVisibleProcessId);
                    if (instance != null && instance.WindowType == MulWeChat.Core.Models.WeChatWindowType.Main)
                    {
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.ShowAsync(CurrentVisibleProcessId);
                        });
                    }
                    else
                    {
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.HideAsync();
                        });
                    }
                }
                else
                {
                    Task.Run(async () => {
                        await WeChatMainOverlayWindow.HideAsync();
                    });
                }
            }
            catch (Exception)
            {
                // 移除窗口失败，但不影响整体功能
            }
            finally
            {
                 // 强制刷新通知菜单显示
                _weChatInstanceManagerService.TriggerInstanceUpdate(null);
            }
        }
        
        /// <summary>
        /// 取消所有嵌入的窗口
        /// </summary>
        public void UnembedAllWindows()
        {
            // Acts only when HasEmbeddedWindow is true, so it relies on that flag having been
            // refreshed. After removing everything through the service it resets the local state
            // directly to empty values instead of reading it back, then hides the overlay without
            // awaiting.
            try
            {
                if (HasEmbeddedWindow)
                {
                    _windowEmbeddingService.RemoveAllEmbeddedWindows();
                    HasEmbeddedWindow = false;
                    CurrentVisibleProcessId = 0;
                    EmbeddedProcessIds = new List<int>();
                    
                    // 关闭蒙版
                    Task.Run(async () => {
                        await WeChatMainOverlayWindow.HideAsync();
                    });
                }
            }
            catch (Exception)
            {
                // 取消嵌入失败，但不影响整体功能
            }
        }
        
        /// <summary>
        /// Both branches perform the same refresh: the embedded ids, HasEmbeddedWindow and the
        /// visible id are re-read from the embedding service, and the overlay is shown for a
        /// visible Main instance and hidden in every other case, including a visible id of zero or
        /// an instance the manager cannot find.
        /// </summary>
        private void OnEmbedStatusChanged(object? sender, EmbedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.IsEmbedded)
                {
                    EmbeddedProcessIds = _windowEmbeddingService.GetAllEmbeddedProcessIds();
                    HasEmbeddedWindow = EmbeddedProcessIds.Count > 0;
                    CurrentVisibleProcessId = _windowEmbeddingService.GetCurrentVisibleProcessId();
                    
                    if (CurrentVisibleProcessId > 0)
                    {
                        var instance = _weChatInstanceManagerService.FindWeChatInstance(CurrentVisibleProcessId);
                        if (instance != null && instance.WindowType == MulWeChat.Core.Models.WeChatWindowType.Main)
                        {
                            Task.Run(async () => {
                                await WeChatMainOverlayWindow.ShowAsync(CurrentVisibleProcessId);
                            });
                        }
                        else
                        {
                            Task.Run(async () => {
                                await WeChatMainOverlayWindow.HideAsync();
                            });
                        }
                    }
                    else
                    {
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.HideAsync();
                        });
                    }
                }
                else
                {
                    // 更新状态
                    EmbeddedProcessIds = _windowEmbeddingService.GetAllEmbeddedProcessIds();
                    HasEmbeddedWindow = EmbeddedProcessIds.Count > 0;
                    
                    CurrentVisibleProcessId = _windowEmbeddingService.GetCurrentVisibleProcessId();
                    
                    if (CurrentVisibleProcessId > 0)
                    {
                        var instance = _weChatInstanceManagerService.FindWeChatInstance(CurrentVisibleProcessId);
                        if (instance != null && instance.WindowType == MulWeChat.Core.Models.WeChatWindowType.Main)
                        {
                            Task.Run(async () => {
                                await WeChatMainOverlayWindow.ShowAsync(CurrentVisibleProcessId);
                            });
                        }
                        else
                        {
                            Task.Run(async () => {
                                await WeChatMainOverlayWindow.HideAsync();
                            });
                        }
                    }
                    else
                    {
                        Task.Run(async () => {
                            await WeChatMainOverlayWindow.HideAsync();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // UnembedAllWindows runs while OnEmbedStatusChanged is still attached, so any status
            // event raised by the removal is still handled. The handlers are then detached so the
            // services stop holding references to this object through their event delegates.
            UnembedAllWindows();
            
            if (_windowEmbeddingService != null)
            {
                _windowEmbeddingService.EmbedStatusChanged -= OnEmbedStatusChanged;
            }
            
            if (_weChatLoginMonitorService != null)
            {
                _weChatLoginMonitorService.WeChatLoginSuccess -= OnWeChatLoginSuccess;
                _weChatLoginMonitorService.WeChatLogout -= OnWeChatLogout;
                _weChatLoginMonitorService.WeChatLoginCancelled -= OnWeChatLoginCancelled;
                _weChatLoginMonitorService.WeChatLoginWindowDetected -= OnWeChatLoginWindowDetected;
            }

            if (_weChatLoginHandlerService != null)
            {
                _weChatLoginHandlerService.LoginProcessed -= OnLoginProcessed;
            }
            
            if (_weChatMultiInstanceService != null)
            {
                _weChatMultiInstanceService.MutexCreated -= OnMutexCreated;
                _weChatMultiInstanceService.MutexReleased -= OnMutexReleased;
            }
            
            if (_weChatInstanceManagerService != null)
            {
                _weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            }
        }
        #endregion
    }
}
