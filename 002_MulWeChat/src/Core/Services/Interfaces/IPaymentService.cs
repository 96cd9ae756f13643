/*
 * Payment orders (WeChat Pay QR code, Alipay page), their status, the plan prices and a cache of
 * the prices loaded at start-up; the paid/free mode as the payment side reads it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 支付服务
    /// </summary>
    public interface IPaymentService
    {
        Task<ApiResponse<PricingConfigDataCollection>> GetPricingConfigAsync();
        Task<PaymentOrderResult> CreateWeChatOrderAsync(string planType, string? deviceId = null);
        Task<PaymentOrderResult> CreateAlipayOrderAsync(string planType, string? deviceId = null);
        Task<byte[]> GenerateQRCodeAsync(string content, int size = 240);
        Dictionary<string, PaymentOrderData> GetCachedOrders();
        Task<ApiResponse<List<OrderStatusItem>>> QueryOrdersStatusAsync(List<string> orderIds);
        void ClearOrderCache();
    }

    /// <summary>
    /// 价格缓存服务
    /// </summary>
    public interface IPricingCacheService
    {
        PricingConfigDataCollection? GetCachedPricingConfig();
        DateTime? GetPricingLoadTime();
        Task<bool> PreloadPricingConfigAsync();
    }

    /// <summary>
    /// 定价模式服务
    /// </summary>
    public interface IPricingModeService
    {
        bool IsPaidMode { get; }
    }

    /// <summary>
    /// 订单状态
    /// </summary>
    public class OrderStatusItem
    {
        public string OrderId { get; set; } = string.Empty;
        public string? Status { get; set; }
        public OrderPlanInfo PlanInfo { get; set; } = new();
    }

    /// <summary>
    /// 订单套餐信息
    /// </summary>
    public class OrderPlanInfo
    {
        public string PlanType { get; set; } = string.Empty;
    }
}
