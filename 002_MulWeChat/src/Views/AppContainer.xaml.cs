/*
 * Hosts the chat client's windows in a Windows Forms panel inside a WPF user control, and uses a
 * keyboard hook to minimize the app. The constructor builds the panel and resolves services from
 * the Prism container. It then gives the panel to the embedding service and passes that service's
 * embed-status events on as AppContainerEmbedEventArgs. Once the control is in a window, it
 * follows that window's moves and installs a low-level keyboard hook, which is removed when the
 * window closes.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Text.Json;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Services;
using MulWeChat.Core.Models;
using Prism.Ioc;
using MulWeChat.Infrastructure.WinAPI;
using MulWeChat;
using MulWeChat.Core.Utils;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MulWeChat.Views
{
    /// <summary>
    /// AppContainer.xaml 的交互逻辑
    /// </summary>
    public partial class AppContainer : UserControl
    {
        private System.Windows.Forms.Panel panel;
        /// <summary>
        /// Zero means no hook is installed; InstallKeyboardHook only installs when this is Zero, so
        /// a second call adds no second hook.
        /// </summary>
        private IntPtr keyboardHook = IntPtr.Zero;
        private Window parentWindow;
        /// <summary>
        /// Set to Zero here; no code in this file changes it.
        /// </summary>
        private IntPtr currentEmbeddedWindow = IntPtr.Zero;
        private LowLevelKeyboardProc keyboardProc;
        private readonly IWeChatInstanceManagerService weChatInstanceManagerService;
        private readonly IWeChatDetectionService weChatDetectionService;
        private readonly IWindowEmbeddingService windowEmbeddingService;

        // 添加嵌入状态改变事件
        public event EventHandler<AppContainerEmbedEventArgs> EmbedStatusChanged;
        
        public AppContainer()
        {
            InitializeComponent();
            // Must run before Initialize(panel) below, because panel stays null until
            // InitializePanel creates it.
            InitializePanel();
            
            // 获取并配置窗口嵌入服务
            weChatInstanceManagerService = ContainerLocator.Container.Resolve<IWeChatInstanceManagerService>();
            weChatDetectionService = ContainerLocator.Container.Resolve<IWeChatDetectionService>();
            windowEmbeddingService = ContainerLocator.Container.Resolve<IWindowEmbeddingService>();
            // The embedding service receives this panel as the surface it embeds client windows
            // into.
            windowEmbeddingService.Initialize(panel);
            
            // 订阅窗口嵌入服务的状态变化事件
            windowEmbeddingService.EmbedStatusChanged += OnWindowEmbeddingServiceStatusChanged;
            
            // 保存keyboardProc引用，防止被垃圾回收
            keyboardProc = KeyboardHookProc;

            // 订阅窗口事件
            this.Loaded += (s, e) =>
            {
                // GetWindow returns null if the control is not inside a window; in that case no
                // move tracking and no keyboard hook are set up.
                parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                {
                    // Removed first, so a second load of the control does not attach them twice.
                    parentWindow.LocationChanged -= ParentWindow_LocationChanged;
                    parentWindow.LocationChanged += ParentWindow_LocationChanged;

                    // 窗口关闭事件
                    parentWindow.Closing -= ParentWindow_Closing;
                    parentWindow.Closing += ParentWindow_Closing;

                    // 安装键盘钩子
                    InstallKeyboardHook();
                }
            };
        }
        
        // 父窗口位置变化处理
        private void ParentWindow_LocationChanged(object sender, EventArgs e)
        {
            // Repositioning is skipped when nothing is embedded, so a move of the host window
            // alone does no extra work.
            if (windowEmbeddingService.HasEmbeddedWindows())
            {
                windowEmbeddingService.RefreshWindowPosition();
            }
            
            // The client version is detected again on every LocationChanged event; only Version39
            // triggers the maximize step.
            var version = weChatDetectionService.DetectWeChatVersion();
            //添加微信3.9窗口最大化逻辑
            if(version == WeChatVersion.Version39)
                EnsureWeChatWindowMaximized();
        }
        
        // 处理窗口嵌入服务的状态变化事件
        private void OnWindowEmbeddingServiceStatusChanged(object sender, Core.Services.Interfaces.EmbedEventArgs e)
        {
            // 转发状态变化事件
            EmbedStatusChanged?.Invoke(this, new AppContainerEmbedEventArgs
            {
                IsEmbedded = e.IsEmbedded
            });
        }
        
        // 初始化WinForms Panel
        private void InitializePanel()
        {
            panel = new System.Windows.Forms.Panel();
            // Fill docking makes the panel track the host element's size, so embedded windows get
            // the whole area.
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            // The XAML host element places the WinForms panel in the WPF visual tree.
            winFormHost.Child = panel;
        }
        
        // 安装键盘钩子
        private void InstallKeyboardHook()
        {
            if (keyboardHook == IntPtr.Zero)
            {
                // The using blocks dispose the Process and ProcessModule objects once the module
                // name has been read.
                using (var process = Process.GetCurrentProcess())
                using (var module = process.MainModule)
                {
                    // Thread id 0 with WH_KEYBOARD_LL makes the hook global, so keyboardProc sees
                    // keystrokes from every thread on the desktop.
                    keyboardHook = User32.SetWindowsHookEx(
                        User32.WH_KEYBOARD_LL,
                        keyboardProc,
                        User32.GetModuleHandle(module.ModuleName),
                        0);
                }
            }
        }

        // 最小化应用程序
        private void MinimizeApplication()
        {
            try
            {
                // 获取主窗口
                Window mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // 首先尝试检测微信版本，如果是微信4.0系列版本，通过调用MainWindow的方法来最小化到托盘
                    var version = weChatDetectionService.DetectWeChatVersion();
                    // For Version40, the private instance method HandleMinimizeRequest on the main
                    // window's runtime type is called by reflection. If no such method exists, the
                    // window is simply minimized.
                    if (version == WeChatVersion.Version40)
                    {
                        // 使用反射调用MainWindow的HandleMinimizeRequest方法
                        MethodInfo handleMinimizeMethod = mainWindow.GetType().GetMethod("HandleMinimizeRequest", 
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        
                        if (handleMinimizeMethod != null)
                        {
                            handleMinimizeMethod.Invoke(mainWindow, null);
                        }
                        else
                        {
                            // 如果反射失败，回退到标准最小化
                            mainWindow.WindowState = WindowState.Minimized;
                        }
                    }
                    else
                    {
                        // 非微信4.0系列版本使用标准最小化
                        mainWindow.WindowState = WindowState.Minimized;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown inside the reflected call, is only written to
                // debug output, so a failed minimize never reaches the hook caller.
                System.Diagnostics.Debug.WriteLine($"最小化窗口失败：{ex.Message}");
            }
        }
        
        // 父窗口关闭事件处理
        private void ParentWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 卸载键盘钩子
            UninstallKeyboardHook();
        }
    }
    
    /// <summary>
    /// 微信实例嵌入状态变化事件参数
    /// </summary>
    public class AppContainerEmbedEventArgs : EventArgs
    {
        /// <summary>
        /// 是否已嵌入
        /// </summary>
        public bool IsEmbedded { get; set; }
    }
}
