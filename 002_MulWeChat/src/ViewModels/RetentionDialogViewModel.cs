/*
 * Drives the discounted retention offer: it creates one order per payment provider, turns each
 * result into something to pay with, and watches for payment. The constructor sets the offer texts
 * and loads the price in the background. InitializeAsync then creates both orders at once and
 * starts a three-second DispatcherTimer. Each tick sends the ids of the orders cached by the
 * payment service to a batch status query, and the first paid order stops the timer, refreshes
 * membership and shows the success dialog. Cleanup has to be called when the dialog closes;
 * otherwise the timer keeps polling.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using MulWeChat.Core.Services.Interfaces;
using System.Diagnostics;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using MulWeChat.Views.Controls;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using MulWeChat.Views.Dialogs;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 挽留弹窗视图模型
    /// </summary>
    public class RetentionDialogViewModel : BindableBase
    {
        private readonly IPaymentService _paymentService;
        private readonly IUserAuthenticationService _authService;
        private readonly IMembershipStatusService _membershipStatusService;
        /// <summary>
        /// The four services are passed in and held for the whole dialog. The payment service also
        /// holds the order cache that polling reads and Cleanup clears.
        /// </summary>
        private readonly IPricingCacheService _pricingCacheService;

        /// <summary>
        /// 套餐类型（retention/uninstall_retention）
        /// </summary>
        private readonly string _packageType;

        /// <summary>
        /// 订单状态查询定时器
        /// </summary>
        private DispatcherTimer? _orderStatusTimer;

        /// <summary>
        /// 对话框是否已清理（关闭）
        /// </summary>
        private bool _isCleanedUp;

        #region 二维码相关属性

        private BitmapImage? _weChatQRCodeImage;
        private bool _isWeChatQRCodeVisible;
        private bool _isLoadingWeChatQRCode;
        /// <summary>
        /// This default is replaced in the constructor by the auto-generate text, so the view never
        /// shows it on a fresh instance.
        /// </summary>
        private string _weChatQRCodeStatus = "点击生成微信支付二维码";

        private BitmapImage? _alipayQRCodeImage;
        private bool _isAlipayQRCodeVisible;
        private bool _isLoadingAlipayQRCode;
        private string _alipayQRCodeStatus = "点击生成支付宝支付二维码";

        /// <summary>
        /// 支付宝支付URL
        /// </summary>
        private string? _alipayPaymentUrl;

        /// <summary>
        /// 支付宝WebView可见性
        /// </summary>
        private bool _isAlipayWebViewVisible;

        /// <summary>
        /// 微信二维码图片
        /// </summary>
        public BitmapImage? WeChatQRCodeImage
        {
            get => _weChatQRCodeImage;
            set => SetProperty(ref _weChatQRCodeImage, value);
        }

        /// <summary>
        /// 微信二维码是否可见
        /// </summary>
        public bool IsWeChatQRCodeVisible
        {
            get => _isWeChatQRCodeVisible;
            set => SetProperty(ref _isWeChatQRCodeVisible, value);
        }

        /// <summary>
        /// 微信二维码是否正在加载
        /// </summary>
        public bool IsLoadingWeChatQRCode
        {
            get => _isLoadingWeChatQRCode;
            set => SetProperty(ref _isLoadingWeChatQRCode, value);
        }

        /// <summary>
        /// 微信二维码状态文本
        /// </summary>
        public string WeChatQRCodeStatus
        {
            get => _weChatQRCodeStatus;
            set => SetProperty(ref _weChatQRCodeStatus, value);
        }

        /// <summary>
        /// 支付宝二维码图片
        /// </summary>
        public BitmapImage? AlipayQRCodeImage
        {
            get => _alipayQRCodeImage;
            set => SetProperty(ref _alipayQRCodeImage, value);
        }

        /// <summary>
        /// 支付宝二维码是否可见
        /// </summary>
        public bool IsAlipayQRCodeVisible
        {
            get => _isAlipayQRCodeVisible;
            set => SetProperty(ref _isAlipayQRCodeVisible, value);
        }

        /// <summary>
        /// 支付宝二维码是否正在加载
        /// </summary>
        public bool IsLoadingAlipayQRCode
        {
            get => _isLoadingAlipayQRCode;
            set => SetProperty(ref _isLoadingAlipayQRCode, value);
        }

        /// <summary>
        /// 支付宝二维码状态文本
        /// </summary>
        public string AlipayQRCodeStatus
        {
            get => _alipayQRCodeStatus;
            set => SetProperty(ref _alipayQRCodeStatus, value);
        }

        /// <summary>
        /// 支付宝支付URL属性
        /// </summary>
        public string? AlipayPaymentUrl
        {
            get => _alipayPaymentUrl;
            set => SetProperty(ref _alipayPaymentUrl, value);
        }

        /// <summary>
        /// 支付宝WebView可见性属性
        /// </summary>
        public bool IsAlipayWebViewVisible
        {
            get => _isAlipayWebViewVisible;
            set => SetProperty(ref _isAlipayWebViewVisible, value);
        }

        #endregion

        #region 套餐价格属性

        /// <summary>
        /// The price is kept as display text. It stays at this default if loading fails, if no
        /// config is found, or if the config has no entry for the package type.
        /// </summary>
        private string _retentionPrice = "28";

        /// <summary>
        /// 挽留价格
        /// </summary>
        public string RetentionPrice
        {
            get => _retentionPrice;
            set => SetProperty(ref _retentionPrice, value);
        }

        /// <summary>
        /// The constructor always overwrites this through InitializeData, based on the package
        /// type.
        /// </summary>
        private string _retentionServiceTermText = "终身微信多开服务";

        /// <summary>
        /// 挽留服务时长显示文本
        /// </summary>
        public string RetentionServiceTermText
        {
            get => _retentionServiceTermText;
            set => SetProperty(ref _retentionServiceTermText, value);
        }


        #endregion

        #region 命令

        public ICommand PayWithWeChatCommand { get; }
        public ICommand PayWithAlipayCommand { get; }

        #endregion

        #region 初始化

        public RetentionDialogViewModel(
            IPaymentService paymentService,
            IUserAuthenticationService authService,
            IMembershipStatusService membershipStatusService,
            IPricingCacheService pricingCacheService,
            string packageType = "retention")
        {
            _paymentService = paymentService;
            _authService = authService;
            _membershipStatusService = membershipStatusService;
            _pricingCacheService = pricingCacheService;
            // Only the exact strings "retention" and "uninstall_retention" are compared later. Any
            // other value gets the one-month text and the Retention price entry.
            _packageType = packageType;

            // 初始化命令
            PayWithWeChatCommand = new DelegateCommand(ExecutePayWithWeChat);
            PayWithAlipayCommand = new DelegateCommand(ExecutePayWithAlipay);

            // Runs inside the constructor, so the price load starts before the view exists. Order
            // creation does not start here; it waits until the caller awaits InitializeAsync.
            InitializeData();
        }

        /// <summary>
        /// 执行微信支付命令
        /// </summary>
        private async void ExecutePayWithWeChat()
        {
            // Manual retry for WeChat: it hides the old code and marks loading on the UI thread,
            // then creates a new order.
            try
            {
                // 在UI线程上设置加载状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingWeChatQRCode = true;
                    WeChatQRCodeStatus = "正在创建微信订单...";
                    IsWeChatQRCodeVisible = false;
                });

                // When creation fails, CreateOrderAsync writes its own failure text and then
                // throws. The catch below replaces that text with this method's message, so the
                // user sees the outer wording.
                await CreateOrderAsync(_packageType, "wechat");
            }
            catch (Exception ex)
            {
                // 在UI线程上设置错误状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Loading is cleared here as well, because the exception can come from the
                    // payment service before CreateOrderAsync writes any status.
                    IsLoadingWeChatQRCode = false;
                    WeChatQRCodeStatus = $"创建微信订单失败: {ex.Message}";
                });
            }
        }

        /// <summary>
        /// 执行支付宝支付命令
        /// </summary>
        private async void ExecutePayWithAlipay()
        {
            try
            {
                // 在UI线程上设置加载状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingAlipayQRCode = true;
                    AlipayQRCodeStatus = "正在创建支付宝订单...";
                    IsAlipayQRCodeVisible = false;
                });

                // The same flow as WeChat. A success here shows the payment page in the WebView
                // instead of an image.
                await CreateOrderAsync(_packageType, "alipay");
            }
            catch (Exception ex)
            {
                // 在UI线程上设置错误状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingAlipayQRCode = false;
                    AlipayQRCodeStatus = $"创建支付宝订单失败: {ex.Message}";
                });
            }
        }

        /// <summary>
        /// 异步初始化ViewModel
        /// </summary>
        public async Task InitializeAsync()
        {
            // 异步初始化，不阻塞弹窗显示
            await AutoCreateOrdersAsync();
            
            // 启动订单状态轮询（对话框已关闭时不再启动）
            if (!_isCleanedUp)
                StartOrderStatusPolling();
        }

        /// <summary>
        /// 自动创建支付订单
        /// </summary>
        private async Task AutoCreateOrdersAsync()
        {
            // Both tasks start before either is awaited, so the two orders are created at the same
            // time. WhenAll rethrows the first failure, which is swallowed here, and each failing
            // side has already written its own status text. InitializeAsync starts polling even if
            // both orders fail.
            try
            {
                // 自动创建微信支付订单
                var wechatTask = CreateOrderAsync(_packageType, "wechat");
                
                // 自动创建支付宝支付订单
                var alipayTask = CreateOrderAsync(_packageType, "alipay");
                
                // 等待两个订单都创建完成
                await Task.WhenAll(wechatTask, alipayTask);
            }
            catch (Exception)
            {
                // 静默处理异常，不影响弹窗显示
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // Stopping the timer ends polling, and the flag keeps an order creation still running
            // from starting it again. Clearing the order cache means a later tick, or another
            // instance, finds no orders and returns at once.
            _isCleanedUp = true;
            _orderStatusTimer?.Stop();
            _paymentService.ClearOrderCache();
        }

        private void InitializeData()
        {
            // 设置二维码默认文字
            WeChatQRCodeStatus = "正在自动生成微信支付二维码...";
            // These texts cover the time until InitializeAsync finishes. The loading flags stay
            // false on this automatic path.
            AlipayQRCodeStatus = "正在自动生成支付宝支付二维码...";

            // 设置服务期文案（统一）
            RetentionServiceTermText = _packageType == "retention" 
                ? "终身微信多开服务" 
                : "1个月微信多开服务";

            // 后台加载价格配置
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool and the task is discarded, so LoadRetentionPriceAsync
                // catches everything itself and sends UI updates through the dispatcher.
                await LoadRetentionPriceAsync();
            });
        }

        /// <summary>
        /// 加载挽留套餐价格
        /// </summary>
        private async Task LoadRetentionPriceAsync()
        {
            // The stopwatch and the cache load time are measured but do not change the result.
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // 先尝试从缓存获取价格配置
                var cachedConfig = _pricingCacheService.GetCachedPricingConfig();
                // On a cache hit the API is not called. The property is set through the dispatcher
                // because this method runs on a pool thread.
                if (cachedConfig != null)
                {
                    stopwatch.Stop();
                    var loadTime = _pricingCacheService.GetPricingLoadTime();

                    // 在UI线程更新价格
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateRetentionPriceFromConfig(cachedConfig);
                    });
                    return;
                }

                // 缓存未命中，从API获取价格配置
                var result = await _paymentService.GetPricingConfigAsync();

                stopwatch.Stop();

                // A failed or empty API result changes nothing, so the price keeps its previous
                // text.
                if (result.Success && result.Data != null)
                {
                    // 在UI线程更新价格
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateRetentionPriceFromConfig(result.Data);
                    });
                }
            }
            catch (Exception)
            {
                // Any exception from the cache, the API or the dispatcher ends up here and leaves
                // the displayed price unchanged.
                stopwatch.Stop();
                // 保持默认价格28
            }
        }

        /// <summary>
        /// 从价格配置更新套餐信息
        /// </summary>
        private void UpdateRetentionPriceFromConfig(PricingConfigDataCollection configs)
        {
            // 根据套餐类型获取对应的配置
            var packageConfig = _packageType == "uninstall_retention" 
                ? configs?.UninstallRetention 
                : configs?.Retention;

            // A null configs argument yields a null packageConfig through the ?. operators, and
            // nothing is updated. The "0.##" format drops trailing zeros and rounds to two
            // decimals: 28 gives "28", 19.9 gives "19.9", and 19.999 gives "20".
            if (packageConfig != null)
            {
                // 更新挽留价格
                RetentionPrice = packageConfig.Price.ToString("0.##");
                
                // 服务时长文案已在InitializeData()中设置，不需要从配置更新
            }
        }

        #endregion

        #region 支付相关方法
        /// <summary>
        /// 创建支付订单
        /// </summary>
        private async Task CreateOrderAsync(string packageType, string paymentType)
        {
            // The order is always created for the _packageType field. paymentType chooses the
            // provider: "wechat" goes to WeChat and any other value goes to Alipay. On success the
            // code URL is passed on to GenerateQRCodeAsync. On failure the status is set and an
            // exception is thrown for the caller.
            try
            {
                // 创建支付订单
                PaymentOrderResult orderResult;
                
                if (paymentType == "wechat")
                {
                    orderResult = await _paymentService.CreateWeChatOrderAsync(_packageType, null);
                }
                else
                {
                    orderResult = await _paymentService.CreateAlipayOrderAsync(_packageType, null);
                }
                
                // CodeUrl is passed on without checks. An empty or invalid URL fails inside
                // GenerateQRCodeAsync, which reports it in the status text and does not throw.
                if (orderResult.Success && orderResult.Data != null)
                {
                    // 订单创建成功，更新状态
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (paymentType == "wechat")
                        {
                            WeChatQRCodeStatus = "正在生成二维码...";
                        }
                        else
                        {
                            AlipayQRCodeStatus = "正在生成二维码...";
                        }
                    });

                    // 根据支付类型生成相应的二维码
                    await GenerateQRCodeAsync(orderResult.Data.CodeUrl, paymentType);
                }
                else
                {
                    // 在UI线程上更新状态
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (paymentType == "wechat")
                        {
                            IsLoadingWeChatQRCode = false;
                            WeChatQRCodeStatus = $"订单创建失败: {orderResult.Error}";
                        }
                        else
                        {
                            IsLoadingAlipayQRCode = false;
                            AlipayQRCodeStatus = $"订单创建失败: {orderResult.Error}";
                        }
                    });
                    
                    // The throw is what lets the command handlers and AutoCreateOrdersAsync see
                    // the failure. Without it they would treat the order as created.
                    throw new InvalidOperationException($"订单创建失败: {orderResult.Error}");
                }
            }
            catch (Exception)
            {
                // The bare throw keeps the original exception and stack trace for the caller.
                throw; // 重新抛出异常由上层处理
            }
        }
        /// <summary>
        /// 生成并显示二维码
        /// </summary>
        /// <param name="codeUrl">二维码URL</param>
        /// <param name="paymentType">支付类型</param>
        private async Task GenerateQRCodeAsync(string codeUrl, string paymentType)
        {
            // WeChat gets image bytes from the payment service and shows them as a bitmap. Alipay
            // skips image generation and hands the URL to the WebView.
            try
            {
                if (paymentType == "wechat")
                {
                    // The bytes are fetched before the switch to the UI thread, so the call does
                    // not block the dispatcher.
                    var qrCodeBytes = await _paymentService.GenerateQRCodeAsync(codeUrl, 200);

                    // 在UI线程上创建BitmapImage并设置图片
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        using (var stream = new System.IO.MemoryStream(qrCodeBytes))
                        {
                            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                            bitmapImage.BeginInit();
                            // OnLoad decodes the whole image during EndInit. That is what allows
                            // the stream to be disposed when the using block ends.
                            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = stream;
                            bitmapImage.EndInit();
                            // A frozen bitmap is read-only and can be read from any thread.
                            bitmapImage.Freeze(); // 冻结以便跨线程使用

                            WeChatQRCodeImage = bitmapImage;
                            IsWeChatQRCodeVisible = true;
                            IsLoadingWeChatQRCode = false;
                            WeChatQRCodeStatus = "请使用微信扫码支付";
                        }
                    });
                }
                else
                {
                    // 支付宝直接使用WebView显示支付URL
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The view is expected to show the WebView when IsAlipayWebViewVisible is
                        // true. IsAlipayQRCodeVisible is left unchanged here.
                        AlipayPaymentUrl = codeUrl;
                        IsAlipayWebViewVisible = true;
                        IsLoadingAlipayQRCode = false;
                        AlipayQRCodeStatus = "请在网页中完成支付宝支付";
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here and not rethrown, so CreateOrderAsync still completes
                // normally and its callers see success once the order exists.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (paymentType == "wechat")
                    {
                        IsLoadingWeChatQRCode = false;
                        WeChatQRCodeStatus = $"生成二维码失败: {ex.Message}";
                    }
                    else
                    {
                        IsLoadingAlipayQRCode = false;
                        AlipayQRCodeStatus = $"生成二维码失败: {ex.Message}";
                    }
                });
            }
        }

        #endregion

        #region 订单状态轮询

        /// <summary>
        /// 启动订单状态轮询
        /// </summary>
        private void StartOrderStatusPolling()
        {
            // Stopping the previous timer first means a repeated call leaves only one timer
            // running.
            _orderStatusTimer?.Stop();
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so this has
            // to run on the UI thread. The continuation after the await in InitializeAsync
            // provides that.
            _orderStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // The handler is async void, so any exception that escaped here would reach the
            // dispatcher. The catch keeps one bad tick from affecting the next.
            _orderStatusTimer.Tick += async (sender, e) =>
            {
                try
                {
                    await CheckOrderStatusAsync();
                }
                catch (Exception)
                {
                    // 静默处理异常
                }
            };
            _orderStatusTimer.Start();
        }

        /// <summary>
        /// 检查订单状态
        /// </summary>
        private async Task CheckOrderStatusAsync()
        {
            // Polls every order the payment service has cached, not only the ones this dialog
            // created. If any of them is reported paid, the dialog counts the payment as done.
            try
            {
                // 获取缓存的订单
                var cachedOrders = _paymentService.GetCachedOrders();
                // An empty cache means no network call. This happens after Cleanup, or when no
                // order was created.
                if (cachedOrders.Count == 0)
                    return;

                // 提取订单ID并批量查询
                var orderIds = cachedOrders.Values.Select(o => o.OrderId).ToList();
                // The ids are taken in the cache's enumeration order. Only the status strings in
                // the reply are used.
                var batchResult = await _paymentService.QueryOrdersStatusAsync(orderIds);

                if (batchResult.Success && batchResult.Data != null && batchResult.Data.Any())
                {
                    // 检查是否有支付成功的订单
                    var paidOrder = batchResult.Data.FirstOrDefault(o => o.Status?.ToLower() == "paid");
                    // The match ignores case, so "PAID" and "Paid" both count. A null status or an
                    // empty order id is skipped, and the first match wins. The timer is stopped
                    // before the dialog is shown, so later ticks cannot show a second success
                    // dialog.
                    if (paidOrder != null && !string.IsNullOrEmpty(paidOrder.OrderId))
                    {
                        // 支付成功，停止轮询
                        _orderStatusTimer?.Stop();

                        // 在UI线程上处理支付成功
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // 更新二维码状态为支付成功
                            WeChatQRCodeStatus = "支付成功！";
                            // Both statuses are set, because the order that was paid could belong
                            // to either provider.
                            AlipayQRCodeStatus = "支付成功！";
                            
                            // 显示挽留套餐支付成功的提示，单行显示避免换行
                            var planInfo = _packageType == "retention" 
                                ? "套餐类型：挽留套餐（终身微信多开服务）" 
                                : "套餐类型：挽留套餐（1个月微信多开服务）";
                            // An empty validity text hides that row in the success dialog.
                            var validTimeInfo = string.Empty; // 隐藏有效期行
                            
                            // 先刷新会员状态
                            await _membershipStatusService.RefreshMembershipStatusAsync();
                            
                            // Membership is refreshed before the dialog opens, so anything bound
                            // to membership is already current while the dialog shows. The
                            // user-info refresh after it runs on the thread pool and is not
                            // awaited.
                            await ShowPaymentSuccessDialogAsync(planInfo, validTimeInfo, "挽留套餐开通成功");

                            // 异步刷新用户信息，不阻塞UI
                            _ = Task.Run(async () => await _authService.RefreshUserInfoAsync());

                            // 支付成功后不再关闭弹窗，由用户手动关闭
                        });
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常，不影响主流程
            }
        }

        /// <summary>
        /// 显示支付成功对话框
        /// </summary>
        /// <param name="planInfo">套餐信息</param>
        /// <param name="validTimeInfo">有效期信息</param>
        /// <param name="title">对话框标题</param>
        private async Task ShowPaymentSuccessDialogAsync(string? planInfo = null, string? validTimeInfo = null, string? title = null)
        {
            try
            {
                // The success dialog is built and initialized before it is shown through
                // OverlayWindow. Any failure to show it is swallowed, and the offer dialog stays
                // open either way.
                var paymentSuccessDialog = new PaymentSuccessDialog();
                paymentSuccessDialog.Initialize(planInfo, validTimeInfo, title);
                await OverlayWindow.ShowDialogAsync(paymentSuccessDialog);
            }
            catch (Exception)
            {
                // 静默处理异常，不影响主流程
            }
        }
        #endregion
    }
}
