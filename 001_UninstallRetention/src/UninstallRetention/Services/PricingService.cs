/*
 * Fetches the uninstall_retention plan from the backend pricing endpoint and turns every outcome
 * into a result object instead of an exception. The base address is read from an environment
 * variable on each request, with a built-in default. A failing status gives Success false with a
 * message. So does a body whose success is not true or that lacks an object at
 * data.uninstall_retention, and so does any thrown error.
 */
using System.Net.Http;
using System.Text.Json;
using UninstallRetention.Models;

namespace UninstallRetention.Services;

/// <summary>
/// 从与主程序相同的价格接口（{BaseUrl}/api/payment/pricing/）读取 uninstall_retention 套餐价格。
/// BaseUrl 取环境变量 MULWECHAT_API_BASE_URL，未设置时为 https://api.example。
/// </summary>
public class PricingService
{
    /// <summary>
    /// One static client serves all instances. After 10 seconds a request is cancelled, and the
    /// resulting exception reaches the catch as the error text.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    internal static string BaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("MULWECHAT_API_BASE_URL");
            return (string.IsNullOrWhiteSpace(configured) ? "https://api.example" : configured.Trim()).TrimEnd('/');
        }
    }

    public async Task<UninstallRetentionPricingResult> GetUninstallRetentionPricingAsync()
    {
        try
        {
            using var response = await HttpClient.GetAsync(BaseUrl + "/api/payment/pricing/");
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return new UninstallRetentionPricingResult { Error = $"HTTP {(int)response.StatusCode}" };
            }
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True
                && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("uninstall_retention", out var plan) && plan.ValueKind == JsonValueKind.Object)
            {
                // A missing or non-numeric price or original_price throws here, and that also ends
                // in the catch.
                return new UninstallRetentionPricingResult
                {
                    Success = true,
                    Data = new UninstallRetentionPricingData
                    {
                        Price = plan.GetProperty("price").GetDecimal(),
                        OriginalPrice = plan.GetProperty("original_price").GetDecimal()
                    }
                };
            }
            return new UninstallRetentionPricingResult { Error = "价格数据缺失" };
        }
        catch (Exception ex)
        {
            return new UninstallRetentionPricingResult { Error = ex.Message };
        }
    }
}
