/*
 * Runs the one-time startup sequence and reports one success flag plus the last error message.
 * InitializeApplicationAsync calls its private stages in a fixed order: the data directory, then
 * the free or paid mode fetched from the server, then process cleanup and monitoring in parallel
 * with version detection, then the account cache, and finally path validation, VIP refresh,
 * membership and pricing preload together. Stages that wrap their errors and rethrow make the
 * whole run fail. The others swallow their errors so startup continues with defaults. The injected
 * services hold the resulting data; this class keeps only the initialized flag and the error text.
 */
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 应用程序初始化服务实现
    /// </summary>
    public class ApplicationInitializationService : IApplicationInitializationService
    {
        private readonly IWeChatDetectionService _weChatDetectionService;
        private readonly IWeChatAccountInfoService _weChatAccountInfoService;
        private readonly IUserAuthenticationService _userAuthenticationService;
        private readonly IMembershipStatusService _membershipStatusService;
        private readonly IPricingCacheService _pricingCacheService;
        private readonly IAppVersionModeService _appVersionModeService; // 🔥 版本字段缓存服务
        private readonly IApiConfigurationService _apiConfig; // 🔥 统一API地址
        private readonly IWeChatProcessHookService _weChatProcessHookService; // 🎯 微信进程Hook服务依赖
        /// <summary>
        /// Becomes true only after every stage has completed, so a failed run leaves it false and
        /// the next call repeats all stages from the start.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// One client per service instance, used only by the mode request; it keeps HttpClient's
        /// default timeout of 100 seconds.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient(); // 🔥 复用的无全局依赖HttpClient

        public bool IsInitialized => _isInitialized;
        private string _initializationError = string.Empty;
        public string InitializationError => _initializationError;

        public ApplicationInitializationService(
            IWeChatDetectionService weChatDetectionService,
            IWeChatAccountInfoService weChatAccountInfoService,
            IUserAuthenticationService userAuthenticationService,
            IMembershipStatusService membershipStatusService,
            IPricingCacheService pricingCacheService,
            IWeChatProcessHookService weChatProcessHookService,
            IAppVersionModeService appVersionModeService,
            IApiConfigurationService apiConfigurationService)
        {
            _weChatDetectionService = weChatDetectionService ?? throw new ArgumentNullException(nameof(weChatDetectionService));
            _weChatAccountInfoService = weChatAccountInfoService ?? throw new ArgumentNullException(nameof(weChatAccountInfoService));
            _userAuthenticationService = userAuthenticationService ?? throw new ArgumentNullException(nameof(userAuthenticationService));
            _membershipStatusService = membershipStatusService ?? throw new ArgumentNullException(nameof(membershipStatusService));
            _pricingCacheService = pricingCacheService ?? throw new ArgumentNullException(nameof(pricingCacheService));
            _weChatProcessHookService = weChatProcessHookService ?? throw new ArgumentNullException(nameof(weChatProcessHookService)); // 🎯 初始化Hook服务
            _appVersionModeService = appVersionModeService ?? throw new ArgumentNullException(nameof(appVersionModeService));
            // Unlike the other dependencies, a null API configuration does not throw; a new
            // ApiConfigurationService is used so a base URL is still available.
            _apiConfig = apiConfigurationService ?? new ApiConfigurationService();
        }

        /// <summary>
        /// 初始化应用程序数据
        /// </summary>
        public async Task<bool> InitializeApplicationAsync()
        {
            // After a successful run, repeat calls return at once without touching any service.
            if (_isInitialized)
            {
                return true;
            }

            var totalStopwatch = Stopwatch.StartNew();

            try
            {
                // 第一阶段：基础目录初始化（快速，不阻塞）
                await InitializeAppDataDirectoryAsync();
                // Awaited before the parallel stages, so the free or paid mode is already set on
                // the mode service before any later stage starts.
                await InitializeAppVersionModeAsync(); // 🔥 从服务器获取版本字段

                // 🔥 优化：WeChat相关操作并行执行 - 这些是最耗时的操作！
                var wechatStopwatch = Stopwatch.StartNew();
                // Task.WhenAll waits for both stages even if one faults, then rethrows the first
                // exception into the catch below.
                await Task.WhenAll(
                    InitializeWeChatProcessManagementAsync(),
                    InitializeWeChatVersionCacheAsync()    // 微信版本检测 - 最耗时操作之一
                );
                wechatStopwatch.Stop();

                // 账号缓存依赖于进程管理和文件路径验证完成
                await InitializeWeChatAccountCacheAsync();    // 需要先有文件路径缓存

                // 🔥 优化：其他操作也并行执行
                var otherStopwatch = Stopwatch.StartNew();
                // Each of these four stages catches its own errors, so this await never throws and
                // only waits for the slowest of them.
                await Task.WhenAll(
                    ValidateWeChatFilePathAsync(),        // 文件系统操作
                    RefreshUserVipStatusAsync(),          // 网络操作
                    InitializeMembershipStatusAsync(),    // 网络操作
                    PreloadPricingConfigAsync()           // 网络操作
                );
                otherStopwatch.Stop();

                _isInitialized = true;
                _initializationError = string.Empty;

                totalStopwatch.Stop();
                return true;
            }
            catch (Exception ex)
            {
                totalStopwatch.Stop();
                // Only the message is kept and _isInitialized stays false, so the caller gets
                // false and a later call retries every stage.
                _initializationError = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// 初始化应用版本字段（付费/免费）并缓存到本地
        /// </summary>
        private async Task InitializeAppVersionModeAsync()
        {
            try
            {
                // Uses 1.0.0 only when the mode service returns null; the value is URL-escaped, so
                // 1.0.0 is sent as ?version=1.0.0.
                var version = _appVersionModeService.AppVersion ?? "1.0.0";
                var url = $"{_apiConfig.BaseUrl}/api/version/mode/?version={Uri.EscapeDataString(version)}";

                var response = await _httpClient.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();

                // Any non-success status, such as 404, skips parsing and falls through to the paid
                // default below.
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Parse throws on a body that is not JSON, and GetBoolean throws when success
                    // is not a JSON boolean; both go to the catch, which sets paid mode.
                    if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                        root.TryGetProperty("data", out var data))
                    {
                        string? mode = null;
                        if (data.TryGetProperty("mode", out var modeProp) && modeProp.ValueKind == JsonValueKind.String)
                        {
                            mode = modeProp.GetString();
                        }
                        // Only a string mode equal to Free in any letter case gives free mode; a
                        // missing, null, non-string or unknown mode gives paid.
                        var appMode = string.Equals(mode, "Free", StringComparison.OrdinalIgnoreCase)
                            ? AppPricingMode.Free
                            : AppPricingMode.Paid; // 默认付费
                        // The mode service starts in free mode, so a Paid result raises its
                        // ModeChanged event, while a Free result changes nothing and raises no
                        // event.
                        _appVersionModeService.SetMode(appMode);
                        return;
                    }
                }

                // 404 或解析失败：默认付费
                _appVersionModeService.SetMode(AppPricingMode.Paid);
            }
            catch (Exception)
            {
                // Network failures, timeouts and parse errors all end in paid mode, so this stage
                // never throws and never fails initialization.
                _appVersionModeService.SetMode(AppPricingMode.Paid);
            }
        }


        /// <summary>
        /// 初始化微信版本缓存
        /// </summary>
        private async Task InitializeWeChatVersionCacheAsync()
        {
            // The detection calls are synchronous, so they run on a pool thread to overlap with
            // process management.
            await Task.Run(() =>
            {
                var versionStopwatch = Stopwatch.StartNew();

                try
                {
                    // Fills the detection service's version cache first, so the
                    // GetInstalledVersionInfo call below reads the fresh cache.
                    _weChatDetectionService.InitializeVersionCache();

                    versionStopwatch.Stop();

                    // 🔥 在这里获取版本信息，确保使用最新缓存
                    var versionInfo = _weChatDetectionService.GetInstalledVersionInfo();
                }
                catch (Exception ex)
                {
                    // Wrapping and rethrowing makes a detection failure fail the whole
                    // initialization.
                    throw new Exception($"微信版本缓存初始化失败: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 初始化微信账号缓存
        /// </summary>
        private async Task InitializeWeChatAccountCacheAsync()
        {
            await Task.Run(() =>
            {
                var accountStopwatch = Stopwatch.StartNew();

                try
                {
                    // 缓存微信账号信息
                    var cacheSuccess = _weChatAccountInfoService.InitializeAccountCache();

                    accountStopwatch.Stop();

                    if (cacheSuccess)
                    {
                        // 获取缓存信息
                        var accountInfo = _weChatAccountInfoService.GetCachedAccountInfo();
                    }
                }
                catch (Exception ex)
                {
                    // A thrown exception, unlike a false result, fails the whole initialization.
                    throw new Exception($"微信文件路径验证失败: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 验证微信文件路径
        /// </summary>
        private async Task ValidateWeChatFilePathAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    // 优先检查是否已有自动生成的路径
                    var currentPath = _weChatDetectionService.GetWeChatFilesPath();

                    // An empty lookup result and a lookup exception both clear the stored path and
                    // save the configuration, so a path left over from an earlier account is not
                    // reused; failures of that save are ignored.
                    if (string.IsNullOrEmpty(currentPath))
                    {
                        try
                        {
                            // 关键：路径为空时显式清空已保存的WeChat路径和缓存，避免旧账户路径残留
                            ConfigurationHelper.SetWeChatFilesPath(string.Empty);
                            ConfigurationHelper.SaveConfiguration();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        ConfigurationHelper.SetWeChatFilesPath(string.Empty);
                        ConfigurationHelper.SaveConfiguration();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// 刷新用户VIP状态
        /// </summary>
        private async Task RefreshUserVipStatusAsync()
        {
            try
            {
                // When no user is logged in, the network call is skipped entirely.
                if (!_userAuthenticationService.IsLoggedIn)
                {
                    return;
                }

                var stopwatch = Stopwatch.StartNew();
                // The refreshed user data is kept by the authentication service; a false result
                // has the same effect on startup as success.
                var success = await _userAuthenticationService.RefreshUserInfoAsync();
                stopwatch.Stop();

                if (success)
                {
                    var user = _userAuthenticationService.CurrentUser;
                }
            }
            catch (Exception)
            {
                // VIP状态刷新失败不影响应用程序启动
            }
        }

        /// <summary>
        /// 初始化会员状态服务
        /// </summary>
        private async Task InitializeMembershipStatusAsync()
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // The membership data stays in the membership service; both a false result and an
                // exception let startup continue.
                var success = await _membershipStatusService.InitializeMembershipStatusAsync();
                stopwatch.Stop();

                if (success)
                {
                    var summary = _membershipStatusService.GetMembershipStatusSummary();
                }
            }
            catch (Exception)
            {
                // 会员状态初始化失败不影响应用程序启动
            }
        }

        /// <summary>
        /// 预加载定价配置
        /// </summary>
        private async Task PreloadPricingConfigAsync()
        {
            try
            {
                // Neither the result nor the load time changes the outcome; pricing failures never
                // block startup.
                var success = await _pricingCacheService.PreloadPricingConfigAsync();
                var loadTime = _pricingCacheService.GetPricingLoadTime();
            }
            catch (Exception)
            {
                // 定价配置预加载失败不影响应用程序启动
            }
        }

        /// <summary>
        /// 初始化应用程序数据目录
        /// </summary>
        private async Task InitializeAppDataDirectoryAsync()
        {
            // Reading AppDataPathManager.AppDataDirectory is the whole stage; an exception from
            // that property is wrapped and fails initialization.
            await Task.Run(() =>
            {
                try
                {
                    // 🗂️ 使用AppDataPathManager确保统一的数据目录
                    var appDataDirectory = AppDataPathManager.AppDataDirectory;
                }
                catch (Exception ex)
                {
                    throw new Exception($"应用程序数据目录初始化失败: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 🎯 初始化微信进程管理（启动Hook监控）
        /// </summary>
        private async Task InitializeWeChatProcessManagementAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    // 🔧 首先清理现有微信进程
                    try
                    {
                        // Client processes that are already running are closed before monitoring
                        // starts; an error here is ignored and monitoring is still attempted.
                        WindowHelper.KillAllExistingWeChatProcesses();
                    }
                    catch (Exception)
                    {
                    }

                    // 🎯 启动微信进程Hook监控
                    try
                    {
                        // 检查是否已经在监控中
                        if (_weChatProcessHookService.IsMonitoring)
                        {
                            // When monitoring is already running, this return leaves only the
                            // lambda, so the stage completes normally without a second
                            // StartMonitoring call.
                            return;
                        }

                        // A failure to start monitoring is swallowed, so it never fails
                        // initialization.
                        _weChatProcessHookService.StartMonitoring();
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"微信进程管理初始化失败: {ex.Message}", ex);
                }
            });
        }
    }
}
