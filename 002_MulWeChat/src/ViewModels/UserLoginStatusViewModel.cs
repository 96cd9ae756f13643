/*
 * Turns the authentication service's current user into bindable display state for the user's
 * panel: nickname, id, VIP flag and expiry text, avatar, and the button caption. UpdateLoginStatus
 * is the single place that fills or clears this state. It runs once at construction and again, on
 * the UI thread, every time the service raises AuthenticationChanged. Logout and refresh only call
 * the service, and their effect reaches the panel through that same event. Avatars load in the
 * background through the cache service, with a bundled default image as the fallback and a drawn
 * placeholder as the last resort.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 用户登录状态 ViewModel - 处理微信登录状态显示和用户信息展示
    /// </summary>
    public class UserLoginStatusViewModel : BindableBase
    {
        private readonly IUserAuthenticationService _authService;
        private readonly IAvatarCacheService _avatarCacheService;
        
        /// <summary>
        /// Backing fields for the bindable properties. _avatarUrl is never shown; it records the
        /// last avatar URL sent for loading, so that one URL is not fetched again on every refresh.
        /// </summary>
        private bool _isLoggedIn;
        private string? _userNickname;
        private BitmapImage? _userAvatar;
        private string? _avatarUrl; // 缓存头像URL
        private bool _isVip;
        private DateTime? _vipExpiresAt;
        private string? _userId;
        private bool _isLoadingAvatar;
        private string _displayText = "登录";
        private string _vipStatusText = string.Empty;

        public UserLoginStatusViewModel(
            IUserAuthenticationService authService,
            IAvatarCacheService avatarCacheService)
        {
            _authService = authService;
            _avatarCacheService = avatarCacheService;
            
            // 订阅认证状态变化
            _authService.AuthenticationChanged += OnAuthenticationChanged;
            
            // 初始化命令
            ShowUserInfoCommand = new DelegateCommand(ExecuteShowUserInfo, CanShowUserInfo);
            // The commands are created before SetDefaultAvatar and UpdateLoginStatus run, because
            // UpdateLoginStatus casts them to DelegateCommand and raises their CanExecuteChanged.
            LogoutCommand = new DelegateCommand(ExecuteLogout);
            RefreshMembershipCommand = new DelegateCommand(ExecuteRefreshMembership, CanRefreshMembership);
            
            // 初始化默认头像
            SetDefaultAvatar();
            
            // 初始化状态
            UpdateLoginStatus();
        }

        #region Properties

        /// <summary>
        /// 是否已登录
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set => SetProperty(ref _isLoggedIn, value);
        }

        /// <summary>
        /// 用户昵称
        /// </summary>
        public string? UserNickname
        {
            get => _userNickname;
            set => SetProperty(ref _userNickname, value);
        }

        /// <summary>
        /// 用户头像
        /// </summary>
        public BitmapImage? UserAvatar
        {
            get => _userAvatar;
            set => SetProperty(ref _userAvatar, value);
        }

        /// <summary>
        /// 是否为VIP会员
        /// </summary>
        public bool IsVip
        {
            get => _isVip;
            set => SetProperty(ref _isVip, value);
        }

        /// <summary>
        /// VIP到期时间
        /// </summary>
        public DateTime? VipExpiresAt
        {
            get => _vipExpiresAt;
            set => SetProperty(ref _vipExpiresAt, value);
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string? UserId
        {
            get => _userId;
            set => SetProperty(ref _userId, value);
        }

        /// <summary>
        /// 是否正在加载头像
        /// </summary>
        public bool IsLoadingAvatar
        {
            get => _isLoadingAvatar;
            set => SetProperty(ref _isLoadingAvatar, value);
        }

        /// <summary>
        /// VIP状态显示文本
        /// </summary>
        public string VipStatusText
        {
            get => _vipStatusText;
            set => SetProperty(ref _vipStatusText, value);
        }

        /// <summary>
        /// 状态显示文本（用于按钮显示）
        /// </summary>
        public string DisplayText
        {
            get => _displayText;
            set => SetProperty(ref _displayText, value);
        }



        #endregion

        #region Commands

        /// <summary>
        /// 显示用户信息命令
        /// </summary>
        public ICommand ShowUserInfoCommand { get; }

        /// <summary>
        /// 退出登录命令
        /// </summary>
        public ICommand LogoutCommand { get; }

        /// <summary>
        /// 刷新会员状态命令
        /// </summary>
        public ICommand RefreshMembershipCommand { get; }

        #endregion

        #region Command Methods

        /// <summary>
        /// 显示用户信息
        /// </summary>
        private void ExecuteShowUserInfo()
        {
            try
            {
            }
            catch (Exception)
            {
                // 处理异常但不中断用户体验
            }
        }

        /// <summary>
        /// 检查是否可以显示用户信息
        /// </summary>
        private bool CanShowUserInfo()
        {
            // Both predicates depend on IsLoggedIn, which DelegateCommand does not watch. Buttons
            // update only when RaiseCanExecuteChanged is called after the login state changes.
            return IsLoggedIn;
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        private void ExecuteLogout()
        {
            try
            {
                // No property is reset here. The panel changes only when UpdateLoginStatus runs,
                // either at construction or from the AuthenticationChanged handler.
                _authService.ClearUserAuthentication();
            }
            catch (Exception)
            {
                // 处理异常但不中断用户体验
            }
        }

        /// <summary>
        /// 刷新会员状态
        /// </summary>
        private async void ExecuteRefreshMembership()
        {
            try
            {
                // The refreshed user data is not read here. It reaches the panel only through the
                // AuthenticationChanged handler, and a failed refresh leaves the panel unchanged.
                await _authService.RefreshUserInfoAsync();
            }
            catch (Exception)
            {
                // 处理异常但不中断用户体验
            }
        }

        /// <summary>
        /// 检查是否可以刷新会员状态
        /// </summary>
        private bool CanRefreshMembership()
        {
            return IsLoggedIn;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// 认证状态变化事件处理
        /// </summary>
        private void OnAuthenticationChanged(object? sender, UserAuthenticationChangedEventArgs e)
        {
            // 确保在UI线程上更新UI状态
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Invoke is synchronous, so the thread that raised the event waits until the
                // properties and command states have been updated on the UI thread.
                UpdateLoginStatus();
                
                // 刷新命令状态
                ((DelegateCommand)ShowUserInfoCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)RefreshMembershipCommand).RaiseCanExecuteChanged();
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 更新登录状态显示
        /// </summary>
        private void UpdateLoginStatus()
        {
            // The user's data is shown only when the service reports logged-in and CurrentUser is
            // non-null. Logged-in with a null user takes the clearing branch.
            IsLoggedIn = _authService.IsLoggedIn;
            
            if (IsLoggedIn && _authService.CurrentUser != null)
            {
                var user = _authService.CurrentUser;
                // Null fields fall back to fixed texts and a null IsVip counts as not VIP, so
                // UserId is never empty while logged in. LoadUserAvatarAsync depends on that, and
                // UserId is set before the avatar load starts.
                UserNickname = user.WechatNickname ?? "未知用户";
                UserId = user.Id?.ToString() ?? "未知";
                IsVip = user.IsVip ?? false;
                
                // 设置显示文本为用户昵称
                DisplayText = UserNickname;
                
                // 处理会员到期时间
                if (user.VipExpiresAt.HasValue)
                {
                    VipExpiresAt = user.VipExpiresAt.Value;
                }
                else
                {
                    VipExpiresAt = null; // 终身会员
                }
                
                // 设置VIP状态显示文本
                if (!IsVip)
                {
                    // The expiry date is kept even for a non-VIP user, but the text ignores it. A
                    // VIP with an expiry date gets a year-month-day date in the text, and a VIP
                    // with no date is shown as lifetime.
                    VipStatusText = "暂未开通会员";
                }
                else
                {
                    if (VipExpiresAt.HasValue)
                    {
                        VipStatusText = $"VIP会员   {VipExpiresAt.Value:yyyy年MM月dd日}到期";
                    }
                    else
                    {
                        VipStatusText = "会员状态：终身会员";
                    }
                }
                
                // 检查是否需要重新加载头像
                if (!string.IsNullOrEmpty(user.WechatAvatar) && user.WechatAvatar != _avatarUrl)
                {
                    _avatarUrl = user.WechatAvatar;
                    // The task is discarded on purpose. LoadUserAvatarAsync catches its own
                    // exceptions, so nothing goes unobserved and this method does not wait for the
                    // network.
                    _ = LoadUserAvatarAsync(_avatarUrl);
                }
                
                // 刷新按钮命令状态
                ((DelegateCommand)RefreshMembershipCommand)?.RaiseCanExecuteChanged();
            }
            else
            {
                // 清空所有登录用户相关数据
                UserNickname = null;
                UserId = null;
                IsVip = false;
                VipExpiresAt = null;
                // Clearing _avatarUrl makes a later login with the same avatar URL load it again,
                // instead of leaving the default image set by SetDefaultAvatar below.
                _avatarUrl = null; // 清空头像URL关联检查
                
                // 设置默认显示文本
                DisplayText = "登录";
                
                // 清空VIP状态显示文本
                VipStatusText = string.Empty;
                
                // 设置默认头像
                SetDefaultAvatar();
                
                // 刷新按钮命令状态
                ((DelegateCommand)RefreshMembershipCommand)?.RaiseCanExecuteChanged();
            }
            
            // 刷新显示用户信息命令状态
            ((DelegateCommand)ShowUserInfoCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 异步加载用户头像
        /// </summary>
        private async Task LoadUserAvatarAsync(string avatarUrl)
        {
            // Both the URL and UserId are needed as arguments for the cache service, so a load
            // without them is skipped and the flag is never set.
            if (string.IsNullOrEmpty(avatarUrl) || string.IsNullOrEmpty(UserId))
                return;

            try
            {
                IsLoadingAvatar = true;
                
                var avatar = await _avatarCacheService.GetAvatarAsync(avatarUrl, UserId);
                
                // A null result, an exception or a URL that is no longer the current one (after a
                // logout or another login) leaves the current image in place. The finally block
                // always clears the loading flag.
                if (avatar != null && avatarUrl == _avatarUrl)
                {
                    UserAvatar = avatar;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsLoadingAvatar = false;
            }
        }

        /// <summary>
        /// 设置默认头像
        /// </summary>
        private void SetDefaultAvatar()
        {
            try
            {
                // 直接使用 pack URI 加载图片资源
                var packUri = new Uri("pack://application:,,,/Resources/Images/image.jpg");
                // OnLoad decodes the resource inside EndInit, so a missing or bad resource throws
                // inside this try and falls through to the placeholder. Freeze makes the image
                // read-only and usable from any thread.
                var imageBitmap = new BitmapImage();
                imageBitmap.BeginInit();
                imageBitmap.UriSource = packUri;
                imageBitmap.CacheOption = BitmapCacheOption.OnLoad;
                imageBitmap.EndInit();
                imageBitmap.Freeze();
                
                UserAvatar = imageBitmap;
            }
            catch (Exception)
            {
                // 如果加载失败，创建一个简单的占位符头像
                CreatePlaceholderAvatar();
            }
        }

        /// <summary>
        /// 创建占位符头像
        /// </summary>
        private void CreatePlaceholderAvatar()
        {
            try
            {
                // 创建一个简单的灰色圆形头像作为占位符
                var drawingVisual = new System.Windows.Media.DrawingVisual();
                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    // 绘制灰色背景圆形
                    var grayBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
                    // Drawn on a 36 by 36 canvas: the background circle is centred at (18,18) with
                    // radius 18 and fills it. The head circle is centred at (18,12) with radius 6.
                    // The body ellipse is centred at (18,26) with radii 10 by 8, so it reaches
                    // down to y 34.
                    drawingContext.DrawEllipse(grayBrush, null, new System.Windows.Point(18, 18), 18, 18);
                    
                    // 绘制简单的用户图标
                    var iconBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));
                    drawingContext.DrawEllipse(iconBrush, null, new System.Windows.Point(18, 12), 6, 6); // 头部
                    drawingContext.DrawEllipse(iconBrush, null, new System.Windows.Point(18, 26), 10, 8); // 身体
                }

                // 使用RenderTargetBitmap创建36x36的BitmapSource
                var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    36, 36, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                // The bitmap is 36 by 36 pixels at 96 DPI, so one pixel equals one drawing unit
                // and the shapes above map onto it unscaled.
                renderTargetBitmap.Render(drawingVisual);
                
                // 将RenderTargetBitmap转换为BitmapImage
                renderTargetBitmap.Freeze();
                
                // UserAvatar is typed BitmapImage and a RenderTargetBitmap is not one, so the
                // drawing is encoded to PNG in memory and decoded again as a BitmapImage.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
                
                using var memoryStream = new System.IO.MemoryStream();
                encoder.Save(memoryStream);
                memoryStream.Position = 0;
                
                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                // OnLoad reads the whole stream during EndInit, so the frozen image stays valid
                // after the using declaration disposes the MemoryStream at the end of the method.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                
                UserAvatar = bitmapImage;
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Detaches the only event handler, so the authentication service no longer holds this
            // instance. The main window view model calls this from its own Dispose.
            if (_authService != null)
            {
                _authService.AuthenticationChanged -= OnAuthenticationChanged;
            }
        }

        #endregion
    }
}
