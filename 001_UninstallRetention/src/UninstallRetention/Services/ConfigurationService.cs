/*
 * Gives the stored offer price and one shared countdown deadline. The first request starts a
 * 15-minute countdown from the current local time and saves it, and later requests return the
 * saved deadline.
 */
namespace UninstallRetention.Services;

/// <summary>
/// 读取 ConfigManager 保存的配置：上次取得的优惠价，以及保存下来的倒计时结束时间，
/// 使窗口和视图模型的两个倒计时一致。
/// </summary>
public class ConfigurationService
{
    /// <summary>
    /// 优惠时长（分钟）
    /// </summary>
    private const int OfferMinutes = 15;

    public decimal GetPrice() => ConfigManager.LoadConfig().Price;

    /// <summary>
    /// 倒计时结束时间；首次调用时开始 15 分钟倒计时并保存
    /// </summary>
    public DateTime GetCountdownEndTime()
    {
        var config = ConfigManager.LoadConfig();
        if (!config.IsActive)
        {
            config.EndTime = DateTime.Now.AddMinutes(OfferMinutes);
            config.IsActive = true;
            ConfigManager.SaveConfig(config);
        }
        return config.EndTime;
    }
}
