/*
 * Talks to the backend's payment API under {BaseUrl}/api/payment/: plan prices, order creation
 * per payment type and plan for this device, and a batch status query. Created orders are kept in
 * a per-instance cache under "{paymentType}_{planType}", so a dialog finds and polls its own
 * orders. WeChat Pay QR images are drawn locally from the order's code URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using QRCoder;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 支付服务实现
    /// </summary>
    public class PaymentService : IPaymentService
    {
        /// <summary>
        /// One shared snake_case policy: PlanType and OrderIds go on the wire as plan_type and
        /// order_ids, and response fields are matched the same way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = new SnakeCaseNamingPolicy()
        };

        private readonly IApiConfigurationService _apiConfig;
        private readonly IDeviceIdentificationService _deviceIdentificationService;
        /// <summary>
        /// Each PaymentService instance has its own client with a 15-second timeout. A timeout
        /// surfaces as an exception, which every method turns into an error result.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Holds only the latest order per payment type and plan. A second wechat order for plan
        /// vip replaces the first under the key wechat_vip. Every access goes through _cacheLock.
        /// </summary>
        private readonly Dictionary<string, PaymentOrderData> _orderCache = new Dictionary<string, PaymentOrderData>();
        private readonly object _cacheLock = new object();

        public PaymentService(IApiConfigurationService apiConfig, IDeviceIdentificationService deviceIdentificationService)
        {
            _apiConfig = apiConfig;
            _deviceIdentificationService = deviceIdentificationService;
        }

        /// <summary>
        /// Read on each access, although ApiConfigurationService fixes BaseUrl when it is
        /// constructed.
        /// </summary>
        private string PaymentBaseUrl => _apiConfig.BaseUrl + "/api/payment";

        public async Task<ApiResponse<PricingConfigDataCollection>> GetPricingConfigAsync()
        {
            try
            {
                // GetFromJsonAsync throws on a non-success status, so an HTTP error ends in the
                // catch with the exception message. A body of JSON null gives the empty-response
                // error.
                var response = await _httpClient.GetFromJsonAsync<ApiResponse<PricingConfigDataCollection>>(PaymentBaseUrl + "/pricing/", JsonOptions);
                return response ?? new ApiResponse<PricingConfigDataCollection> { Success = false, Error = "空响应" };
            }
            catch (Exception ex)
            {
                return new ApiResponse<PricingConfigDataCollection> { Success = false, Error = ex.Message };
            }
        }

        public Task<PaymentOrderResult> CreateWeChatOrderAsync(string planType, string? deviceId = null) =>
            CreateOrderAsync("wechat", planType, deviceId);

        public Task<PaymentOrderResult> CreateAlipayOrderAsync(string planType, string? deviceId = null) =>
            CreateOrderAsync("alipay", planType, deviceId);

        private async Task<PaymentOrderResult> CreateOrderAsync(string paymentType, string planType, string? deviceId)
        {
            try
            {
                // The device ID from the device identification service is sent only when the
                // caller passes none.
                var request = new { PlanType = planType, PaymentType = paymentType, DeviceId = deviceId ?? _deviceIdentificationService.GetDeviceId() };
                using var response = await _httpClient.PostAsJsonAsync(PaymentBaseUrl + "/orders/", request, JsonOptions);
                // The body is parsed even on an error status, so a server-supplied error message
                // is kept. A body that is not JSON throws and becomes the exception message.
                var result = await response.Content.ReadFromJsonAsync<PaymentOrderResult>(JsonOptions)
                    ?? new PaymentOrderResult { Success = false, Error = "空响应" };
                // For example, a 400 reply whose JSON has no error field ends with Success false
                // and the reason phrase, such as Bad Request.
                if (!response.IsSuccessStatusCode && string.IsNullOrEmpty(result.Error))
                {
                    result.Success = false;
                    result.Error = response.ReasonPhrase;
                }
                // Only successful orders with data are cached, so a failed retry leaves the
                // earlier order under the same key in place.
                if (result.Success && result.Data != null)
                {
                    lock (_cacheLock)
                    {
                        _orderCache[$"{paymentType}_{planType}"] = result.Data;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                return new PaymentOrderResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Uses error-correction level M and renders on a pool thread. Pixels per module is size
        /// divided by the module matrix width, rounded down, with a minimum of 1. For example, 240
        /// and a 41-wide matrix give 5, so the image comes out narrower than 240.
        /// </summary>
        public Task<byte[]> GenerateQRCodeAsync(string content, int size = 240)
        {
            return Task.Run(() =>
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
                int pixelsPerModule = Math.Max(1, size / data.ModuleMatrix.Count);
                return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
            });
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while new orders are
        /// added. The order objects themselves are not copied.
        /// </summary>
        public Dictionary<string, PaymentOrderData> GetCachedOrders()
        {
            lock (_cacheLock)
            {
                return new Dictionary<string, PaymentOrderData>(_orderCache);
            }
        }

        /// <summary>
        /// Unlike order creation, this does not check the status code. The body is parsed as it is,
        /// and a non-JSON body throws into the catch.
        /// </summary>
        public async Task<ApiResponse<List<OrderStatusItem>>> QueryOrdersStatusAsync(List<string> orderIds)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync(PaymentBaseUrl + "/orders/status/", new { OrderIds = orderIds }, JsonOptions);
                return await response.Content.ReadFromJsonAsync<ApiResponse<List<OrderStatusItem>>>(JsonOptions)
                    ?? new ApiResponse<List<OrderStatusItem>> { Success = false, Error = "空响应" };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<OrderStatusItem>> { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Drops the cached orders of this instance only.
        /// </summary>
        public void ClearOrderCache()
        {
            lock (_cacheLock)
            {
                _orderCache.Clear();
            }
        }
    }

    /// <summary>
    /// 价格缓存服务：启动时预加载，之后直接读缓存
    /// </summary>
    public class PricingCacheService : IPricingCacheService
    {
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// Both stay null until the first successful preload; a failed preload leaves earlier
        /// values untouched.
        /// </summary>
        private PricingConfigDataCollection? _pricingConfig;
        private DateTime? _loadTime;

        public PricingCacheService(IPaymentService paymentService)
        {
            _paymentService = paymentService;
        }

        public PricingConfigDataCollection? GetCachedPricingConfig() => _pricingConfig;

        public DateTime? GetPricingLoadTime() => _loadTime;

        /// <summary>
        /// Returns false on failure, with no exception, because GetPricingConfigAsync already turns
        /// exceptions into results. On success it replaces the cached data and stamps the local
        /// load time.
        /// </summary>
        public async Task<bool> PreloadPricingConfigAsync()
        {
            var result = await _paymentService.GetPricingConfigAsync();
            if (!result.Success || result.Data == null) return false;
            _pricingConfig = result.Data;
            _loadTime = DateTime.Now;
            return true;
        }
    }

    /// <summary>
    /// 定价模式服务：与版本模式服务读同一个模式
    /// </summary>
    public class PricingModeService : IPricingModeService
    {
        private readonly IAppVersionModeService _appVersionModeService;

        public PricingModeService(IAppVersionModeService appVersionModeService)
        {
            _appVersionModeService = appVersionModeService;
        }

        /// <summary>
        /// Evaluated on each access; nothing is stored here.
        /// </summary>
        public bool IsPaidMode => _appVersionModeService.IsPaidMode;
    }
}
