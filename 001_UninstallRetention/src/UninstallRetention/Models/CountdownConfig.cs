/*
 * Data for the uninstall retention offer: the countdown settings that ConfigManager stores as
 * JSON, and the result of reading the uninstall_retention plan price from the server.
 */
namespace UninstallRetention.Models;

/// <summary>
/// 卸载挽留优惠配置：优惠价、原价和倒计时结束时间
/// </summary>
public class CountdownConfig
{
    public decimal Price { get; set; } = 19.0m;

    public decimal OriginalPrice { get; set; } = 39.0m;

    /// <summary>
    /// Left at DateTime.MinValue in a fresh default config, so it is meaningful only when IsActive
    /// is true.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// 倒计时是否已开始（EndTime 有效）
    /// </summary>
    public bool IsActive { get; set; }
}

/// <summary>
/// 价格接口返回结果
/// </summary>
public class UninstallRetentionPricingResult
{
    public bool Success { get; set; }

    public UninstallRetentionPricingData? Data { get; set; }

    public string? Error { get; set; }
}

/// <summary>
/// 卸载挽留套餐价格
/// </summary>
public class UninstallRetentionPricingData
{
    public decimal Price { get; set; }

    public decimal OriginalPrice { get; set; }
}
