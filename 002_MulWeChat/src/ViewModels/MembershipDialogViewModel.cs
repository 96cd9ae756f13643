/*
 * Drives a membership purchase dialog: it shows three plan cards, runs a 15-minute offer
 * countdown, creates a WeChat Pay order and an Alipay order for the chosen plan, and polls their
 * status until one is paid. On construction it highlights the lifetime plan and starts two
 * background tasks at once, one loading prices and one creating both lifetime orders, so prices
 * and QR codes arrive in whatever order the services answer. Orders are kept in the payment
 * service's cache under keys of the form "{paymentType}_{planType}", and every step that creates,
 * reuses, displays or polls an order goes through that cache. Background work always sends
 * property writes to the WPF dispatcher. The owner must call InitializeAsync to start polling and
 * Cleanup when the dialog closes, which stops both timers and empties the order cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 会员对话框ViewModel
    /// </summary>
    public class MembershipDialogViewModel : BindableBase
    {
        /// <summary>
        /// Created per instance on the UI thread in InitializeCountdown; it ticks once a second and
        /// is stopped when the countdown reaches zero or in Cleanup.
        /// </summary>
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// This instance's copy of the shared end time; UpdateCountdown subtracts the current time
        /// from it on every tick.
        /// </summary>
        private DateTime _endTime;
        /// <summary>
        /// Injected services; the payment service also provides the order cache that links order
        /// creation, QR display, polling and Cleanup.
        /// </summary>
        private readonly IPaymentService _paymentService;
        private readonly IUserAuthenticationService _authService;
        private readonly IMembershipStatusService _membershipStatusService;
        private readonly IPricingCacheService _pricingCacheService;
        /// <summary>
        /// Ticks every 5 seconds once StartOrderStatusPolling runs; each start replaces it with a
        /// new instance rather than reusing it.
        /// </summary>
        private DispatcherTimer? _orderStatusTimer;
        /// <summary>
        /// Stays null until LoadPricingConfigAsync gets a config; package switches read it to
        /// choose between server prices and the fixed defaults. It is written from a background
        /// task and read on the UI thread.
        /// </summary>
        private PricingConfigDataCollection? _pricingConfigs;

        // 静态倒计时结束时间，确保整个应用程序生命周期内只初始化一次
        private static DateTime? _sharedEndTime;
        /// <summary>
        /// Static, so the end time outlives any one dialog: reopening the dialog inside the window
        /// continues the countdown instead of restarting at 15 minutes.
        /// </summary>
        private static bool _countdownInitialized = false;

        /// <summary>
        /// 倒计时是否结束
        /// </summary>
        private bool _isCountdownEnded = false;
        /// <summary>
        /// Set true once the countdown reaches zero; nothing in this class sets it back to false,
        /// so it stays true for the rest of this instance's life.
        /// </summary>
        public bool IsCountdownEnded
        {
            get => _isCountdownEnded;
            set => SetProperty(ref _isCountdownEnded, value);
        }

        // 价格信息
        private string _specialPrice = "14.59";
        /// <summary>
        /// Display strings shown until the pricing config or the default prices overwrite them; the
        /// *Price fields hold a per-day figure, while the Original and Current fields hold the full
        /// card texts.
        /// </summary>
        private string _lifetimePrice = "0.01";
        private string _lifetimeOriginalPrice = "原价 ¥288/终身";
        private string _lifetimeCurrentPrice = "¥88/终身";
        private string _yearlyPrice = "0.19";
        private string _yearlyOriginalPrice = "原价 ¥169/年";
        private string _yearlyCurrentPrice = "¥69/年";
        private string _monthlyPrice = "1.30";
        private string _monthlyOriginalPrice = "原价 ¥59/个月";
        private string _monthlyCurrentPrice = "¥39/月";

        // 选择信息
        private string _selectedPackage = "monthly";
        /// <summary>
        /// The constructor's InitializeData switches the selection to "lifetime" straight away, so
        /// these monthly-based starting values are replaced as soon as prices are applied.
        /// </summary>
        private string _finalPrice = "39元";
        private string _originalPrice = "59元";
        private string _discountText = "已省20元";

        // 倒计时
        private string _countdownMinutes = "14";
        /// <summary>
        /// Starting digits that are visible only until InitializeCountdown calls UpdateCountdown
        /// during construction.
        /// </summary>
        private string _countdownSeconds = "56";
        private string _countdownText = "终身会员活动倒计时";

        // 按钮文案（与直接开通一致）
        private string _openButtonText = "去开通（¥88/终身）";
        /// <summary>
        /// Always quotes the lifetime price, whatever plan is selected; the button is visible only
        /// while yearly or monthly is selected, as an offer to switch to lifetime.
        /// </summary>
        public string OpenButtonText
        {
            get => _openButtonText;
            set => SetProperty(ref _openButtonText, value);
        }

        // 是否在选中年度/月度时显示按钮
        private bool _isOpenButtonVisible;
        /// <summary>
        /// Set only by UpdatePackageStyles: false for lifetime, true for yearly or monthly, and
        /// left unchanged for any other package value.
        /// </summary>
        public bool IsOpenButtonVisible
        {
            get => _isOpenButtonVisible;
            set => SetProperty(ref _isOpenButtonVisible, value);
        }

        // 样式属性
        private string _lifetimeBackground = "#FFFFFF";
        /// <summary>
        /// Colours, brushes and thicknesses are kept as strings for the view to convert;
        /// UpdatePackageStyles resets all three cards and then highlights the selected one, so
        /// these starting values, with monthly highlighted, are replaced during construction.
        /// </summary>
        private string _lifetimeBorderBrush = "Transparent";
        private string _lifetimeBorderThickness = "0";
        private string _yearlyBackground = "#FFFFFF";
        private string _yearlyBorderBrush = "Transparent";
        private string _yearlyBorderThickness = "0";
        private string _monthlyBackground = "#FFFFFF";
        private string _monthlyBorderBrush = "#FF6B35";
        private string _monthlyBorderThickness = "2";

        // 二维码信息
        private BitmapImage? _qrCodeImage;
        /// <summary>
        /// WeChat QR state; the Alipay fields further down are kept apart so the two payment
        /// methods can load, succeed and fail independently.
        /// </summary>
        private bool _isQRCodeVisible = false;
        private bool _isLoadingQRCode = false;
        private string _qrCodeStatus = "请选择套餐";
        private string _orderStatus = "未创建";

        // 每日价格
        private string _yearlyDailyPrice = "¥0.19/天";
        private string _monthlyDailyPrice = "¥1.30/天";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="paymentService">支付服务</param>
        /// <param name="authService">用户认证服务</param>
        /// <param name="membershipStatusService">会员状态服务</param>
        public MembershipDialogViewModel(IPaymentService paymentService, IUserAuthenticationService authService, IMembershipStatusService membershipStatusService, IPricingCacheService pricingCacheService)
        {
            // All four services are stored without null checks, and every later call dereferences
            // them.
            _paymentService = paymentService;
            _authService = authService;
            _membershipStatusService = membershipStatusService;
            _pricingCacheService = pricingCacheService;

            // 初始化命令
            SelectPackageCommand = new DelegateCommand<string>(ExecuteSelectPackage);
            PayWithWeChatCommand = new DelegateCommand(ExecutePayWithWeChat);
            PayWithAlipayCommand = new DelegateCommand(ExecutePayWithAlipay);
            SelectLifetimeAndOpenCommand = new DelegateCommand(ExecuteSelectLifetimeAndOpen);
            CloseDialogCommand = new DelegateCommand(ExecuteCloseDialog);

            // InitializeData selects lifetime and starts the pricing load in the background.
            // InitializeCountdown creates a DispatcherTimer tied to the current thread's
            // dispatcher, so the constructor has to run on the UI thread. UpdatePackageStyles then
            // highlights the lifetime card.
            InitializeData();
            InitializeCountdown();
            UpdatePackageStyles();

            // 使用Task.Run确保异步执行，避免阻塞弹窗显示
            Task.Run(async () => {
                // Runs on a thread-pool thread and is not awaited, so the constructor returns at
                // once; this order creation runs alongside the pricing load from InitializeData,
                // and neither waits for the other.
                await SelectLifetimeAndCreateOrderAsync();
            });
        }

        /// <summary>
        /// 特惠价格
        /// </summary>
        public string SpecialPrice
        {
            get => _specialPrice;
            set => SetProperty(ref _specialPrice, value);
        }

        /// <summary>
        /// 终身会员价格
        /// </summary>
        public string LifetimePrice
        {
            // Holds the per-day figure with two decimals, not the plan price; the plan price text
            // is in LifetimeCurrentPrice.
            get => _lifetimePrice;
            set => SetProperty(ref _lifetimePrice, value);
        }

        /// <summary>
        /// 终身会员原价
        /// </summary>
        public string LifetimeOriginalPrice
        {
            get => _lifetimeOriginalPrice;
            set => SetProperty(ref _lifetimeOriginalPrice, value);
        }

        /// <summary>
        /// 终身会员现价
        /// </summary>
        public string LifetimeCurrentPrice
        {
            get => _lifetimeCurrentPrice;
            set => SetProperty(ref _lifetimeCurrentPrice, value);
        }

        /// <summary>
        /// 年度会员价格
        /// </summary>
        public string YearlyPrice
        {
            get => _yearlyPrice;
            set => SetProperty(ref _yearlyPrice, value);
        }

        /// <summary>
        /// 年度会员原价
        /// </summary>
        public string YearlyOriginalPrice
        {
            get => _yearlyOriginalPrice;
            set => SetProperty(ref _yearlyOriginalPrice, value);
        }

        /// <summary>
        /// 年度会员现价
        /// </summary>
        public string YearlyCurrentPrice
        {
            get => _yearlyCurrentPrice;
            set => SetProperty(ref _yearlyCurrentPrice, value);
        }

        /// <summary>
        /// 月度会员价格
        /// </summary>
        public string MonthlyPrice
        {
            get => _monthlyPrice;
            set => SetProperty(ref _monthlyPrice, value);
        }

        /// <summary>
        /// 月度会员原价
        /// </summary>
        public string MonthlyOriginalPrice
        {
            get => _monthlyOriginalPrice;
            set => SetProperty(ref _monthlyOriginalPrice, value);
        }

        /// <summary>
        /// 月度会员现价
        /// </summary>
        public string MonthlyCurrentPrice
        {
            get => _monthlyCurrentPrice;
            set => SetProperty(ref _monthlyCurrentPrice, value);
        }

        /// <summary>
        /// 当前选择的套餐
        /// </summary>
        public string SelectedPackage
        {
            // Expected values are "lifetime", "yearly" and "monthly". Setting it only raises
            // change notification: callers must call UpdatePackageStyles and a price update
            // themselves. The price switches treat any other value as monthly.
            get => _selectedPackage;
            set => SetProperty(ref _selectedPackage, value);
        }

        /// <summary>
        /// 最终价格
        /// </summary>
        public string FinalPrice
        {
            // Text such as "88元", built from the selected package's price by the two price update
            // methods.
            get => _finalPrice;
            set => SetProperty(ref _finalPrice, value);
        }

        /// <summary>
        /// 原价（用于显示折扣）
        /// </summary>
        public string OriginalPrice
        {
            get => _originalPrice;
            set => SetProperty(ref _originalPrice, value);
        }

        /// <summary>
        /// 折扣文本
        /// </summary>
        public string DiscountText
        {
            // Built from the plan's Savings; for example, an original price of 288 and a price of
            // 88 with no server Savings give "已省200元".
            get => _discountText;
            set => SetProperty(ref _discountText, value);
        }

        /// <summary>
        /// 倒计时分钟
        /// </summary>
        public string CountdownMinutes
        {
            // Two-digit strings written by UpdateCountdown.
            get => _countdownMinutes;
            set => SetProperty(ref _countdownMinutes, value);
        }

        /// <summary>
        /// 倒计时秒数
        /// </summary>
        public string CountdownSeconds
        {
            get => _countdownSeconds;
            set => SetProperty(ref _countdownSeconds, value);
        }

        /// <summary>
        /// 倒计时文本
        /// </summary>
        public string CountdownText
        {
            get => _countdownText;
            set => SetProperty(ref _countdownText, value);
        }

        /// <summary>
        /// 终身会员背景色
        /// </summary>
        public string LifetimeBackground
        {
            get => _lifetimeBackground;
            set => SetProperty(ref _lifetimeBackground, value);
        }

        /// <summary>
        /// 终身会员边框颜色
        /// </summary>
        public string LifetimeBorderBrush
        {
            get => _lifetimeBorderBrush;
            set => SetProperty(ref _lifetimeBorderBrush, value);
        }

        /// <summary>
        /// 终身会员边框宽度
        /// </summary>
        public string LifetimeBorderThickness
        {
            get => _lifetimeBorderThickness;
            set => SetProperty(ref _lifetimeBorderThickness, value);
        }

        /// <summary>
        /// 年度会员背景色
        /// </summary>
        public string YearlyBackground
        {
            get => _yearlyBackground;
            set => SetProperty(ref _yearlyBackground, value);
        }

        /// <summary>
        /// 年度会员边框颜色
        /// </summary>
        public string YearlyBorderBrush
        {
            get => _yearlyBorderBrush;
            set => SetProperty(ref _yearlyBorderBrush, value);
        }

        /// <summary>
        /// 年度会员边框宽度
        /// </summary>
        public string YearlyBorderThickness
        {
            get => _yearlyBorderThickness;
            set => SetProperty(ref _yearlyBorderThickness, value);
        }

        /// <summary>
        /// 月度会员背景色
        /// </summary>
        public string MonthlyBackground
        {
            get => _monthlyBackground;
            set => SetProperty(ref _monthlyBackground, value);
        }

        /// <summary>
        /// 月度会员边框颜色
        /// </summary>
        public string MonthlyBorderBrush
        {
            get => _monthlyBorderBrush;
            set => SetProperty(ref _monthlyBorderBrush, value);
        }

        /// <summary>
        /// 月度会员边框宽度
        /// </summary>
        public string MonthlyBorderThickness
        {
            get => _monthlyBorderThickness;
            set => SetProperty(ref _monthlyBorderThickness, value);
        }

        /// <summary>
        /// 二维码图片
        /// </summary>
        public BitmapImage? QRCodeImage
        {
            // Frozen bitmap built in GenerateQRCodeAsync, so it can be read from any thread.
            get => _qrCodeImage;
            set => SetProperty(ref _qrCodeImage, value);
        }

        /// <summary>
        /// 二维码是否可见
        /// </summary>
        public bool IsQRCodeVisible
        {
            // True only after a WeChat image has been produced; set false while orders are being
            // created and when a polled WeChat order is expired or cancelled.
            get => _isQRCodeVisible;
            set => SetProperty(ref _isQRCodeVisible, value);
        }

        /// <summary>
        /// 是否正在加载二维码
        /// </summary>
        public bool IsLoadingQRCode
        {
            get => _isLoadingQRCode;
            set => SetProperty(ref _isLoadingQRCode, value);
        }

        /// <summary>
        /// 二维码状态
        /// </summary>
        public string QRCodeStatus
        {
            get => _qrCodeStatus;
            set => SetProperty(ref _qrCodeStatus, value);
        }

        /// <summary>
        /// 订单状态
        /// </summary>
        public string OrderStatus
        {
            get => _orderStatus;
            set => SetProperty(ref _orderStatus, value);
        }

        /// <summary>
        /// 年度会员每日价格
        /// </summary>
        public string YearlyDailyPrice
        {
            get => _yearlyDailyPrice;
            set => SetProperty(ref _yearlyDailyPrice, value);
        }

        /// <summary>
        /// 月度会员每日价格
        /// </summary>
        public string MonthlyDailyPrice
        {
            get => _monthlyDailyPrice;
            set => SetProperty(ref _monthlyDailyPrice, value);
        }

        // 支付宝支付相关属性
        private string _alipayPaymentUrl;
        private bool _isAlipayWebViewVisible = false;
        private bool _isLoadingAlipayQRCode = false;
        private string _alipayQRCodeUrl;
        private string _alipayQRCodeStatus = "请选择套餐";
        private string _alipayOrderStatus = "未创建";



        /// <summary>
        /// 支付宝支付URL
        /// </summary>
        public string AlipayPaymentUrl
        {
            // Alipay payment page address, taken unchanged from the order's CodeUrl; Alipay gets
            // no image. It stays null until an Alipay order is displayed.
            get => _alipayPaymentUrl;
            set => SetProperty(ref _alipayPaymentUrl, value);
        }

        /// <summary>
        /// 支付宝WebView是否可见
        /// </summary>
        public bool IsAlipayWebViewVisible
        {
            get => _isAlipayWebViewVisible;
            set => SetProperty(ref _isAlipayWebViewVisible, value);
        }

        /// <summary>
        /// 是否正在加载支付宝二维码
        /// </summary>
        public bool IsLoadingAlipayQRCode
        {
            get => _isLoadingAlipayQRCode;
            set => SetProperty(ref _isLoadingAlipayQRCode, value);
        }

        /// <summary>
        /// 支付宝二维码状态
        /// </summary>
        public string AlipayQRCodeStatus
        {
            get => _alipayQRCodeStatus;
            set => SetProperty(ref _alipayQRCodeStatus, value);
        }

        /// <summary>
        /// 支付宝订单状态
        /// </summary>
        public string AlipayOrderStatus
        {
            get => _alipayOrderStatus;
            set => SetProperty(ref _alipayOrderStatus, value);
        }

        /// <summary>
        /// 支付宝二维码URL（用于生成二维码图片）
        /// </summary>
        public string AlipayQRCodeUrl
        {
            get => _alipayQRCodeUrl;
            set => SetProperty(ref _alipayQRCodeUrl, value);
        }

        /// <summary>
        /// 选择套餐命令
        /// </summary>
        public ICommand SelectPackageCommand { get; }

        /// <summary>
        /// 微信支付命令
        /// </summary>
        public ICommand PayWithWeChatCommand { get; }

        /// <summary>
        /// 支付宝支付命令
        /// </summary>
        public ICommand PayWithAlipayCommand { get; }

        /// <summary>
        /// 选择终身套餐并开通命令
        /// </summary>
        public ICommand SelectLifetimeAndOpenCommand { get; }

        /// <summary>
        /// 关闭对话框命令
        /// </summary>
        public ICommand CloseDialogCommand { get; }

        /// <summary>
        /// 关闭对话框事件
        /// </summary>
        public event Action? CloseDialogRequested;

        /// <summary>
        /// 执行关闭对话框
        /// </summary>
        private void ExecuteCloseDialog()
        {
            // With no subscriber the command does nothing. Closing does not stop the timers; that
            // is Cleanup's job.
            CloseDialogRequested?.Invoke();
        }

        /// <summary>
        /// 异步初始化：等待订单创建后开始轮询订单状态
        /// </summary>
        public async Task InitializeAsync()
        {
            // Orders are created by the constructor's background task, so the cache may still be
            // empty when the owner calls this.
            var cachedOrders = _paymentService.GetCachedOrders();

            // 最多等待5次，每次500毫秒
            for (int attempts = 0; cachedOrders.Count == 0 && attempts < 5; attempts++)
            {
                // Checks up to five times at 500 ms intervals, so the wait is at most about 2.5
                // seconds, and it ends early once any order is cached.
                await Task.Delay(500);
                cachedOrders = _paymentService.GetCachedOrders();
            }

            // Polling starts even if the cache is still empty; in that case the ticks skip the
            // query until the orders are cached.
            StartOrderStatusPolling();
        }

        /// <summary>
        /// 执行选择套餐
        /// </summary>
        /// <param name="packageType">套餐类型</param>
        private async void ExecuteSelectPackage(string packageType)
        {
            // Command handler declared async void, so the caller does not wait for order creation;
            // selection, styles and prices change synchronously on the UI thread before the first
            // await.
            SelectedPackage = packageType;
            UpdatePackageStyles();

            // 更新价格信息（使用缓存的配置数据）
            if (_pricingConfigs != null)
            {
                // Uses server prices if the background load has finished and the fixed defaults if
                // not; when the load finishes later, it applies prices again for whatever is
                // selected at that moment.
                UpdatePriceInfoFromConfig(_pricingConfigs);
            }
            else
            {
                UpdatePriceInfoWithDefaults();
            }

            // 创建微信和支付宝订单并生成支付规格信息
            await CreateBothPaymentOrdersAsync(packageType);
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitializeData()
        {
            // Set before the constructor calls UpdatePackageStyles, so the lifetime card is
            // highlighted from the start.
            SelectedPackage = "lifetime";

            // 后台加载定价配置
            Task.Run(async () => {
                // Fire-and-forget task; LoadPricingConfigAsync turns failures into default prices
                // instead of throwing them.
                await LoadPricingConfigAsync();
            });
        }

        /// <summary>
        /// 加载定价配置
        /// </summary>
        private async Task LoadPricingConfigAsync()
        {
                        var stopwatch = Stopwatch.StartNew();
            try
            {
                
                // 先尝试使用缓存
                var cachedConfig = _pricingCacheService.GetCachedPricingConfig();
                // The cache service is asked first, and the payment service is asked for pricing
                // only when the cache returns null.
                if (cachedConfig != null)
                {
                    stopwatch.Stop();
                    var loadTime = _pricingCacheService.GetPricingLoadTime();
                    
                    // Assigned on the background thread before the UI update, so any package click
                    // after this point uses these prices.
                    _pricingConfigs = cachedConfig;
                    // 在UI线程更新价格信息
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Price properties are bound, so the writes go through the dispatcher;
                        // awaiting InvokeAsync keeps the method from finishing before they are
                        // applied.
                        UpdatePriceInfoFromConfig(cachedConfig);
                    });
                    return;
                }

                // An unsuccessful result or null Data falls through to the fixed defaults, so the
                // starting values never stay on screen after the load ends.
                var result = await _paymentService.GetPricingConfigAsync();
                stopwatch.Stop();
                
                if (result.Success && result.Data != null)
                {
                    _pricingConfigs = result.Data;
                    
                    // 在UI线程更新价格信息
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdatePriceInfoFromConfig(result.Data);
                    });
                }
                else
                {
                    // 在UI线程更新默认价格
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdatePriceInfoWithDefaults();
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the pricing call, ends in the same defaults as
                // an unsuccessful result; the error itself is not shown.
                stopwatch.Stop();
                
                // 在UI线程更新默认价格
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdatePriceInfoWithDefaults();
                });
            }
        }

        /// <summary>
        /// 从定价配置更新价格信息
        /// </summary>
        private void UpdatePriceInfoFromConfig(PricingConfigDataCollection configs)
        {
            // configs may be null; every later step is checked per plan, so a missing plan leaves
            // that card's texts unchanged.
            var lifetime = configs?.Lifetime;
            var yearly = configs?.Yearly;
            var monthly = configs?.Monthly;

            // 保障：当服务端未设置Savings时，使用 OriginalPrice - Price 计算
            if (lifetime != null && lifetime.Savings <= 0)
            {
                // Writes back into the config object, so when it is _pricingConfigs the computed
                // value stays there for later calls. Example: OriginalPrice 288, Price 88 and
                // Savings 0 give Savings 200. A positive server value is kept as it is.
                lifetime.Savings = lifetime.OriginalPrice - lifetime.Price;
            }
            if (yearly != null && yearly.Savings <= 0)
            {
                yearly.Savings = yearly.OriginalPrice - yearly.Price;
            }
            if (monthly != null && monthly.Savings <= 0)
            {
                monthly.Savings = monthly.OriginalPrice - monthly.Price;
            }

            // 更新终身会员价格
            if (lifetime != null)
            {
                // F2 gives two decimals; for example, a daily price of 0.2411 shows as "0.24".
                // Price and OriginalPrice use default number formatting.
                LifetimePrice = $"{lifetime.DailyPrice:F2}"; // 显示每日价格
                LifetimeCurrentPrice = $"¥{lifetime.Price}/终身";
                LifetimeOriginalPrice = $"原价 ¥{lifetime.OriginalPrice}/终身";
            }

            // 更新年度会员价格
            if (yearly != null)
            {
                YearlyCurrentPrice = $"¥{yearly.Price}/年";
                YearlyOriginalPrice = $"原价 ¥{yearly.OriginalPrice}/年";
                YearlyPrice = $"{yearly.DailyPrice:F2}"; // 显示每日价格
            }

            // 更新月度会员价格
            if (monthly != null)
            {
                MonthlyCurrentPrice = $"¥{monthly.Price}/月";
                MonthlyOriginalPrice = $"原价 ¥{monthly.OriginalPrice}/月";
                MonthlyPrice = $"{monthly.DailyPrice:F2}"; // 显示每日价格
            }

            // 更新开通按钮文案（使用终身会员价格）
            if (lifetime != null)
            {
                // Updated whatever plan is selected, so the button always offers lifetime.
                OpenButtonText = $"去开通（¥{lifetime.Price}/终身）";
            }

            // 更新当前选择的套餐信息
            switch (SelectedPackage)
            {
                // Fills the summary for the selected package; a missing config for that plan
                // leaves the previous summary in place. "monthly" and any unknown value share the
                // last branch.
                case "lifetime":
                    if (lifetime != null)
                    {
                        FinalPrice = $"{lifetime.Price}元";
                        OriginalPrice = $"{lifetime.OriginalPrice}元";
                        DiscountText = $"已省{lifetime.Savings}元";
                    }
                    break;
                case "yearly":
                    if (yearly != null)
                    {
                        FinalPrice = $"{yearly.Price}元";
                        OriginalPrice = $"{yearly.OriginalPrice}元";
                        DiscountText = $"已省{yearly.Savings}元";
                    }
                    break;
                case "monthly":
                default:
                    if (monthly != null)
                    {
                        FinalPrice = $"{monthly.Price}元";
                        OriginalPrice = $"{monthly.OriginalPrice}元";
                        DiscountText = $"已省{monthly.Savings}元";
                    }
                    break;
            }

            // 更新每日价格
            if (yearly != null)
            {
                YearlyDailyPrice = $"¥{yearly.DailyPrice:F2}/天";
            }
            if (monthly != null)
            {
                MonthlyDailyPrice = $"¥{monthly.DailyPrice:F2}/天";
            }
        }

        /// <summary>
        /// 使用默认价格信息更新
        /// </summary>
        private void UpdatePriceInfoWithDefaults()
        {
            // 使用默认价格
            LifetimeCurrentPrice = "¥88/终身";
            // Fixed fallback figures for when no server config is available; nothing here is
            // computed.
            LifetimeOriginalPrice = "原价 ¥288/终身";
            LifetimePrice = "0.24";

            YearlyCurrentPrice = "¥69/年";
            YearlyOriginalPrice = "原价 ¥169/年";
            YearlyPrice = "0.19";

            MonthlyCurrentPrice = "¥39/月";
            MonthlyOriginalPrice = "原价 ¥59/月";
            MonthlyPrice = "1.30";

            OpenButtonText = "去开通（¥88/终身）";

            // Only the selected package's per-day text is set here; the other plan's per-day text
            // keeps its previous value.
            switch (SelectedPackage)
            {
                case "lifetime":
                    FinalPrice = "88元";
                    OriginalPrice = "288元";
                    // The saving is the difference of the literals: 288 − 88 = 200.
                    DiscountText = "已省200元";
                    break;
                case "yearly":
                    FinalPrice = "69元";
                    OriginalPrice = "169元";
                    DiscountText = "已省100元";
                    YearlyDailyPrice = "¥0.19/天";
                    break;
                case "monthly":
                default:
                    FinalPrice = "39元";
                    OriginalPrice = "59元";
                    DiscountText = "已省20元";
                    MonthlyDailyPrice = "¥1.30/天";
                    break;
            }
        }

        /// <summary>
        /// 创建订单（指定付款方式）
        /// </summary>
        private async Task CreateOrderAsync(string planType, string paymentType = "wechat")
        {
            // Used by the two pay commands to show one payment method. The label says "微信" only
            // for "wechat"; any other value is labelled and processed as Alipay.
            try
            {
                // 在UI线程更新状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (paymentType == "wechat")
                    {
                        IsLoadingQRCode = true;
                        QRCodeStatus = "正在创建微信订单...";
                        IsQRCodeVisible = false;
                    }
                    else
                    {
                        IsLoadingAlipayQRCode = true;
                        AlipayQRCodeStatus = "正在创建支付宝订单...";
                        IsAlipayWebViewVisible = false;
                    }
                });

                // The key combines method and plan, for example "alipay_yearly"; a hit reuses that
                // order's CodeUrl instead of creating a second order for the same plan. Cache
                // lookup, creation and display are the same as for one side of the package switch.
                await CreateSinglePaymentOrderAsync(planType, paymentType, $"{paymentType}_{planType}", _paymentService.GetCachedOrders());
            }
            catch (Exception ex)
            {
                await ShowOrderExceptionAsync(paymentType, ex);
            }
        }

        /// <summary>
        /// 创建微信和支付宝订单（并行创建）
        /// </summary>
        private async Task CreateBothPaymentOrdersAsync(string planType)
        {
            // Called at start-up and on every package change; it shows loading for both methods
            // before either request returns.
            try
            {
                // 设置加载状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingQRCode = true;
                    IsLoadingAlipayQRCode = true;
                    QRCodeStatus = "正在创建微信订单...";
                    AlipayQRCodeStatus = "正在创建支付宝订单...";
                    IsQRCodeVisible = false;
                    IsAlipayWebViewVisible = false;
                });

                // 检查缓存订单
                var cachedOrders = _paymentService.GetCachedOrders();
                // One snapshot of the cache is read here and shared by both tasks; an order cached
                // after this read is not seen by them.
                var wechatCacheKey = $"wechat_{planType}";
                var alipayCacheKey = $"alipay_{planType}";

                // 并行创建微信和支付宝订单
                var wechatTask = CreateSinglePaymentOrderAsync(planType, "wechat", wechatCacheKey, cachedOrders);
                // Both tasks start before either is awaited, so the WeChat and Alipay requests
                // overlap; WhenAll then waits for both. Each task catches its own errors, so a
                // failure in one neither cancels nor hides the other.
                var alipayTask = CreateSinglePaymentOrderAsync(planType, "alipay", alipayCacheKey, cachedOrders);

                // 等待两个订单创建完成（无论成功或失败）
                await Task.WhenAll(wechatTask, alipayTask);
            }
            catch (Exception ex)
            {
                // 在UI线程更新状态
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Reached mainly when the cache read or a dispatcher call fails; per-method
                    // errors are handled inside CreateSinglePaymentOrderAsync and never reach this
                    // catch.
                    IsLoadingQRCode = false;
                    IsLoadingAlipayQRCode = false;
                    QRCodeStatus = $"创建订单异常: {ex.Message}";
                    AlipayQRCodeStatus = $"创建订单异常: {ex.Message}";
                    OrderStatus = "异常";
                    AlipayOrderStatus = "异常";
                });
            }
        }

        /// <summary>
        /// 创建单个支付订单
        /// </summary>
        private async Task CreateSinglePaymentOrderAsync(string planType, string paymentType, string cacheKey, Dictionary<string, PaymentOrderData> cachedOrders)
        {
                        var stopwatch = Stopwatch.StartNew();
            try
            {
                
                // 检查是否已有缓存的订单
                if (cachedOrders.TryGetValue(cacheKey, out var existingOrder))
                {
                    stopwatch.Stop();
                    
                    // Cache hit: only the matching method's status changes, and the stored CodeUrl
                    // is displayed without contacting the order service.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (paymentType == "wechat")
                        {
                            OrderStatus = "订单已创建";
                            QRCodeStatus = "正在生成二维码...";
                        }
                        else
                        {
                            AlipayOrderStatus = "订单已创建";
                            AlipayQRCodeStatus = "正在生成二维码...";
                        }
                    });
                    
                    await GenerateQRCodeAsync(existingOrder.CodeUrl, paymentType);
                    return;
                }

                // 创建新订单
                PaymentOrderResult result;
                // "wechat" picks the WeChat call; any other paymentType, which callers here pass
                // as "alipay", creates an Alipay order.
                if (paymentType == "wechat")
                {
                    result = await _paymentService.CreateWeChatOrderAsync(planType);
                }
                else
                {
                    result = await _paymentService.CreateAlipayOrderAsync(planType);
                }
                
                stopwatch.Stop();

                // 套餐已切换：较早的请求不再更新界面
                if (planType != SelectedPackage)
                    return;

                if (result.Success && result.Data != null)
                {
                    // 订单创建成功，更新状态并生成二维码
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (paymentType == "wechat")
                        {
                            OrderStatus = "订单已创建";
                            QRCodeStatus = "正在生成二维码...";
                        }
                        else
                        {
                            AlipayOrderStatus = "订单已创建";
                            AlipayQRCodeStatus = "正在生成二维码...";
                        }
                    });

                    await GenerateQRCodeAsync(result.Data.CodeUrl, paymentType);
                }
                else
                {
                    // 订单创建失败，更新状态
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // A failure updates only this method's fields, so the other method's QR
                        // code or payment page stays as it is.
                        if (paymentType == "wechat")
                        {
                            IsLoadingQRCode = false;
                            QRCodeStatus = $"创建订单失败: {result.Error}";
                            OrderStatus = "创建失败";
                        }
                        else
                        {
                            IsLoadingAlipayQRCode = false;
                            AlipayQRCodeStatus = $"创建订单失败: {result.Error}";
                            AlipayOrderStatus = "创建失败";
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // 异常处理
                stopwatch.Stop();
                
                // Same split as the failure branch, with the exception message shown to the user.
                await ShowOrderExceptionAsync(paymentType, ex);
            }
        }

        /// <summary>
        /// 在UI线程显示创建订单异常（微信或支付宝一侧）
        /// </summary>
        private async Task ShowOrderExceptionAsync(string paymentType, Exception ex)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (paymentType == "wechat")
                {
                    IsLoadingQRCode = false;
                    QRCodeStatus = $"创建订单异常: {ex.Message}";
                    OrderStatus = "异常";
                }
                else
                {
                    IsLoadingAlipayQRCode = false;
                    AlipayQRCodeStatus = $"创建订单异常: {ex.Message}";
                    AlipayOrderStatus = "异常";
                }
            });
        }

        /// <summary>
        /// 生成二维码（统一处理微信和支付宝）
        /// </summary>
        /// <param name="codeUrl">支付链接</param>
        /// <param name="paymentType">支付类型""wechat"" 或 ""alipay""</param>
        private async Task GenerateQRCodeAsync(string codeUrl, string paymentType = "wechat")
        {
                        var stopwatch = Stopwatch.StartNew();
            try
            {
                
                // WeChat gets an image decoded from the service's QR bytes; Alipay gets only the
                // page address, which the view shows while IsAlipayWebViewVisible is true.
                if (paymentType == "wechat")
                {
                    // 微信使用本地二维码图片生成
                    var qrCodeBytes = await _paymentService.GenerateQRCodeAsync(codeUrl);
                    stopwatch.Stop();

                    // 在UI线程更新图片
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The bitmap is built on the UI thread. With BitmapCacheOption.OnLoad the
                        // whole image is decoded during EndInit, which lets the using block
                        // dispose the stream right afterwards.
                        using (var stream = new MemoryStream(qrCodeBytes))
                        {
                            var bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = stream;
                            bitmapImage.EndInit();
                            // Freeze makes the bitmap immutable, so WPF can share it across
                            // threads without change tracking.
                            bitmapImage.Freeze();

                            QRCodeImage = bitmapImage;
                            // The loading flag is cleared only once the image is ready, so it
                            // covers both fetching the bytes and decoding them.
                            IsQRCodeVisible = true;
                            IsLoadingQRCode = false;
                            QRCodeStatus = "请使用微信扫码支付";
                        }
                    });
                }
                else
                {
                    // 支付宝使用codeUrl直接跳转到支付页面
                    stopwatch.Stop();
                    
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // codeUrl is passed through unchanged; nothing here checks it.
                        AlipayPaymentUrl = codeUrl;
                        IsAlipayWebViewVisible = true;
                        IsLoadingAlipayQRCode = false;
                        AlipayQRCodeStatus = "请在网页中完成支付宝支付";
                    });
                }
                
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A failure from the service or from decoding on the UI thread ends here; only
                    // the affected method's loading flag and status change.
                    if (paymentType == "wechat")
                    {
                        IsLoadingQRCode = false;
                        QRCodeStatus = $"生成二维码失败: {ex.Message}";
                    }
                    else
                    {
                        IsLoadingAlipayQRCode = false;
                        AlipayQRCodeStatus = $"生成二维码失败: {ex.Message}";
                    }
                });
            }
        }

        /// <summary>
        /// 支付宝支付
        /// </summary>
        private async void ExecutePayWithAlipay()
        {
            try
            {
                // Command handler declared async void; the try/catch keeps an exception from
                // reaching the dispatcher unhandled. It orders the currently selected package.
                await CreateOrderAsync(SelectedPackage, "alipay");
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingAlipayQRCode = false;
                    AlipayQRCodeStatus = $"创建支付宝订单异常: {ex.Message}";
                    AlipayOrderStatus = "异常";
                });
            }
        }

        /// <summary>
        /// 微信支付
        /// </summary>
        private async void ExecutePayWithWeChat()
        {
            try
            {
                // Same pattern as the Alipay command, for WeChat.
                await CreateOrderAsync(SelectedPackage, "wechat");
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoadingQRCode = false;
                    QRCodeStatus = $"创建微信订单异常: {ex.Message}";
                    OrderStatus = "异常";
                });
            }
        }

        /// <summary>
        /// 初始化倒计时
        /// </summary>
        private void InitializeCountdown()
        {
            // 检查是否需要初始化静态倒计时
            if (!_countdownInitialized || (_sharedEndTime.HasValue && _sharedEndTime.Value <= DateTime.Now))
            {
                // 第一次初始化或共享时间已过期，设置15分钟倒计时
                _endTime = DateTime.Now.AddMinutes(15);
                // Starts a new 15-minute window on first use in the process, or once the shared
                // window has passed; otherwise the existing window is reused. Example: opened at
                // time t, closed, then reopened at t + 5:30 shows 09:30 left; reopened at t +
                // 16:00 it starts again from 15:00.
                _sharedEndTime = _endTime;
                _countdownInitialized = true;
            }
            else
            {
                // 使用已有的静态倒计时时间，状态会自动保持
                _endTime = _sharedEndTime.Value;
            }

            // 启动定时器（每次对话框打开都需要重新创建定时器实例）
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // A new timer for each instance; only the end time is shared. The timer belongs to the
            // calling thread's dispatcher, so its ticks arrive on the UI thread.
            _countdownTimer.Tick += OnCountdownTick;
            _countdownTimer.Start();

            // 立即更新一次显示
            UpdateCountdown();
        }

        /// <summary>
        /// 倒计时定时器事件
        /// </summary>
        private void OnCountdownTick(object? sender, EventArgs e)
        {
            // Runs on the UI thread, so it can set bound properties directly.
            UpdateCountdown();
        }

        /// <summary>
        /// 更新倒计时显示
        /// </summary>
        private void UpdateCountdown()
        {
            // Recomputed from the clock on every tick rather than counted down, so late ticks do
            // not make the display drift.
            var timeSpan = _endTime - DateTime.Now;

            // At or past zero it shows 00:00, stops the timer and raises the end flag; since the
            // timer is stopped, no further ticks follow.
            if (timeSpan.TotalSeconds <= 0)
            {
                CountdownMinutes = "00";
                CountdownSeconds = "00";
                _countdownTimer?.Stop();
                IsCountdownEnded = true; // 倒计时结束，通知外部
                return;
            }

            // Uses the Minutes and Seconds parts; the end time is at most 15 minutes ahead, so no
            // hours are lost. Example: 14 minutes 59.6 seconds left shows "14" and "59", because
            // Seconds drops the fraction.
            CountdownMinutes = timeSpan.Minutes.ToString("D2");
            CountdownSeconds = timeSpan.Seconds.ToString("D2");
        }




        /// <summary>
        /// 选择终身套餐并开通
        /// </summary>
        private async void ExecuteSelectLifetimeAndOpen()
        {
            // 设置为终身会员
            SelectedPackage = "lifetime";
            // Handler for the open button, which appears only for yearly or monthly; it first
            // moves the selection and highlight to lifetime.
            UpdatePackageStyles();

            // 更新价格信息（使用缓存的配置数据）
            if (_pricingConfigs != null)
            {
                UpdatePriceInfoFromConfig(_pricingConfigs);
            }
            else
            {
                UpdatePriceInfoWithDefaults();
            }

            // 检查是否已有创建好的订单
            var cachedOrders = _paymentService.GetCachedOrders();
            // Only the WeChat key is checked: if a lifetime WeChat order exists, its QR code is
            // shown and the Alipay page is switched to lifetime as well; otherwise both orders are
            // created.
            var wechatCacheKey = $"wechat_{SelectedPackage}";

            if (cachedOrders.TryGetValue(wechatCacheKey, out var existingOrder))
            {
                // 直接显示已有的二维码
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OrderStatus = "订单已创建";
                    QRCodeStatus = "正在生成二维码...";
                });

                // paymentType defaults to "wechat" here.
                await GenerateQRCodeAsync(existingOrder.CodeUrl);
                await CreateOrderAsync(SelectedPackage, "alipay");
            }
            else
            {
                // 创建微信和支付宝订单
                await CreateBothPaymentOrdersAsync(SelectedPackage);
            }
        }

        /// <summary>
        /// 初始化时选择终身套餐并创建订单（静默初始化，不关联具体支付）
        /// </summary>
        private async Task SelectLifetimeAndCreateOrderAsync()
        {
            // Start-up step run from the constructor's background task; exceptions are caught and
            // dropped, so that unobserved task never faults.
            try
            {
                // 在UI线程设置套餐样式
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Runs on a thread-pool thread, so the selection and styles are set through
                    // the dispatcher.
                    SelectedPackage = "lifetime";
                    UpdatePackageStyles();
                });

                // 创建微信和支付宝订单（同步设置两种支付方式的订单）
                await CreateBothPaymentOrdersAsync(SelectedPackage);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 更新套餐样式
        /// </summary>
        private void UpdatePackageStyles()
        {
            // 重置所有套餐样式为默认样式
            LifetimeBackground = "#FFFFFF";
            // Every card is reset first so that at most one ends up highlighted; an unknown
            // SelectedPackage leaves none highlighted.
            LifetimeBorderBrush = "Transparent";
            LifetimeBorderThickness = "0";

            YearlyBackground = "#FFFFFF";
            YearlyBorderBrush = "Transparent";
            YearlyBorderThickness = "0";

            MonthlyBackground = "#FFFFFF";
            MonthlyBorderBrush = "Transparent";
            MonthlyBorderThickness = "0";

            // 根据选择的套餐设置选中样式
            switch (SelectedPackage)
            {
                case "lifetime":
                    // 终身会员选中样式（橙色边框背景）
                    LifetimeBackground = "#FDEDD4";
                    LifetimeBorderBrush = "#F5A54C";
                    LifetimeBorderThickness = "2";
                    // Hidden for lifetime, because the button itself offers lifetime.
                    IsOpenButtonVisible = false;
                    break;

                case "yearly":
                    // 年度会员选中样式（橙色边框背景）
                    YearlyBackground = "#FDEDD4";
                    YearlyBorderBrush = "#F5A54C";
                    YearlyBorderThickness = "2";
                    IsOpenButtonVisible = true;
                    break;

                case "monthly":
                    // 月度会员选中样式（橙色边框背景）
                    MonthlyBackground = "#FDEDD4";
                    MonthlyBorderBrush = "#F5A54C";
                    MonthlyBorderThickness = "2";
                    IsOpenButtonVisible = true;
                    break;
            }
        }

        /// <summary>
        /// 初始化订单状态轮询定时器
        /// </summary>
        private void StartOrderStatusPolling()
        {
            // 停止并清理旧的定时器
            if (_orderStatusTimer != null)
            {
                // Stopping before replacing keeps two timers from polling at once when polling is
                // started again; the old timer keeps its handler but no longer ticks.
                _orderStatusTimer.Stop();
                _orderStatusTimer = null;
            }

            // 创建新的定时器
            _orderStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5) // 每5秒查询一次
            };
            // DispatcherTimer raises Tick on the UI thread and does not wait for the async
            // handler, so a check that takes longer than 5 seconds overlaps with the next one.
            _orderStatusTimer.Tick += async (sender, e) => await CheckOrderStatusAsync();
            _orderStatusTimer.Start();
        }

        /// <summary>
        /// 检查订单状态
        /// </summary>
        private async Task CheckOrderStatusAsync()
        {
            try
            {
                // Any failure during a tick is swallowed and the timer keeps running, so the next
                // tick tries again.
                var cachedOrders = _paymentService.GetCachedOrders();
                // An empty cache, for example while the orders are still being created, only skips
                // this tick; Cleanup stops the timer.
                if (cachedOrders.Count == 0)
                {
                    return;
                }

                // 获取所有订单号
                var orderIds = cachedOrders.Values.Select(o => o.OrderId).ToList();

                // 批量查询订单状态
                var batchResult = await _paymentService.QueryOrdersStatusAsync(orderIds);

                // Every cached order id, for any plan and method, goes into one batch query; an
                // unsuccessful or empty result leaves the display as it is until the next tick.
                if (batchResult.Success && batchResult.Data != null && batchResult.Data.Any())
                {
                    // 检查是否有支付成功的订单
                    var paidOrderStatus = batchResult.Data.FirstOrDefault(o => o.Status?.ToLower() == "paid");
                    
                    // The status match ignores case through ToLower, and the first paid order
                    // found wins, so a payment for any cached plan or method counts as success.
                    if (paidOrderStatus != null && !string.IsNullOrEmpty(paidOrderStatus.OrderId))
                    {
                        // 停止轮询
                        _orderStatusTimer?.Stop();

                        // 切换到UI线程处理所有UI更新
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // This InvokeAsync overload receives an async lambda, so awaiting it
                            // waits only until the lambda returns its Task at its first await; the
                            // refresh, the success dialog and the follow-up refresh continue after
                            // this method has returned.
                            QRCodeStatus = "支付成功！";
                            OrderStatus = "paid";

                            // 传递支付成功信息
                            var planInfo = $"套餐类型：{GetPlanTypeDisplayName(paidOrderStatus.PlanInfo.PlanType)}";
                            // validTimeInfo stays empty. Membership is refreshed before the
                            // success dialog opens, and user info is refreshed again on a
                            // thread-pool task that is not awaited.
                            var validTimeInfo = string.Empty;

                            // 先刷新用户会员状态
                            await RefreshUserMembershipStatusAsync();

                            // 显示支付成功对话框
                            await ShowPaymentSuccessDialogAsync(planInfo, validTimeInfo, "会员开通成功");

                            // 后台再次刷新用户信息
                            _ = Task.Run(async () => await _authService.RefreshUserInfoAsync());
                        });
                    }
                    else
                    {
                        // 获取当前套餐的订单，检查微信和支付宝状态
                        var expectedWechatKey = $"wechat_{SelectedPackage}";
                        // With no paid order, only the selected package's orders are reported,
                        // looked up with the same keys used when they were created.
                        var expectedAlipayKey = $"alipay_{SelectedPackage}";
                        
                        PaymentOrderData? currentWechatOrder = null;
                        PaymentOrderData? currentAlipayOrder = null;
                        
                        // TryGetValue leaves the variable null when the key is missing, so a
                        // method without an order for this package is skipped below.
                        cachedOrders.TryGetValue(expectedWechatKey, out currentWechatOrder);
                        cachedOrders.TryGetValue(expectedAlipayKey, out currentAlipayOrder);
                        
                        // 检查微信订单状态
                        if (currentWechatOrder != null)
                        {
                            // The batch entry is matched by order id; if the order is missing from
                            // the result, its display stays unchanged.
                            var wechatOrderStatus = batchResult.Data.FirstOrDefault(o => o.OrderId == currentWechatOrder.OrderId);
                            if (wechatOrderStatus != null)
                            {
                                // 切换到UI线程更新状态显示
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    // The raw server status is shown, or "未知状态" when it is null.
                                    OrderStatus = wechatOrderStatus.Status ?? "未知状态";
                                });
                                
                                // 检查是否需要特殊处理（过期或取消）
                                if (wechatOrderStatus.Status?.ToLower() == "expired" || wechatOrderStatus.Status?.ToLower() == "cancelled")
                                {
                                    // 切换到UI线程更新界面状态
                                    await Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        // Expired and cancelled differ only in the message: the QR
                                        // code is hidden and the user is asked to create a new
                                        // order, while polling continues.
                                        QRCodeStatus = wechatOrderStatus.Status.ToLower() == "expired" ? "微信订单已过期，请重新创建订单" : "微信订单已取消，请重新创建订单";
                                        IsQRCodeVisible = false;
                                        IsLoadingQRCode = false;
                                    });
                                }
                            }
                        }
                        
                        // 检查支付宝订单状态
                        if (currentAlipayOrder != null)
                        {
                            var alipayOrderStatus = batchResult.Data.FirstOrDefault(o => o.OrderId == currentAlipayOrder.OrderId);
                            if (alipayOrderStatus != null)
                            {
                                // 切换到UI线程更新状态显示
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    // Same handling as for WeChat, applied to the Alipay fields.
                                    AlipayOrderStatus = alipayOrderStatus.Status ?? "未知状态";
                                });
                                
                                // 检查是否需要特殊处理（过期或取消）
                                if (alipayOrderStatus.Status?.ToLower() == "expired" || alipayOrderStatus.Status?.ToLower() == "cancelled")
                                {
                                    // 切换到UI线程更新界面状态
                                    await Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        // For Alipay, the payment page is hidden instead of a QR
                                        // image.
                                        AlipayQRCodeStatus = alipayOrderStatus.Status.ToLower() == "expired" ? "支付宝订单已过期，请重新创建订单" : "支付宝订单已取消，请重新创建订单";
                                        IsAlipayWebViewVisible = false;
                                        IsLoadingAlipayQRCode = false;
                                    });
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // 轮询异常不影响用户界面，静默处理
            }
        }

        /// <summary>
        /// 获取当前套餐的订单信息
        /// </summary>
        /// <param name="paymentType">支付类型：wechat 或 alipay</param>
        /// <returns>订单信息</returns>
        private PaymentOrderData? GetCurrentPackageOrder(string paymentType)
        {
            // Looks up the order for the selected package and the given method, for example
            // "wechat_lifetime"; returns null when none is cached.
            var cachedOrders = _paymentService.GetCachedOrders();
            var orderKey = $"{paymentType}_{SelectedPackage}";
            cachedOrders.TryGetValue(orderKey, out var order);
            return order;
        }
        
        /// <summary>
        /// 检查当前套餐是否有任何订单
        /// </summary>
        /// <returns>是否有订单</returns>
        private bool HasCurrentPackageOrders()
        {
            var wechatOrder = GetCurrentPackageOrder("wechat");
            var alipayOrder = GetCurrentPackageOrder("alipay");
            // True if either method has a cached order for the selected package.
            return wechatOrder != null || alipayOrder != null;
        }

        /// <summary>
        /// 刷新用户会员状态
        /// </summary>
        private async Task RefreshUserMembershipStatusAsync()
        {
            try
            {

                var refreshSuccess = false;

                // 如果用户已登录，使用认证服务刷新
                if (_authService.IsLoggedIn)
                {
                    // Logged-in users refresh through the auth service; otherwise only the
                    // membership status service is asked.
                    refreshSuccess = await _authService.RefreshUserInfoAsync();
                }
                else
                {
                    // 未登录用户，使用会员状态服务刷新
                    refreshSuccess = await _membershipStatusService.RefreshMembershipStatusAsync();
                }

                if (refreshSuccess)
                {

                    // 如果用户已登录，同时触发会员状态服务的刷新事件
                    if (_authService.IsLoggedIn)
                    {
                        try
                        {
                            // After a successful logged-in refresh, the membership service is
                            // refreshed as well so that its state matches; a failure here is
                            // ignored because the main refresh has already succeeded.
                            await _membershipStatusService.RefreshMembershipStatusAsync();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                else
                {

                    // 尝试备选刷新方案
                    if (_authService.IsLoggedIn)
                    {
                        // If the refresh reports failure, a logged-in user's locally stored
                        // authentication is reloaded instead; a user who is not logged in gets no
                        // fallback.
                        _authService.LoadUserAuthentication(); // 重新加载本地数据
                    }
                }
            }
            catch (Exception ex)
            {
                // 异常处理，不抛出异常以免影响用户体验
                // 刷新失败时尝试重新加载本地数据作为备选
                if (_authService.IsLoggedIn)
                {
                    try
                    {
                        // The same local reload is tried after an exception, and any error from it
                        // is dropped, so this method never throws.
                        _authService.LoadUserAuthentication();
                    }
                    catch (Exception loadEx)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 获取套餐类型的显示名称
        /// </summary>
        /// <param name="planType">套餐类型代码</param>
        /// <returns>显示名称</returns>
        private string GetPlanTypeDisplayName(string planType)
        {
            // Case-insensitive mapping; an unknown type is returned as given, for example "weekly"
            // stays "weekly". "quarterly" is mapped even though the dialog has no quarterly card.
            return planType.ToLower() switch
            {
                "monthly" => "月度会员",
                "quarterly" => "季度会员",
                "yearly" => "年度会员",
                "lifetime" => "终身会员",
                _ => planType
            };
        }

        /// <summary>
        /// 显示支付成功对话框
        /// </summary>
        /// <param name="planInfo">套餐信息</param>
        /// <param name="validTimeInfo">有效时间信息</param>
        /// <param name="title">对话框标题</param>
        private async Task ShowPaymentSuccessDialogAsync(string? planInfo = null, string? validTimeInfo = null, string title = "支付成功")
        {
            try
            {
                // 使用OverlayWindow显示对话框
                var paymentSuccessDialog = new Views.Dialogs.PaymentSuccessDialog();
                // Built on the calling thread, which here is the UI thread inside the paid-order
                // dispatcher call.
                paymentSuccessDialog.Initialize(planInfo, validTimeInfo, title);
                
                // Awaited, so the caller's next step runs only after this task completes; any
                // exception from showing the dialog is swallowed.
                await Views.Controls.OverlayWindow.ShowDialogAsync(paymentSuccessDialog);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // Stops both timers; the static end time is kept, so the next dialog continues the
            // same countdown.
            _countdownTimer?.Stop();
            // Once the cache is cleared, the next dialog's constructor finds no cached orders and
            // creates new ones.
            _orderStatusTimer?.Stop();

            // 清理订单缓存
            _paymentService.ClearOrderCache();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Delegates entirely to Cleanup, so Dispose and Cleanup do the same work.
            Cleanup();
        }
    }
}
