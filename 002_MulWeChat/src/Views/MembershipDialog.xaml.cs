/*
 * Shows the membership purchase dialog: the constructor resolves services from the running Prism
 * container, builds and binds its view model, and starts view-model initialization and a WebView2
 * payment view without awaiting either. The WebView2 keeps its data in its own folder and has page
 * margins and scrollbars removed after each successful navigation. When the view model asks to
 * close, a retention dialog is shown in paid mode, and Unloaded detaches from the view model.
 */
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.ViewModels;
using Prism.Ioc;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace MulWeChat.Views
{
    /// <summary>
    /// 会员开通对话框
    /// </summary>
    public partial class MembershipDialog : UserControl
    {
        private readonly MembershipDialogViewModel? _viewModel;
        private readonly IAppVersionModeService? _appVersionModeService;

        public MembershipDialog()
        {
            InitializeComponent();

            // Requires Application.Current to be the Prism application; the view model is
            // constructed by hand with the resolved services rather than by the container.
            var app = Application.Current as Prism.PrismApplicationBase;
            var paymentService = app.Container.Resolve<IPaymentService>();
            var userAuthService = app.Container.Resolve<IUserAuthenticationService>();
            var membershipStatusService = app.Container.Resolve<IMembershipStatusService>();
            var pricingCacheService = app.Container.Resolve<IPricingCacheService>();
            _appVersionModeService = app.Container.Resolve<IAppVersionModeService>();
            
            _viewModel = new MembershipDialogViewModel(paymentService, userAuthService, membershipStatusService, pricingCacheService);
            DataContext = _viewModel;
            
            // 订阅 ViewModel 的关闭对话框事件
            _viewModel.CloseDialogRequested += OnCloseDialogRequested;
            
            // 初始化支付宝 WebView2 控件
            _ = InitializeAlipayWebView2Async();
            
            // 异步初始化 ViewModel
            _ = InitializeViewModelAsync();
        }

        private async Task InitializeViewModelAsync()
        {
            try
            {
                // Failures are swallowed, so an initialization error never reaches the
                // fire-and-forget caller.
                await _viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Called on every Unloaded, which can happen more than once; removing an already removed
        /// handler has no effect, and the view model's Cleanup runs each time.
        /// </summary>
        public void Cleanup()
        {
            if (_viewModel != null)
            {
                _viewModel.CloseDialogRequested -= OnCloseDialogRequested;
                _viewModel.Cleanup();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Cleanup();
        }

        /// <summary>
        /// 初始化支付宝Webview2 控件（独立于微信）
        /// </summary>
        private async Task InitializeAlipayWebView2Async()
        {
            try
            {
                var appDataPath = AppDataPathManager.DataDirectory;
                // "Alipay" keeps this dialog's browser profile apart from the "AlipayRetention"
                // folder RetentionDialog uses.
                var webView2DataPath = Path.Combine(appDataPath, "WebView2", "Alipay");
                
                if (!Directory.Exists(webView2DataPath))
                {
                    Directory.CreateDirectory(webView2DataPath);
                }
                
                // A null browser folder uses the installed WebView2 runtime; NavigationCompleted
                // is attached only after the core is ready, and any failure, such as a missing
                // runtime, is reported in a message box.
                var env = await CoreWebView2Environment.CreateAsync(null, webView2DataPath);
                await AlipayWebView.EnsureCoreWebView2Async(env);
                
                // 订阅Webview2 导航完成事件以注入 CSS
                AlipayWebView.NavigationCompleted += AlipayWebView_NavigationCompleted;

                // 初始化完成后才导航：支付宝订单地址出现或变化时打开支付页面
                PaymentPageNavigation.Follow(AlipayWebView, _viewModel, nameof(MembershipDialogViewModel.AlipayPaymentUrl), () => _viewModel?.AlipayPaymentUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"支付宝WebView2初始化失败。\n\n错误信息: {ex.Message}\n\n请确保系统已安装WebView2运行时。", 
                    "WebView2错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Webview2 导航完成后注入CSS样式（独立于微信）
        /// </summary>
        private async void AlipayWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations are skipped; the script resets margin, padding and overflow on
            // html and body after every successful page load.
            if (e.IsSuccess)
            {
                try
                {
                    // 注入CSS以优化页面适配（支付宝特定的CSS）
                    var css = @"document.body.style.overflow = 'hidden';
                                    document.body.style.margin = '0';
                                    document.body.style.padding = '0';
                                    document.documentElement.style.overflow = 'hidden';
                                    document.documentElement.style.margin = '0';
                                    document.documentElement.style.padding = '0';
                                    ";
                    
                    await AlipayWebView.CoreWebView2.ExecuteScriptAsync(css);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// ViewModel 请求关闭对话框时触发
        /// </summary>
        private void OnCloseDialogRequested()
        {
            // 判断是否付费版（通过 IAppVersionModeService 判断）
            if (_appVersionModeService == null || _appVersionModeService.IsPaidMode)
            {
                // Not awaited: the retention dialog starts and this handler returns at once. It is
                // shown when the mode service is missing or reports paid mode, using the
                // "retention" package set.
                ShowRetentionDialogAsync();
            }
        }

        /// <summary>
        /// 显示权益展示窗口
        /// </summary>
        private async Task ShowRetentionDialogAsync()
        {
            try
            {
                await Views.Controls.OverlayWindow.ShowDialogAsync(new RetentionDialog("retention"));
            }
            catch (Exception ex)
            {
                
            }
        }

    }
}
