/*
 * Orders and prices as the payment service hands them to the membership and retention dialogs.
 */
namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 支付订单数据
    /// </summary>
    public class PaymentOrderData
    {
        public string OrderId { get; set; } = string.Empty;
        public string CodeUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// 创建订单结果
    /// </summary>
    public class PaymentOrderResult
    {
        public bool Success { get; set; }
        public PaymentOrderData? Data { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 单个套餐的价格
    /// </summary>
    public class PricingConfigData
    {
        public decimal Price { get; set; }
        public decimal OriginalPrice { get; set; }
        public decimal Savings { get; set; }
        public decimal DailyPrice { get; set; }
    }

    /// <summary>
    /// 全部套餐的价格
    /// </summary>
    public class PricingConfigDataCollection
    {
        public PricingConfigData? Lifetime { get; set; }
        public PricingConfigData? Yearly { get; set; }
        public PricingConfigData? Monthly { get; set; }
        public PricingConfigData? Retention { get; set; }
        public PricingConfigData? UninstallRetention { get; set; }
    }
}
