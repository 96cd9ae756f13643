/*
 * Keeps one shared overlay window, owned by the main window, and shows dialog content on it either
 * through a named DialogHost identifier or as a separate OwnedDialogWindow. Every show call adds
 * to a shared operation count, sizes the overlay to the parent, shows it at zero opacity, fades it
 * in and awaits the dialog. It then lowers the count, and only when the count is zero and none of
 * the three known hosts is open does it restore focus, fade out and hide. Handlers on the parent's
 * move, resize and state events keep the overlay aligned, and hide it along with every dialog when
 * the parent is minimized or leaves all screens. Static entry points call Initialize first, so the
 * shared instance always exists before use.
 */
using MaterialDesignThemes.Wpf;
using MulWeChat.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace MulWeChat.Views.Controls;

/// <summary>
/// OverlayWindow.xaml 的交互逻辑
/// </summary>
public partial class OverlayWindow : Window
{
    //存储OverlayWindow的静态实例，用于全局访问
    private static OverlayWindow? _instance;

    //存储主窗口的引用
    private Window? _parentWindow;

    //标记遮罩层是否已经显示
    private bool _isOverlayVisible = false;

    //标记遮罩层是否正在进行淡入淡出动画
    private bool _isFading = false;

    //用于存储当前所有对话框操作的状态
    private int _dialogOperationCount = 0;

    //为线程安全添加锁对象
    private readonly object _dialogCountLock = new object();

    /// <summary>
    /// 构建窗口
    /// </summary>
    private OverlayWindow(Window parentWindow)
    {
        InitializeComponent();
        _parentWindow = parentWindow;
        Owner = _parentWindow;
        SetupOverlay();
        if (_parentWindow != null)
        {
            _parentWindow.LocationChanged += ParentWindow_LocationChanged;
            _parentWindow.SizeChanged += ParentWindow_SizeChanged;
            _parentWindow.StateChanged += ParentWindow_StateChanged;
            // Closing the parent closes the overlay, whose OnClosed then detaches these handlers
            // and clears the shared instance.
            _parentWindow.Closed += (s, e) => Close();
        }
    }

    /// <summary>
    /// 设置遮罩
    /// </summary>
    private void SetupOverlay()
    {
        if (_parentWindow == null) return;
        // A minimized or off-screen parent hides the overlay instead of sizing it, so it never
        // appears where the parent cannot be seen.
        if (_parentWindow.WindowState == WindowState.Minimized)
        {
            Hide();
            return;
        }
        if (IsWindowOffScreen())
        {
            Hide();
            return;
        }
        // The overlay is forced to Normal so the position and size set below are not overridden by
        // a maximized state.
        WindowState = WindowState.Normal;
        if (_parentWindow.WindowState == WindowState.Maximized)
        {
            // A maximized parent is matched by the working area of the monitor holding its handle,
            // so the overlay fills what that window covers.
            var helper = new WindowInteropHelper(_parentWindow);
            var screen = WinForms.Screen.FromHandle(helper.Handle);
            var workingArea = screen.WorkingArea;
            // The working area is in device pixels; the DPI scale turns it into WPF units.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(_parentWindow);
            Left = workingArea.Left / dpi.DpiScaleX;
            Top = workingArea.Top / dpi.DpiScaleY;
            Width = workingArea.Width / dpi.DpiScaleX;
            Height = workingArea.Height / dpi.DpiScaleY;
        }
        else
        {
            Left = _parentWindow.Left;
            Top = _parentWindow.Top;
            // Rendered sizes are used because Width and Height may be unset.
            Width = _parentWindow.ActualWidth;
            Height = _parentWindow.ActualHeight;
        }
    }

    /// <summary>
    /// 向通用对话框展示内容
    /// </summary>
    public async Task<object> ShowDialogAsync(object content, string dialogHostIdentifier)
    {
        // Counted before any await, so a finally block of another dialog ending meanwhile sees
        // this one and keeps the overlay up.
        lock (_dialogCountLock)
            _dialogOperationCount++;
        SetupOverlay();
        // A running fade-out (the overlay is still marked visible while it fades) and the hide
        // after it finish first, so this dialog shows and fades in the overlay itself.
        while (_isFading && _isOverlayVisible)
            await Task.Delay(10);
        // The overlay is shown at zero opacity only when it is neither visible nor fading;
        // otherwise the one already shown is reused.
        if (!_isOverlayVisible && !_isFading)
        {
            Opacity = 0;
            Show();
        }
        try
        {
            // An already open host is closed first and given a moment to finish, so the new Show
            // does not meet an open host.
            if (DialogHost.IsDialogOpen(dialogHostIdentifier))
            {
                DialogHost.Close(dialogHostIdentifier);
                await Task.Delay(50);
            }
            // The dialog starts before the fade-in and is awaited only after it; the task ends
            // when the dialog closes and yields the value it was closed with.
            var dialogTask = DialogHost.Show(content, dialogHostIdentifier);
            await Task.Delay(10);
            await FadeInAsync();
            return await dialogTask;
        }
        finally
        {
            lock (_dialogCountLock)
                _dialogOperationCount--;
            // The short delay lets a dialog opened right after this one register as open, so the
            // overlay is not faded out beneath it.
            await Task.Delay(10);
            if (_dialogOperationCount == 0 && !DialogHost.IsDialogOpen("RootDialog")
                && !DialogHost.IsDialogOpen("NestedDialog") && !DialogHost.IsDialogOpen("GlobalDialog"))
            {
                RestoreParentWindowFocus();
                await FadeOutAsync();
                Hide();
            }
        }
    }

    /// <summary>
    /// 向 OverlayWindow 展示“独立弹窗”
    /// </summary>
    public async Task<object?> ShowOwnedDialogAsync(UserControl content)
    {
        lock (_dialogCountLock)
            _dialogOperationCount++;
        SetupOverlay();
        while (_isFading && _isOverlayVisible)
            await Task.Delay(10);
        if (!_isOverlayVisible && !_isFading)
        {
            Opacity = 0;
            Show();
        }
        OwnedDialogWindow? dialogWindow = null;
        // Completed from the window's Closed handler, because the dialog window is shown
        // modelessly and gives nothing to await.
        var tcs = new TaskCompletionSource<object?>();
        try
        {
            // The fade-in finishes before the dialog window is created, so it appears over a fully
            // dimmed parent.
            await FadeInAsync();
            dialogWindow = new OwnedDialogWindow { Owner = this };
            // A view model of this type gets a callback that stores its accepted value as the
            // window's result and closes the window.
            if (content?.DataContext is DisclaimerDialogViewModel vm)
            {
                vm.CloseDialogAction = (accepted) => { dialogWindow.CloseWithResult(accepted); };
            }
            dialogWindow.SetContent(content);
            // Repeats the teardown of ShowDialogAsync, then hands back the stored result, which is
            // null when the window closed other than through CloseWithResult.
            dialogWindow.Closed += async (s, e) =>
            {
                object? result = dialogWindow.DialogResultObject;
                lock (_dialogCountLock)
                    _dialogOperationCount--;
                await Task.Delay(10);
                if (_dialogOperationCount == 0 && !DialogHost.IsDialogOpen("RootDialog")
                    && !DialogHost.IsDialogOpen("NestedDialog") && !DialogHost.IsDialogOpen("GlobalDialog"))
                {
                    RestoreParentWindowFocus();
                    await FadeOutAsync();
                    Hide();
                }
                tcs.TrySetResult(result);
            };
            dialogWindow.Show();
            return await tcs.Task;
        }
        catch (Exception)
        {
            // On failure the count is lowered and the overlay hidden without checking for other
            // open dialogs, and null is returned.
            lock (_dialogCountLock)
                _dialogOperationCount--;
            if (dialogWindow != null && dialogWindow.IsVisible)
                dialogWindow.Close();
            await FadeOutAsync();
            Hide();
            RestoreParentWindowFocus();
            return null;
        }
    }

    /// <summary>
    /// 新增事件处理：当主窗口移动时
    /// </summary>
    private void ParentWindow_LocationChanged(object? sender, EventArgs e)
    {
        if (_parentWindow == null) return;
        // Leaving every screen is treated like minimizing: dialogs close and the overlay hides.
        if (IsWindowOffScreen())
        {
            HandleParentWindowMinimized();
            return;
        }
        if (IsVisible)
            SetupOverlay();
    }

    /// <summary>
    /// 新增事件处理：当主窗口大小改变时
    /// </summary>
    private void ParentWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (IsVisible)
            SetupOverlay();
    }

    /// <summary>
    /// 新增事件处理：当主窗口状态改变时
    /// </summary>
    private void ParentWindow_StateChanged(object? sender, EventArgs e)
    {
        if (_parentWindow == null) return;
        // Deferred through the dispatcher so the handler sees the settled state before acting.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_parentWindow.WindowState == WindowState.Minimized)
            {
                HandleParentWindowMinimized();
                return;
            }
            if (IsVisible)
                SetupOverlay();
        }));
    }

    /// <summary>
    /// 窗口焦点还原
    /// </summary>
    private void RestoreParentWindowFocus()
    {
        try
        {
            // Nothing happens when the parent is already active.
            if (_parentWindow != null && !_parentWindow.IsActive)
            {
                // 如果主窗口处于虚拟最小化状态，则跳过焦点还原
                if (_parentWindow is MainWindow mw && mw.IsInFakeMinimized)
                {
                    return; // 关键：保持任务栏可见
                }
                // Activation is queued on the parent's dispatcher, and any exception is swallowed
                // so a focus failure never breaks dialog teardown.
                _parentWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _parentWindow.Activate();
                        _parentWindow.Focus();
                        // 如果窗口被最小化，恢复它
                        if (_parentWindow.WindowState == WindowState.Minimized)
                        {
                            _parentWindow.WindowState = WindowState.Normal;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 判断主窗口是否已经离开了有效显示区域
    /// </summary>
    private bool IsWindowOffScreen()
    {
        if (_parentWindow == null) return false;
        try
        {
            // Example: on one 1920×1080 monitor at 0,0, a parent at Left 1920 with width 800 gives
            // 1920 < 1920 false, so there is no intersection and the parent counts as off screen.
            var screens = WinForms.Screen.AllScreens;
            double windowLeft = _parentWindow.Left;
            double windowTop = _parentWindow.Top;
            double windowRight = windowLeft + _parentWindow.ActualWidth;
            double windowBottom = windowTop + _parentWindow.ActualHeight;
            bool inAnyScreen = false;
            foreach (var screen in screens)
            {
                var workingArea = screen.Bounds;
                bool intersects = windowRight > workingArea.Left && windowLeft < workingArea.Right
                    && windowBottom > workingArea.Top && windowTop < workingArea.Bottom;
                if (intersects)
                {
                    inAnyScreen = true;
                    break;
                }
            }
            // Coordinates beyond ±10000 count as off screen even when a monitor intersects the
            // window.
            bool isOffScreen = windowLeft < -10000 || windowTop < -10000 || windowLeft > 10000 || windowTop > 10000;
            return !inAnyScreen || isOffScreen;
        }
        catch (Exception)
        {
            // Any error reports on screen, so a failed check never hides the overlay.
            return false;
        }
    }

    /// <summary>
    /// 最小化后隐藏
    /// </summary>
    private async void HandleParentWindowMinimized()
    {
        try
        {
            // Closing each host completes its pending ShowDialogAsync, whose finally block lowers
            // the count.
            if (DialogHost.IsDialogOpen("RootDialog")) DialogHost.Close("RootDialog");
            if (DialogHost.IsDialogOpen("NestedDialog")) DialogHost.Close("NestedDialog");
            if (DialogHost.IsDialogOpen("GlobalDialog")) DialogHost.Close("GlobalDialog");
            // Every visible OwnedDialogWindow in the application is closed, not only those owned
            // here; each Close raises its Closed handler.
            var owned = System.Windows.Application.Current.Windows.OfType<OwnedDialogWindow>()
                .Where(w => w.IsVisible).ToList();
            foreach (var dw in owned)
            {
                try { dw.Close(); } catch { }
            }
            // The fade runs only for a visible overlay; after an error the overlay is hidden at
            // once.
            if (_isOverlayVisible)
            {
                await FadeOutAsync();
                Hide();
            }
        }
        catch (Exception)
        {
            Hide();
        }
    }

    /// <summary>
    /// 窗口关闭时的清理
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_parentWindow != null)
        {
            _parentWindow.LocationChanged -= ParentWindow_LocationChanged;
            _parentWindow.SizeChanged -= ParentWindow_SizeChanged;
            _parentWindow.StateChanged -= ParentWindow_StateChanged;
        }
        _instance = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// 淡入动画
    /// </summary>
    private async Task FadeInAsync()
    {
        // Sixteen steps take opacity from 0 to 1 in fifteenths, with at least 10 ms between steps.
        if (_isFading) return;
        _isFading = true;
        try
        {
            int steps = 15;
            double targetOpacity = 1.0;
            for (int i = 0; i <= steps; i++)
            {
                Opacity = (i / (double)steps) * targetOpacity;
                await Task.Delay(10);
            }
            _isOverlayVisible = true;
        }
        finally
        {
            _isFading = false;
        }
    }

    /// <summary>
    /// 淡出动画
    /// </summary>
    private async Task FadeOutAsync()
    {
        if (_isFading) return;
        _isFading = true;
        try
        {
            // Eleven steps take opacity from 1 to 0 in tenths.
            int steps = 10;
            for (int i = steps; i >= 0; i--)
            {
                Opacity = i / (double)steps;
                await Task.Delay(10);
            }
            _isOverlayVisible = false;
        }
        finally
        {
            _isFading = false;
        }
    }

    /// <summary>
    /// 初始化微信管理工具箱的遮罩
    /// </summary>
    public static void Initialize()
    {
        Window mainWindow = System.Windows.Application.Current.MainWindow;
        if (mainWindow == null)
            throw new InvalidOperationException("无法找到主窗口");
        // The main window is shown first because WPF will not accept, as owner, a window that has
        // never been shown.
        if (!mainWindow.IsVisible)
            mainWindow.Show();
        if (_instance == null || !_instance.IsLoaded)
        {
            // Showing at zero opacity, laying out and hiding loads the visual tree, so its
            // DialogHosts exist before the first dialog and nothing flashes.
            _instance = new OverlayWindow(mainWindow);
            _instance.Opacity = 0;
            _instance.Show();
            _instance.UpdateLayout();
            _instance.Hide();
            _instance.Opacity = 1;
        }
    }

    /// <summary>
    /// 获取全局遮罩实例
    /// </summary>
    public static OverlayWindow GetInstance()
    {
        Initialize();
        return _instance!;
    }

    /// <summary>
    /// 通用：在现有 OverlayWindow 上展示指定 DialogHost 的内容
    /// </summary>
    private static async Task<object> ShowOnInstanceAsync(object content, string identifier)
    {
        Initialize();
        // Every static entry point funnels here, so each one creates the overlay if needed before
        // using it.
        return await _instance!.ShowDialogAsync(content, identifier)!;
    }

    /// <summary>
    /// 旧入口（兼容）：展示到 RootDialog
    /// </summary>
    public static Task<object> ShowDialogAsync(object content)
        => ShowOnInstanceAsync(content, "RootDialog");

    /// <summary>
    /// 旧入口（兼容）：展示到 GlobalDialog
    /// </summary>
    public static Task<object> ShowGlobalDialogAsync(object content)
        => ShowOnInstanceAsync(content, "GlobalDialog");

    /// <summary>
    /// 旧入口（兼容）：展示到 NestedDialog
    /// </summary>
    public static Task<object> ShowNestedDialogAsync(object content)
        => ShowOnInstanceAsync(content, "NestedDialog");

    /// <summary>
    /// 独立弹窗：带所有者/不模态
    /// </summary>
    public static Task<object?> ShowOwnedContentDialogAsync(UserControl content)
    {
        Initialize();
        return _instance!.ShowOwnedDialogAsync(content);
    }
}
