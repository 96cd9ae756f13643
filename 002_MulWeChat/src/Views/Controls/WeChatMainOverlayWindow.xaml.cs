/*
 * Shows one shared overlay window over the main window's AppContainer element, or over the whole
 * main window when that element isn't found, and fades it in only for paid-edition users who are
 * not members and whose instance asks for the prompt. ShowAsync decides this through
 * ShouldShowVipDialog. On first use, ShouldShowVipDialog resolves the services and subscribes to
 * their events. Those events later hide the overlay when membership is bought, the free edition is
 * chosen or at most one main instance remains. While visible, the overlay follows parent moves and
 * target layout changes, converting screen positions with the DPI scale. Closing is turned into
 * hiding, so the one instance is reused.
 */
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using Prism.Ioc;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Threading;

namespace MulWeChat.Views.Controls
{
    /// <summary>
    /// 微信主面板浮窗窗口
    /// 在对应区域覆盖VIP升级浮窗
    /// </summary>
    public partial class WeChatMainOverlayWindow : Window
    {
        #region 单例实现

        /// <summary>
        /// Created lazily by Instance and never replaced, because OnClosing stops the window from
        /// really closing.
        /// </summary>
        private static WeChatMainOverlayWindow _instance;
        private static readonly object _lock = new object();

        private WeChatMainOverlayWindow()
        {
            InitializeComponent();
            // Starts fully transparent, so the first Show is invisible until ShowAsync's fade-in
            // raises Opacity to 1.
            Opacity = 0;
            // 不在构造函数中初始化事件监听器，延迟到第一次访问时
        }

        public static WeChatMainOverlayWindow Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the window exists,
                // and the inner test stops two threads that both saw null from building two
                // windows. In this file Instance is first read inside Dispatcher.InvokeAsync, so
                // the window is created on the UI thread.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new WeChatMainOverlayWindow();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region 位置管理

        /// <summary>
        /// 父窗口
        /// </summary>
        private Window _parentWindow;

        /// <summary>
        /// 目标元素（用于覆盖特定区域）
        /// </summary>
        private FrameworkElement _targetElement;

        /// <summary>
        /// 父窗口位置变更监听描述符
        /// </summary>
        private DependencyPropertyDescriptor _descriptor;

        /// <summary>
        /// 父窗口位置变更处理程序（关闭时用它取消监听）
        /// </summary>
        private EventHandler _positionHandler;

        /// <summary>
        /// 设置父窗口
        /// </summary>
        /// <param name="parentWindow">父窗口</param>
        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
            if (_parentWindow != null)
            {
                // Making the parent the Owner keeps the overlay above it and minimizes it together
                // with the parent.
                Owner = _parentWindow;
                CalcPosition(_parentWindow);
                // AutoMoving attaches the position listener only while _descriptor is null, so only
                // the first parent passed here gets it.
                AutoMoving(_parentWindow);
            }
        }

        /// <summary>
        /// 设置目标元素
        /// </summary>
        /// <param name="targetElement">目标元素</param>
        public void SetTargetElement(FrameworkElement targetElement)
        {
            _targetElement = targetElement;
            // Without a parent the element is stored but not positioned; ShowAsync positions it
            // after it has found the parent.
            if (_targetElement != null && _parentWindow != null)
            {
                CalcPositionForElement(_targetElement);
                AutoMovingForElement(_targetElement);
            }
        }

        /// <summary>
        /// 计算窗口位置（基于父窗口）
        /// </summary>
        private void CalcPosition(Window parent)
        {
            if (parent == null)
            {
                // With no parent the overlay covers the whole screen instead.
                WindowState = WindowState.Maximized;
                return;
            }

            // 获取父窗口的位置和大小
            var pos = parent.PointToScreen(new Point(0, 0));
            var dpiScale = WindowHelper.GetDpiScale(new WindowInteropHelper(parent).Handle);

            // PointToScreen returns device pixels, while Left and Top are device-independent
            // units, so the point is divided by the parent's DPI scale. If GetDpiScale returns
            // 1.5, a screen point of (300, 150) gives Left 200 and Top 100. ActualWidth and
            // ActualHeight are already device-independent and are copied unchanged.
            Left = pos.X / dpiScale;
            Top = pos.Y / dpiScale;
            Width = parent.ActualWidth;
            Height = parent.ActualHeight;
        }

        /// <summary>
        /// 计算窗口位置（基于目标元素）
        /// </summary>
        private void CalcPositionForElement(FrameworkElement targetElement)
        {
            if (targetElement == null || _parentWindow == null)
                return;

            // PointToScreen throws when the element isn't attached to a presentation source. In
            // that case the catch falls back to covering the whole parent.
            try
            {
                // 获取目标元素的绝对位置
                var pos = targetElement.PointToScreen(new Point(0, 0));
                // The scale comes from the parent window's handle, because an element inside the
                // window has no handle of its own.
                var dpiScale = WindowHelper.GetDpiScale(new WindowInteropHelper(_parentWindow).Handle);

                Left = pos.X / dpiScale;
                Top = pos.Y / dpiScale;
                Width = targetElement.ActualWidth;
                Height = targetElement.ActualHeight;
            }
            catch
            {
                // 如果计算失败，回退到基于父窗口的定位
                CalcPosition(_parentWindow);
            }
        }

        /// <summary>
        /// 设置自动跟随移动（基于父窗口）
        /// </summary>
        private void AutoMoving(Window parentWindow)
        {
            if (parentWindow != null && _descriptor == null)
            {
                // Watches the parent's Left and Top dependency properties with one stored handler;
                // the stored descriptor also marks that a listener is already attached.
                _descriptor = DependencyPropertyDescriptor.FromProperty(Window.LeftProperty, typeof(Window));
                _positionHandler = (o, handle) =>
                {
                    // Updates only while the overlay is visible, so the stored position can go
                    // stale while it is hidden. A set target element takes priority over the
                    // parent's client area.
                    if (o is Window parent && IsVisible)
                    {
                        if (_targetElement != null)
                        {
                            CalcPositionForElement(_targetElement);
                        }
                        else
                        {
                            var pos = parent.PointToScreen(new Point(0, 0));
                            var dpiScale = WindowHelper.GetDpiScale(new WindowInteropHelper(parent).Handle);

                            Left = pos.X / dpiScale;
                            Top = pos.Y / dpiScale;
                            Width = parent.ActualWidth;
                            Height = parent.ActualHeight;
                        }
                    }
                };
                _descriptor.AddValueChanged(parentWindow, _positionHandler);
                DependencyPropertyDescriptor.FromProperty(Window.TopProperty, typeof(Window)).AddValueChanged(parentWindow, _positionHandler);
            }
        }

        /// <summary>
        /// 设置自动跟随移动（基于目标元素）
        /// </summary>
        private void AutoMovingForElement(FrameworkElement targetElement)
        {
            if (targetElement == null)
                return;

            // 监听目标元素的位置变化
            targetElement.LayoutUpdated += (sender, e) =>
            {
                // LayoutUpdated is raised after every layout pass, not only for this element, so
                // this recalculation runs often while the overlay is visible.
                if (IsVisible)
                {
                    CalcPositionForElement(targetElement);
                }
            };

            // 监听目标元素的大小变化
            targetElement.SizeChanged += (sender, e) =>
            {
                if (IsVisible)
                {
                    CalcPositionForElement(targetElement);
                }
            };
        }

        #endregion

        #region 静态方法

        /// <summary>
        /// 显示浮窗
        /// </summary>
        /// <param name="processId">进程ID（可选）</param>
        public static async Task ShowAsync(int processId = 0)
        {
            // 检查是否应该显示VIP升级浮窗
            if (!ShouldShowVipDialog(processId))
            {
                // 如果不应该显示但当前已显示，则隐藏窗口
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The show condition is checked before dispatching, on the caller's thread.
                    // When the prompt isn't wanted, a visible overlay is faded out and a hidden
                    // one is left alone.
                    if (Instance.IsVisible)
                    {
                        // HideAsync is started on the thread pool without being awaited. It
                        // dispatches its own fade-out back to the UI thread, so ShowAsync returns
                        // before the fade finishes.
                        _ = Task.Run(async () => await HideAsync());
                    }
                });
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var overlay = Instance;

                // 如果父窗口为空，重新查找父窗口
                if (overlay._parentWindow == null)
                {
                    // The parent is matched by the runtime type name MainWindow among the open
                    // windows. If none matches, the parent stays null and CalcPosition maximizes
                    // the overlay.
                    foreach (Window window in System.Windows.Application.Current.Windows)
                    {
                        if (window.GetType().Name == "MainWindow")
                        {
                            overlay.SetParentWindow(window);
                            break;
                        }
                    }
                }

                // 如果目标元素为空，尝试重新查找
                if (overlay._targetElement == null && overlay._parentWindow != null)
                {
                    // Searched only once a parent exists; if its visual tree has no AppContainer,
                    // the overlay follows the whole parent.
                    var appContainer = FindAppContainer(overlay._parentWindow);
                    if (appContainer != null)
                    {
                        overlay.SetTargetElement(appContainer);
                    }
                }

                if (!overlay.IsVisible)
                {
                    // The position is recomputed after each Show because the move listeners skip
                    // updates while hidden.
                    overlay.Show();

                    // 如果有目标元素，基于目标元素计算位置
                    if (overlay._targetElement != null)
                    {
                        overlay.CalcPositionForElement(overlay._targetElement);
                    }
                    else
                    {
                        // 否则基于父窗口计算位置
                        overlay.CalcPosition(overlay._parentWindow);
                    }
                }

                // 淡入动画
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // From = 0 restarts the fade even when the overlay is already visible, so repeated
                // calls drop it back to transparent first. After finishing, the animation holds
                // Opacity at 1.
                overlay.BeginAnimation(OpacityProperty, animation);
            });
        }

        /// <summary>
        /// 隐藏浮窗
        /// </summary>
        public static async Task HideAsync()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var overlay = Instance;
                if (overlay.IsVisible)
                {
                    // 淡出动画
                    var animation = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };

                    // Hide runs only once the 300 ms fade-out completes. The animation keeps
                    // Opacity at 0, which matches the start of the next fade-in.
                    animation.Completed += (s, e) => overlay.Hide();
                    overlay.BeginAnimation(OpacityProperty, animation);
                }
            });
        }

        #endregion

        #region 动态显示控制

        /// <summary>
        /// Resolved once by InitializeEventListeners and shared by ShouldShowVipDialog and the
        /// event handlers.
        /// </summary>
        private static IMembershipStatusService _membershipService;
        private static IWeChatInstanceManagerService _instanceManagerService;
        private static IAppVersionModeService _appVersionModeService;
        /// <summary>
        /// Set only after all services have been resolved and subscribed, so a failed attempt is
        /// tried again on the next ShouldShowVipDialog call.
        /// </summary>
        private static bool _isEventListenersInitialized = false;

        /// <summary>
        /// 初始化事件监听器
        /// </summary>
        private static void InitializeEventListeners()
        {
            if (_isEventListenersInitialized)
                return;

            try
            {
                var container = ContainerLocator.Container;
                // Prism's Resolve throws for unregistered types; that lands in the catch and
                // leaves the flag false.
                _membershipService = container.Resolve<MulWeChat.Core.Services.Interfaces.IMembershipStatusService>();
                _instanceManagerService = container.Resolve<MulWeChat.Core.Services.Interfaces.IWeChatInstanceManagerService>();
                _appVersionModeService = container.Resolve<MulWeChat.Core.Services.Interfaces.IAppVersionModeService>();

                // 订阅会员状态变更事件
                _membershipService.MembershipStatusChanged += OnMembershipStatusChanged;

                // 订阅微信实例变更事件
                _instanceManagerService.InstanceChanged += OnInstanceChanged;

                // 订阅版本模式变更事件
                if (_appVersionModeService != null)
                {
                    _appVersionModeService.ModeChanged += OnAppVersionModeChanged;
                }

                _isEventListenersInitialized = true;
            }
            catch (Exception ex)
            {
                // 如果服务解析失败，记录日志但不影响正常功能
                System.Diagnostics.Debug.WriteLine($"[WeChatMainOverlayWindow] 事件监听器初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 会员状态变更处理
        /// </summary>
        private static async void OnMembershipStatusChanged(object sender, MulWeChat.Core.Services.Interfaces.MembershipStatusChangedEventArgs e)
        {
            // Only becoming a member hides the overlay; losing membership shows nothing until the
            // next ShowAsync call. The handler is async void, and HideAllAsync catches its own
            // exceptions.
            if (e.IsVip)
            {
                // 用户购买会员后，隐藏所有浮窗
                await HideAllAsync();
            }
        }

        /// <summary>
        /// 版本模式变更处理
        /// </summary>
        private static async void OnAppVersionModeChanged(object sender, MulWeChat.Core.Services.Interfaces.AppVersionModeChangedEventArgs e)
        {
            // Any other pricing mode leaves the overlay as it is.
            if (e.Mode == MulWeChat.Core.Services.Interfaces.AppPricingMode.Free)
            {
                // 切换为免费版后，隐藏所有浮窗
                await HideAllAsync();
            }
        }

        /// <summary>
        /// 微信实例变更处理
        /// </summary>
        private static async void OnInstanceChanged(object sender, Core.Models.WeChatInstanceChangedEventArgs e)
        {
            // 当微信实例变更时，重新评估是否需要显示浮窗
            // 如果主窗口实例不超过一个，隐藏所有浮窗
            if (_instanceManagerService != null)
            {
                // Counts only windows of Main type. With two main windows and one other, the count
                // is 2 and the overlay stays; with zero or one main window, it is hidden.
                var instances = _instanceManagerService.GetWeChatInstances();
                var mainInstances = instances.Where(i => i.WindowType == MulWeChat.Core.Models.WeChatWindowType.Main).ToList();

                if (mainInstances.Count <= 1)
                {
                    await HideAllAsync();
                }
            }
        }

        /// <summary>
        /// 隐藏所有浮窗（异步）
        /// </summary>
        private static async Task HideAllAsync()
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Hides at once without the fade, so Opacity keeps its current value; the next
                    // ShowAsync fade still starts from 0. The constructor is private and only
                    // Instance calls it, so this list holds at most one window.
                    var overlays = Application.Current.Windows.OfType<WeChatMainOverlayWindow>().Where(w => w.IsVisible).ToList();
                    foreach (var overlay in overlays)
                    {
                        overlay.Hide();
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[WeChatMainOverlayWindow] 异步隐藏所有浮窗失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 判断是否应该显示VIP升级浮窗
        /// </summary>
        /// <param name="processId">进程ID（可选）</param>
        /// <returns>是否应该显示</returns>
        private static bool ShouldShowVipDialog(int processId = 0)
        {
            // The checks run in order and the first decisive one wins: free edition, then
            // membership, then the instance's own flag. Example: in paid mode, a non-member whose
            // processId 1234 is found with ShouldShowVipDialog true gets true. A null version mode
            // service skips the edition check.
            try
            {
                // 确保事件监听器已初始化
                InitializeEventListeners();

                // 检查是否为付费版
                if (_appVersionModeService != null && !_appVersionModeService.IsPaidMode)
                {
                    // 免费版不显示VIP升级浮窗
                    return false;
                }

                // 检查当前会员状态
                if (_membershipService?.IsVip == true)
                {
                    // 用户已购买会员，不显示升级浮窗
                    return false;
                }

                // 检查特定微信实例是否应该显示VIP对话框
                if (processId > 0)
                {
                    // A null instance manager, processId 0 or an unknown process all fall through
                    // to false.
                    var instance = _instanceManagerService?.FindWeChatInstance(processId);
                    if (instance != null)
                    {
                        return instance.ShouldShowVipDialog;
                    }
                }

                // 未找到对应实例时不显示
                return false;
            }
            catch (Exception ex)
            {
                // Any exception from the services also counts as do not show.
                System.Diagnostics.Debug.WriteLine($"[WeChatMainOverlayWindow] 检查VIP显示条件失败: {ex.Message}");
                // 发生异常时不显示，避免影响用户体验
                return false;
            }
        }

        #endregion

        #region 窗口事件

        private void Window_Activated(object sender, EventArgs e)
        {

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clearing _descriptor lets AutoMoving attach a listener again for a later parent.
            if (_descriptor != null && _parentWindow != null)
            {
                _descriptor.RemoveValueChanged(_parentWindow, _positionHandler);
                DependencyPropertyDescriptor.FromProperty(Window.TopProperty, typeof(Window)).RemoveValueChanged(_parentWindow, _positionHandler);
                _descriptor = null;
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {

        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 查找AppContainer元素
        /// </summary>
        private static FrameworkElement FindAppContainer(DependencyObject parent)
        {
            if (parent == null) return null;

            // Depth-first, pre-order search: each child is tested, then its subtree is searched
            // before the next sibling, and the first AppContainer in that order is returned.
            // Matching uses only the runtime type name, so a type named AppContainer in any
            // namespace matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is FrameworkElement element && element.GetType().Name == "AppContainer")
                {
                    return element;
                }

                var result = FindAppContainer(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        #endregion

        #region 重写方法

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // 不关闭窗口，而是隐藏
            e.Cancel = true;
            // Cancelling and hiding keeps the singleton alive, so Instance never returns a closed
            // window, which WPF could not show again.
            Hide();
        }

        #endregion
    }
}
