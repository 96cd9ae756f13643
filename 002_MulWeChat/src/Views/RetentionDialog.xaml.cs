/*
 * Shows the retention offer: the constructor resolves payment, authentication, membership and
 * pricing services from the Prism container and builds a view model for the requested package
 * type, then starts its initialization and the WebView2 payment view without awaiting either. The
 * browser uses its own data folder and removes page margins and scrollbars after each successful
 * navigation, and Unloaded triggers the view model's cleanup.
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
    /// 会员权益展示窗口
    /// </summary>
    public partial class RetentionDialog : UserControl
    {
        private readonly RetentionDialogViewModel? _viewModel;

        /// <summary>
        /// 初始化权益展示窗口
        /// </summary>
        /// <param name="packageType">套餐类型：retention（终身/年付两选一）或 uninstall_retention（月付/季付两选一）</param>
        public RetentionDialog(string packageType = "retention")
        {
            InitializeComponent();

            // Requires Application.Current to be the Prism application; packageType is passed
            // unchanged to the view model, defaulting to "retention".
            var app = Application.Current as Prism.PrismApplicationBase;
            var paymentService = app.Container.Resolve<IPaymentService>();
            var userAuthService = app.Container.Resolve<IUserAuthenticationService>();
            var membershipStatusService = app.Container.Resolve<IMembershipStatusService>();
            var pricingCacheService = app.Container.Resolve<IPricingCacheService>();
            
            _viewModel = new RetentionDialogViewModel(paymentService, userAuthService, membershipStatusService, pricingCacheService, packageType);
            DataContext = _viewModel;
            
            // 异步初始化 ViewModel
            _ = InitializeViewModelAsync();
            
            // 初始化支付宝 WebView2 控件
            _ = InitializeAlipayWebView2Async();
        }

        /// <summary>
        /// Started before the WebView2 setup, the reverse of MembershipDialog, but neither is
        /// awaited, so they interleave; failures are swallowed.
        /// </summary>
        private async Task InitializeViewModelAsync()
        {
            try
            {
                await _viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 初始化支付宝Webview2 控件（独立于微信）
        /// </summary>
        private async Task InitializeAlipayWebView2Async()
        {
            try
            {
                var appDataPath = AppDataPathManager.DataDirectory;
                // "AlipayRetention" keeps this dialog's browser profile separate from
                // MembershipDialog's "Alipay" folder.
                var webView2DataPath = Path.Combine(appDataPath, "WebView2", "AlipayRetention");
                
                if (!Directory.Exists(webView2DataPath))
                {
                    Directory.CreateDirectory(webView2DataPath);
                }
                
                // A null browser folder uses the installed runtime; NavigationCompleted is
                // attached only once the core exists, and a failure, such as no runtime, shows a
                // message box.
                var env = await CoreWebView2Environment.CreateAsync(null, webView2DataPath);
                await AlipayWebView.EnsureCoreWebView2Async(env);
                
                // 订阅Webview2 导航完成事件以注入 CSS
                AlipayWebView.NavigationCompleted += AlipayWebView_NavigationCompleted;

                // 初始化完成后才导航：支付宝订单地址出现或变化时打开支付页面
                PaymentPageNavigation.Follow(AlipayWebView, _viewModel, nameof(RetentionDialogViewModel.AlipayPaymentUrl), () => _viewModel?.AlipayPaymentUrl);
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
            // Only successful navigations get the script, which resets margin, padding and
            // overflow on html and body after every page load.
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
        /// Runs on every Unloaded; this dialog subscribes to no view-model events, so only the view
        /// model's own Cleanup is called.
        /// </summary>
        public void Cleanup()
        {
            _viewModel?.Cleanup();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Cleanup();
        }

    }
}
