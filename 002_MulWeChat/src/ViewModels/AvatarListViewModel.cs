/*
 * Drives the avatar list of running messenger instances. It reads the shared instance collection
 * from the instance manager and starts one message-monitor service, chosen by the version detected
 * once in the constructor. It reacts to login, logout, cancel and instance-change events by
 * adding, removing and reselecting entries, marshalling each change onto the UI dispatcher.
 * Selecting an entry marks IsSelected on every item and then embeds that process's window. Adding
 * an instance either opens an account picker that restores a saved config before launching, or
 * launches directly. Dispose detaches every handler and stops the monitor that the constructor
 * started.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Views.Controls;
using MulWeChat.Views.Dialogs;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 头像列表视图模型
    /// </summary>
    public class AvatarListViewModel : BindableBase, IDisposable
    {
        // 服务
        private readonly IWeChatDetectionService _weChatDetectionService;
        /// <summary>
        /// Login success, logout and cancel events from this service drive adding instances,
        /// removing them and releasing the mutex.
        /// </summary>
        private readonly IWeChatLoginMonitorService _weChatLoginMonitorService;
        /// <summary>
        /// Used only to release the version's mutex after a logout or a cancelled login.
        /// </summary>
        private readonly IWeChatMultiInstanceService _weChatMultiInstanceService;
        /// <summary>
        /// Answers whether saved login records exist, and supplies the avatar path and nickname for
        /// a given WxId.
        /// </summary>
        private readonly IWeChatAccountInfoService _weChatAccountInfoService;
        /// <summary>
        /// Owns the instance collection this view binds to; its InstanceChanged event drives
        /// auto-selection and reselection here.
        /// </summary>
        private readonly IWeChatInstanceManagerService _weChatInstanceManagerService;
        private readonly Core.Services.Interfaces.IWeChatMessageMonitorService _weChatMessageMonitorService;
        private readonly Core.Services.Interfaces.IWeChatMessageMonitorV4Service _weChatMessageMonitorV4Service;
        private readonly Prism.Regions.IRegionManager _regionManager;
        private readonly IWeChatLaunchService _weChatLaunchService;
        /// <summary>
        /// Its LoginProcessed event, not the raw login event, is what finally refreshes the profile
        /// and selects the new instance.
        /// </summary>
        private readonly IWeChatLoginHandlerService _weChatLoginHandlerService;
        private readonly Core.Services.Interfaces.IWindowEmbeddingService _windowEmbeddingService;
        /// <summary>
        /// Backing field for SelectedInstance; assigning the property, not this field, is what
        /// triggers IsSelected updates and embedding.
        /// </summary>
        private WeChatInstance _selectedInstance;
        /// <summary>
        /// Holds the value SelectedInstance had before its latest assignment; OnInstanceChanged
        /// matches it by ProcessId against a removed instance to decide whether to reselect.
        /// </summary>
        private WeChatInstance _lastSelectedInstance;
        /// <summary>
        /// Detected once here, so Dispose stops the same monitor service that was started, even
        /// though other methods re-detect the version.
        /// </summary>
        private readonly WeChatVersion _currentWeChatVersion;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public AvatarListViewModel(
            IWeChatDetectionService weChatDetectionService,
            IWeChatLoginMonitorService weChatLoginMonitorService,
            IWeChatMultiInstanceService weChatMultiInstanceService,
            IWeChatAccountInfoService weChatAccountInfoService,
            IWeChatInstanceManagerService weChatInstanceManagerService,
            IWeChatMessageMonitorService weChatMessageMonitorService,
            IWeChatMessageMonitorV4Service weChatMessageMonitorV4Service,
            Prism.Regions.IRegionManager regionManager,
            IWeChatLaunchService weChatLaunchService,
            IWeChatLoginHandlerService weChatLoginHandlerService,
            Core.Services.Interfaces.IWindowEmbeddingService windowEmbeddingService)
        {
            _weChatDetectionService = weChatDetectionService;
            _weChatLoginMonitorService = weChatLoginMonitorService;
            _weChatMultiInstanceService = weChatMultiInstanceService;
            _weChatAccountInfoService = weChatAccountInfoService;
            _weChatInstanceManagerService = weChatInstanceManagerService;
            _weChatMessageMonitorService = weChatMessageMonitorService;
            _weChatMessageMonitorV4Service = weChatMessageMonitorV4Service;
            _regionManager = regionManager;
            _weChatLaunchService = weChatLaunchService;
            _weChatLoginHandlerService = weChatLoginHandlerService;
            _windowEmbeddingService = windowEmbeddingService;
            
            // 检测当前微信版本
            _currentWeChatVersion = _weChatDetectionService.DetectWeChatVersion();
            
            // 初始化实例集合
            WeChatInstances = _weChatInstanceManagerService.GetWeChatInstances();
            
            // 初始化命令
            AddWeChatInstanceCommand = new DelegateCommand(ExecuteAddWeChatInstance);
            // The async lambda lets the confirmation dialog be awaited; the method catches its own
            // exceptions.
            RemoveWeChatInstanceCommand = new DelegateCommand<WeChatInstance>(async (instance) => await ExecuteRemoveWeChatInstanceAsync(instance));
            SelectWeChatInstanceCommand = new DelegateCommand<WeChatInstance>(ExecuteSelectWeChatInstance);
            // Each move command pairs with a position-based CanExecute; both moves raise
            // CanExecuteChanged on both commands, because one move can change either bound.
            MoveUpCommand = new DelegateCommand<WeChatInstance>(ExecuteMoveUp, CanMoveUp);
            MoveDownCommand = new DelegateCommand<WeChatInstance>(ExecuteMoveDown, CanMoveDown);
            
            // 订阅登录监控服务的事件
            _weChatLoginMonitorService.WeChatLoginSuccess += OnWeChatLoginSuccess;
            // Logout and cancellation both remove the instance from the manager and then release
            // the version's mutex.
            _weChatLoginMonitorService.WeChatLogout += OnWeChatLogout;
            _weChatLoginMonitorService.WeChatLoginCancelled += OnWeChatLoginCancelled;
            
            // 订阅登录处理服务事件
            _weChatLoginHandlerService.LoginProcessed += OnLoginProcessed;
            
            // 订阅实例变更事件
            _weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;
            
            // 启动消息监控服务（根据版本选择）
            if (_currentWeChatVersion == WeChatVersion.Version40)
            {
                // Only Version40 uses the V4 monitor; every other detected value, Unknown
                // included, uses the older service, and Dispose repeats this choice.
                _weChatMessageMonitorV4Service.StartMonitoring();
            }
            else
            {
                _weChatMessageMonitorService.StartMonitoring();
            }
        }
        
        
        /// <summary>
        /// 显示账户选择窗口
        /// </summary>
        private async Task ShowAccountSelectionDialog()
        {
            // A WeChatAccountItemViewModel result restores that saved account, the string
            // LOGIN_NEW_USER launches a fresh instance, and any other result does nothing.
            var selectionResult = await MulWeChat.Views.Controls.OverlayWindow.ShowDialogAsync(
                new WeChatAccountSelectionDialog());
            
            // 处理选择结果
            if (selectionResult is WeChatAccountItemViewModel selectedAccount)
            {
                // 恢复账号配置
                var currentVersion = _weChatDetectionService.DetectWeChatVersion();
                bool restoreSuccess = false;
                
                // The version is detected again here, and it picks which config manager restores
                // the files for the selected WxId.
                if (currentVersion == WeChatVersion.Version40)
                {
                    restoreSuccess = MulWeChat.Infrastructure.Utils.WeChatAccountConfigManagerV40.RestoreAccountConfig(selectedAccount.WxId);
                }
                else
                {
                    restoreSuccess = MulWeChat.Infrastructure.Utils.WeChatAccountConfigManager.RestoreAccountConfig(selectedAccount.WxId);
                }
                
                // The launch happens only after a successful restore, so the new process starts
                // with the restored account config; on failure nothing starts and the message
                // names the account.
                if (restoreSuccess)
                {
                    // 启动微信进程
                    LaunchAdditionalWeChat();
                }
                else
                {
                    MessageBox.Show($"无法恢复账号 {selectedAccount.Nickname} 的配置文件，请重试。", 
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (selectionResult is string result && result == "LOGIN_NEW_USER")
            {
                LaunchAdditionalWeChat();
            }
        }
        
        /// <summary>
        /// 微信实例集合
        /// </summary>
        public ObservableCollection<WeChatInstance> WeChatInstances { get; }
        
        /// <summary>
        /// 选中的微信实例
        /// </summary>
        public WeChatInstance SelectedInstance
        {
            get { return _selectedInstance; }
            set
            {
                // This is recorded before SetProperty, so it is overwritten even when the value is
                // unchanged, and then equals the current selection.
                _lastSelectedInstance = _selectedInstance;
                if (SetProperty(ref _selectedInstance, value))
                {
                    // 更新所有实例的选中状态
                    foreach (var instance in WeChatInstances)
                    {
                        // Items are compared by reference, so assigning null clears IsSelected on
                        // every item.
                        instance.IsSelected = (instance == value);
                    }
                    
                    // 如果选择了新实例，执行嵌入操作
                    if (value != null)
                    {
                        // 在后台线程执行嵌入，避免阻塞UI
                        Task.Run(async () =>
                        {
                            // 稍微延迟，确保UI更新完成
                            await Task.Delay(50);
                            
                            // 在UI线程执行嵌入
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // Only non-null selections embed anything. Task.Run plus the 50 ms
                                // delay lets the selection change render first, and the embed call
                                // itself runs back on the dispatcher.
                                _windowEmbeddingService.EmbedWeChatProcess(value.ProcessId);
                            });
                        });
                    }
                }
            }
        }
        
        /// <summary>
        /// 是否有在线实例
        /// </summary>
        public bool HasOnlineInstances => WeChatInstances.Any();
        
        /// <summary>
        /// 添加微信实例命令
        /// </summary>
        public DelegateCommand AddWeChatInstanceCommand { get; }

        /// <summary>
        /// 删除微信实例命令
        /// </summary>
        public DelegateCommand<WeChatInstance> RemoveWeChatInstanceCommand { get; }
        
        /// <summary>
        /// 选择微信实例命令
        /// </summary>
        public DelegateCommand<WeChatInstance> SelectWeChatInstanceCommand { get; }
        
        /// <summary>
        /// 上移实例命令
        /// </summary>
        public DelegateCommand<WeChatInstance> MoveUpCommand { get; }
        
        /// <summary>
        /// 下移实例命令
        /// </summary>
        public DelegateCommand<WeChatInstance> MoveDownCommand { get; }
        
        /// <summary>
        /// 执行添加微信实例
        /// </summary>
        private async void ExecuteAddWeChatInstance()
        {
            try
            {
                // A missing install shows an error. If saved login records exist, the picker
                // replaces the direct launch, and the return below skips the launch.
                if (_weChatDetectionService.IsWeChatInstalled())
                {
                    // 检查是否有可用的已注销账号
                    if (_weChatAccountInfoService.HasAvailableLoginRecords())
                    {
                        await ShowAccountSelectionDialog();
                        return;
                    }

                    // 服务会自动检测已启动的进程，用户需要自己选择要启用哪个
                    LaunchAdditionalWeChat();
                }
                else
                {
                    MessageBox.Show("未检测到微信安装，请先安装微信。", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                // Being async void, the method surfaces exceptions from the awaited dialog only
                // through this catch.
                MessageBox.Show("添加微信实例失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        
        /// <summary>
        /// 执行删除微信实例
        /// </summary>
        private async Task ExecuteRemoveWeChatInstanceAsync(WeChatInstance instance)
        {
            if (instance == null) return;
            
            // Only a dialog result of bool true proceeds. The steps run in order: drop the
            // logged-in record, end the process, then remove the entry from the list.
            try
            {
                // 显示确认退出对话框
                var dialog = await MulWeChat.Views.Controls.OverlayWindow.ShowDialogAsync(new ConfirmWeChatExitDialog());
                
                // 处理对话框结果
                if (dialog is bool result && result)
                {
                    // 清理登录记录
                    if (!string.IsNullOrEmpty(instance.WxId))
                    {
                        _weChatInstanceManagerService.RemoveLoggedInAccount(instance.WxId);
                    }
                    
                    // 终止进程
                    try
                    {
                        using var process = System.Diagnostics.Process.GetProcessById(instance.ProcessId);
                        // The HasExited check keeps Kill from being called on a process that has
                        // already ended.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (ArgumentException)
                    {
                        // 进程已退出，仍从列表中删除
                    }

                    // 从列表中删除
                    _weChatInstanceManagerService.RemoveWeChatInstance(instance.ProcessId);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 执行选择微信实例
        /// </summary>
        private void ExecuteSelectWeChatInstance(WeChatInstance instance)
        {
            // Offline instances cannot be picked through this command. The setter has no such
            // check, so the Added and login paths can select any instance.
            if (instance != null && instance.IsOnline)
            {
                // 更新SelectedInstance属性，触发嵌入操作
                SelectedInstance = instance;
            }
        }
        
        /// <summary>
        /// 启动额外的微信实例
        /// </summary>
        private async void LaunchAdditionalWeChat()
        {
            try
            {
                // The account config is passed as null. Errors the service reports through the
                // callback and exceptions thrown by the call both end in an error box. Callers of
                // this async void method do not wait for the launch.
                await _weChatLaunchService.LaunchWeChatWithMultiInstanceAsync(
                    null, // accountConfig
                    (errorMessage) => MessageBox.Show(errorMessage, "错误", MessageBoxButton.OK, MessageBoxImage.Error) // onError
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动微信时发生错误: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 微信实例变更事件处理
        /// </summary>
        private void OnInstanceChanged(object sender, WeChatInstanceChangedEventArgs e)
        {
            // 通知UI更新HasOnlineInstances属性
            RaisePropertyChanged(nameof(HasOnlineInstances));
            
            // Every change type first re-raises HasOnlineInstances. Added then auto-selects the
            // new instance, which also embeds it.
            switch (e.ChangeType)
            {
                case WeChatInstanceChangeType.Added:
                    SelectedInstance = e.Instance;
                    break;
                    
                case WeChatInstanceChangeType.Removed:
                    // Removing the selected instance matches it by ProcessId and picks a
                    // replacement from the remaining items.
                    if (_selectedInstance != null && e.Instance != null && 
                        _selectedInstance.ProcessId == e.Instance.ProcessId)
                    {
                        SelectAlternativeInstance();
                        // This runs after SelectAlternativeInstance, whose assignment set the
                        // field again, so clearing it stops a later Removed event from matching a
                        // stale entry.
                        _lastSelectedInstance = null;
                    }
                    break;
                    
                case WeChatInstanceChangeType.Updated:
                    // An update needs nothing beyond the HasOnlineInstances notification above.
                    break;
            }
        }
        
        /// <summary>
        /// Fills AvatarPath and Nickname from the account info service, keyed by WxId, and does
        /// nothing when WxId is empty. A missing avatar becomes null, and a missing nickname
        /// becomes the placeholder literal. Any exception resets both fields.
        /// </summary>
        private void UpdateInstanceProfile(WeChatInstance instance)
        {
            if (instance == null || string.IsNullOrEmpty(instance.WxId))
            {
                return;
            }

            try
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: UpdateInstanceProfile，WxId: {instance.WxId}");

                // 直接从服务获取头像路径
                var avatarPath = _weChatAccountInfoService.GetAvatarPathByWxId(instance.WxId);
                if (!string.IsNullOrEmpty(avatarPath))
                {
                    instance.AvatarPath = avatarPath;
                    MessageMonitorLogger.LogDiagInfo($"更新头像路径成功，WxId: {instance.WxId}，AvatarPath: {avatarPath}");
                }
                else
                {
                    // Null leaves the view to show its default avatar, as the log message says.
                    instance.AvatarPath = null;
                    MessageMonitorLogger.LogDiagWarning($"未找到头像文件，使用默认头像，WxId: {instance.WxId}");
                }

                if (instance != null && !string.IsNullOrEmpty(instance.WxId))
                {
                    var nickname = _weChatAccountInfoService.GetNicknameByWxId(instance.WxId);
                    // A nickname equal to the placeholder literal is treated the same as a missing
                    // one.
                    if (!string.IsNullOrEmpty(nickname) && nickname != "微信用户")
                    {
                        instance.Nickname = nickname;
                        MessageMonitorLogger.LogDiagInfo($"更新昵称成功，WxId: {instance.WxId}，Nickname: {nickname}");
                    }
                    else
                    {
                        instance.Nickname = "微信用户";
                        MessageMonitorLogger.LogDiagWarning($"缓存未找到有效昵称，暂设为微信用户，WxId: {instance.WxId}");
                    }
                }
            }
            catch (Exception ex)
            {
                instance.AvatarPath = null;
                instance.Nickname = "微信用户";
                MessageMonitorLogger.LogDiagError($"更新头像与昵称失败，WxId: {instance?.WxId}，错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理微信登录成功事件
        /// </summary>
        private void OnWeChatLoginSuccess(object sender, WeChatLoginEventArgs e)
        {
            // 切换到UI线程
            System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    // 使用登录处理服务来处理登录成功事件（内部启动的微信）
                    await _weChatLoginHandlerService.HandleLoginSuccess(e.ProcessId, WeChatLaunchSource.Internal);
                }
                catch (Exception ex)
                {
                    MessageMonitorLogger.LogDiagError($"处理登录成功失败，进程ID: {e.ProcessId}，错误: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 处理登录处理完成事件
        /// </summary>
        private void OnLoginProcessed(object sender, WeChatLoginProcessedEventArgs e)
        {
            // 在UI线程更新界面
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Runs on the dispatcher because success selects an instance, which updates bound
            // items and starts embedding.
            MessageMonitorLogger.LogDiagInfo($"调用函数: OnLoginProcessed，进程ID: {e.ProcessId}，成功: {e.Result.Success}");
            
            // Only success changes the UI; a failure is written to the diagnostic log and nothing
            // else.
            if (e.Result.Success)
            {
                // 通知UI更新HasOnlineInstances属性
                RaisePropertyChanged(nameof(HasOnlineInstances));
                
                // 选择新登录的实例
                var instance = _weChatInstanceManagerService.FindWeChatInstance(e.ProcessId);
                // FindWeChatInstance returns null when the manager has no entry for this process
                // id, and then nothing is refreshed or selected.
                if (instance != null)
                {
                    // The profile is filled in before selecting, so the entry already shows its
                    // avatar and nickname when it becomes the selection.
                    UpdateInstanceProfile(instance);
                    MessageMonitorLogger.LogDiagInfo($"登录处理后同步实例头像与昵称，PID: {instance.ProcessId}，WxId: {instance.WxId}");
                    SelectedInstance = instance;
                }
            }
            else
            {
                // 登录处理失败，但不显示错误消息，避免干扰用户体验
                MessageMonitorLogger.LogDiagError($"登录处理失败，进程ID: {e.ProcessId}，错误: {e.Result.ErrorMessage}");
            }
            });
        }
        
        /// <summary>
        /// 处理微信退出事件
        /// </summary>
        private void OnWeChatLogout(object sender, WeChatLoginEventArgs e)
        {
            // 切换到UI线程
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The lookup and removal run on the dispatcher because they change the collection
                // the list binds to; an unknown process id still re-raises HasOnlineInstances.
                var instance = _weChatInstanceManagerService.FindWeChatInstance(e.ProcessId);
                if (instance != null)
                {
                    if (!string.IsNullOrEmpty(instance.WxId))
                    {
                        // The logged-in record goes before the instance, the same order the remove
                        // command uses.
                        _weChatInstanceManagerService.RemoveLoggedInAccount(instance.WxId);
                    }
                    _weChatInstanceManagerService.RemoveWeChatInstance(e.ProcessId);
                }

                // 通知UI更新HasOnlineInstances属性
                RaisePropertyChanged(nameof(HasOnlineInstances));
            });
            
            // 释放标准锁 Mutex
            var version = _weChatDetectionService.DetectWeChatVersion();
            // This runs after the synchronous Invoke returns, with a freshly detected version;
            // Unknown skips the release.
            if (version != WeChatVersion.Unknown)
            {
                _weChatMultiInstanceService.ReleaseMutex(version);
            }
        }
        
        /// <summary>
        /// Unlike logout, a cancelled login removes only the instance and leaves logged-in records
        /// untouched, then releases the mutex the same way.
        /// </summary>
        private void OnWeChatLoginCancelled(object sender, WeChatLoginEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _weChatInstanceManagerService.RemoveWeChatInstance(e.ProcessId);
            });
            
            // 释放 Mutex
            var version = _weChatDetectionService.DetectWeChatVersion();
            if (version != WeChatVersion.Unknown)
            {
                _weChatMultiInstanceService.ReleaseMutex(version);
            }
        }

        /// <summary>
        /// 加载已登录的实例
        /// </summary>
        private void LoadExistingLoggedInInstances()
        {
            // BeginInvoke at Loaded priority queues the work behind pending layout rather than
            // running it now. Instances already known by process id are skipped, and the rest are
            // added as Internal launches.
            try
            {
                // 切换到UI线程执行
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // 从已登录账号记录中加载实例
                var loggedInInstances = _weChatInstanceManagerService.GetLoggedInInstances();
                foreach (var instance in loggedInInstances)
                {
                    // 检查实例是否已存在，避免重复添加
                    var existingInstance = _weChatInstanceManagerService.FindWeChatInstance(instance.ProcessId);
                    if (existingInstance == null)
                    {
                        // 将已登录的实例添加到实例管理服务中
                        _weChatInstanceManagerService.AddWeChatInstance(
                            instance.ProcessId, 
                            instance.WxId, 
                            instance.IsOnline,
                            WeChatLaunchSource.Internal);
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// 上移实例
        /// </summary>
        private void ExecuteMoveUp(WeChatInstance instance)
        {
            if (instance == null) return;
            
            // IndexOf returns -1 for an item not in the list, so the greater-than-zero test
            // rejects both that and the first item.
            int currentIndex = WeChatInstances.IndexOf(instance);
            if (currentIndex > 0)
            {
                WeChatInstances.Move(currentIndex, currentIndex - 1);
                
                // 刷新按钮状态
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// 下移实例
        /// </summary>
        private void ExecuteMoveDown(WeChatInstance instance)
        {
            if (instance == null) return;
            
            int currentIndex = WeChatInstances.IndexOf(instance);
            // Example with Count 3: index 1 moves to 2, while index 2, the last, and -1 do
            // nothing.
            if (currentIndex >= 0 && currentIndex < WeChatInstances.Count - 1)
            {
                WeChatInstances.Move(currentIndex, currentIndex + 1);
                
                // 刷新按钮状态
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// 检查是否可以上移实例
        /// </summary>
        private bool CanMoveUp(WeChatInstance instance)
        {
            if (instance == null) return false;
            // This mirrors the guard in ExecuteMoveUp, so the button disables exactly when the
            // move would do nothing.
            return WeChatInstances.IndexOf(instance) > 0;
        }
        
        /// <summary>
        /// 检查是否可以下移实例
        /// </summary>
        private bool CanMoveDown(WeChatInstance instance)
        {
            if (instance == null) return false;
            int currentIndex = WeChatInstances.IndexOf(instance);
            // This mirrors the guard in ExecuteMoveDown; null, missing and last items all return
            // false.
            return currentIndex >= 0 && currentIndex < WeChatInstances.Count - 1;
        }
        
        /// <summary>
        /// Detaches every handler the constructor attached, and stops the monitor chosen by the
        /// stored version rather than a fresh detection.
        /// </summary>
        public void Dispose()
        {
            if (_weChatLoginMonitorService != null)
            {
                _weChatLoginMonitorService.WeChatLoginSuccess -= OnWeChatLoginSuccess;
                _weChatLoginMonitorService.WeChatLogout -= OnWeChatLogout;
                _weChatLoginMonitorService.WeChatLoginCancelled -= OnWeChatLoginCancelled;
            }

            if (_weChatInstanceManagerService != null)
            {
                _weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            }

            if (_weChatLoginHandlerService != null)
            {
                _weChatLoginHandlerService.LoginProcessed -= OnLoginProcessed;
            }

            if (_currentWeChatVersion == WeChatVersion.Version40)
            {
                _weChatMessageMonitorV4Service?.StopMonitoring();
            }
            else
            {
                _weChatMessageMonitorService?.StopMonitoring();
            }
        }

        /// <summary>
        /// Picks a replacement from every item except the current selection, preferring the first
        /// online one. Example: with [A current, B offline, C online], C is chosen; with [A, B
        /// offline], B is chosen; with only A, the selection is cleared and nothing is embedded.
        /// </summary>
        private void SelectAlternativeInstance()
        {
            var otherInstances = WeChatInstances.Where(i => i != SelectedInstance).ToList();

            if (otherInstances.Any())
            {
                var selection = otherInstances.FirstOrDefault(i => i.IsOnline) ?? otherInstances.First();
                SelectedInstance = selection;
            }
            else
            {
                SelectedInstance = null;
            }
        }
    }
}
