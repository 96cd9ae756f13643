/*
 * Keeps the main window's state in step with three services: whether the membership button shows,
 * and whether any chat client instance is running. The constructor subscribes to membership,
 * version-mode and instance events, then works out the button's first value. Membership and mode
 * events both recompute the button from the services' current flags. Instance events only raise a
 * change notice, so bindings re-read the live instance list. Dispose detaches all three handlers
 * and disposes the child login-status view model, which it shares with the window through
 * UserLoginStatus.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Views;
using MulWeChat.Views.Controls;
using System;
using System.Linq;
using System.Windows.Input;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// Root view model of the main window. It owns the login-status child for disposal and reads
    /// all membership and instance state from the injected services, without copying it.
    /// </summary>
    public class MainWindowViewModel : BindableBase, IDisposable
    {
        private readonly IRegionManager _regionManager;
        private readonly IUserAuthenticationService _authService;
        private readonly IMembershipStatusService _membershipStatusService;
        private readonly IAppVersionModeService _appVersionModeService;
        private readonly IWeChatInstanceManagerService _weChatInstanceManagerService;
        private UserLoginStatusViewModel _userLoginStatusViewModel;
        private bool _isMembershipButtonVisible = true; // 默认显示，避免启动时闪烁

        /// <summary>
        /// Any null dependency throws ArgumentNullException before a handler is attached. The
        /// handlers are attached before the visibility is computed, so a change raised after
        /// subscription is still seen.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager, IUserAuthenticationService authService, UserLoginStatusViewModel userLoginStatusViewModel, IMembershipStatusService membershipStatusService, IWeChatInstanceManagerService weChatInstanceManagerService, IAppVersionModeService appVersionModeService)
        {
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _userLoginStatusViewModel = userLoginStatusViewModel ?? throw new ArgumentNullException(nameof(userLoginStatusViewModel));
            _membershipStatusService = membershipStatusService ?? throw new ArgumentNullException(nameof(membershipStatusService));
            _weChatInstanceManagerService = weChatInstanceManagerService ?? throw new ArgumentNullException(nameof(weChatInstanceManagerService));
            _appVersionModeService = appVersionModeService ?? throw new ArgumentNullException(nameof(appVersionModeService));
            
            // 订阅会员状态变化事件
            _membershipStatusService.MembershipStatusChanged += OnMembershipStatusChanged;

            // 订阅app版本模式变化事件
            _appVersionModeService.ModeChanged += OnAppVersionModeChanged;
            
            // 订阅instance变化事件
            _weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;
            
            // 初始化命令
            InitializeCommands();
            
            // 初始化会员按钮可见性
            UpdateMembershipButtonVisibility();
        }
        
        /// <summary>
        /// 用户登录状态
        /// </summary>
        public UserLoginStatusViewModel UserLoginStatus => _userLoginStatusViewModel;
        
        /// <summary>
        /// 会员按钮是否可见
        /// </summary>
        public bool IsMembershipButtonVisible
        {
            get => _isMembershipButtonVisible; 
            private set => SetProperty(ref _isMembershipButtonVisible, value);
        }
        
        /// <summary>
        /// 是否有正在运行的微信实例
        /// </summary>
        public bool HasOnlineInstances
        {
            // There is no backing field: each read asks the service for the list and is true when
            // it holds at least one instance. Bound controls only refresh when OnInstanceChanged
            // raises the notice.
            get
            {
                var instances = _weChatInstanceManagerService.GetWeChatInstances();
                return instances.Any();
            }
        }

        /// <summary>
        /// 保存用户授权信息
        /// 由LoginWindow调用，将登录成功后的用户信息保存到全局状态
        /// </summary>
        /// <param name="user">用户信息</param>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="refreshToken">刷新令牌</param>
        /// <param name="expiresIn">令牌过期时间（秒）</param>
        public void SaveUserAuthentication(Core.Models.WeChatUser user, string? accessToken, string? refreshToken, int? expiresIn)
        {
            // Only forwards to the authentication service; this view model keeps none of the
            // values.
            _authService.SaveUserAuthentication(user, accessToken, refreshToken, expiresIn);
        }
        
        /// <summary>
        /// 会员命令
        /// </summary>
        public ICommand OpenMembershipCommand { get; private set; }
        
        /// <summary>
        /// 初始化命令
        /// </summary>
        private void InitializeCommands()
        {
            // The command has no CanExecute predicate, so it is always enabled; visibility is
            // controlled through IsMembershipButtonVisible instead.
            OpenMembershipCommand = new DelegateCommand(ExecuteOpenMembership);
        }
        
        /// <summary>
        /// 执行打开会员对话框
        /// </summary>
        private async void ExecuteOpenMembership()
        {
            try
            {
                // ExecuteOpenMembership is async void, so any exception from the dialog is caught
                // and dropped here and never reaches the dispatcher.
                await OverlayWindow.ShowDialogAsync(new MembershipDialog());
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 会员状态变化事件处理
        /// </summary>
        private void OnMembershipStatusChanged(object? sender, MembershipStatusChangedEventArgs e)
        {
            // Membership and mode changes share one recompute, so the rule in
            // UpdateMembershipButtonVisibility is kept in one place.
            UpdateMembershipButtonVisibility();
        }
        
        /// <summary>
        /// instance变化事件处理
        /// </summary>
        private void OnInstanceChanged(object? sender, Core.Models.WeChatInstanceChangedEventArgs e)
        {
            // 通知UI更新HasOnlineInstances属性
            RaisePropertyChanged(nameof(HasOnlineInstances));
        }
        
        /// <summary>
        /// 更新会员按钮可见性状态
        /// </summary>
        private void UpdateMembershipButtonVisibility()
        {
            // The button is shown only in paid mode, for a user who is not VIP or whose membership
            // has expired. Example: paid mode with IsVip true and IsExpired false hides it. Paid
            // mode with IsVip true and IsExpired true shows it. Outside paid mode it is always
            // hidden.
            var shouldShow = _appVersionModeService.IsPaidMode && (!_membershipStatusService.IsVip || _membershipStatusService.IsExpired);
            IsMembershipButtonVisible = shouldShow;
        }

        /// <summary>
        /// App版本模式变化事件处理
        /// </summary>
        private void OnAppVersionModeChanged(object? sender, AppVersionModeChangedEventArgs e)
        {
            UpdateMembershipButtonVisibility();
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Dispose()
        {
            // 取消事件订阅防止内存泄漏
            if (_membershipStatusService != null)
            {
                // Event delegates hold a reference to this instance, so detaching lets it be
                // collected even while the services live on. The child view model detaches its own
                // handler in its Dispose.
                _membershipStatusService.MembershipStatusChanged -= OnMembershipStatusChanged;
            }
            
            if (_appVersionModeService != null)
            {
                _appVersionModeService.ModeChanged -= OnAppVersionModeChanged;
            }
            
            if (_weChatInstanceManagerService != null)
            {
                _weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            }
            
            // 释放子ViewModel资源
            _userLoginStatusViewModel?.Dispose();
        }
    }
}
