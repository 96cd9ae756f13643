/*
 * Sends an install conversion report when an installer-written registry value exists.
 * TryReportInstallAsync reads the bdvid value from the machine-wide registry, wraps it in a URL on
 * the configured base site, and posts that URL with an install action as JSON to the membership
 * server. Every failure either returns silently or is caught, so callers cannot tell whether a
 * report was sent.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    public class OcpcTrackingService : IOcpcTrackingService, IDisposable
    {
        private readonly IApiConfigurationService _apiConfig;
        private readonly HttpClient _httpClient;

        public OcpcTrackingService(IApiConfigurationService apiConfig)
        {
            // A null configuration falls back to a default ApiConfigurationService.
            _apiConfig = apiConfig ?? new ApiConfigurationService();
            _httpClient = new HttpClient();
            // A request that exceeds 15 seconds throws, and the catch below absorbs it.
            _httpClient.Timeout = TimeSpan.FromSeconds(15);
        }

        public async Task TryReportInstallAsync()
        {
            // 从安装器写入的注册表读取 bdvid
            var bdvid = ReadBdvidFromRegistry();
            // No registry value means nothing to report, so no request is made.
            if (string.IsNullOrWhiteSpace(bdvid))
            {
                return;
            }

            // 基于 BaseUrl 构建 bd_url（不包含路径）
            var bdUrl = BuildBdUrl(bdvid);
            if (string.IsNullOrWhiteSpace(bdUrl))
            {
                return;
            }

            var payload = new
            {
                bdurl = bdUrl,
                action = "install"
            };

            // The body serialises as an object with bdurl and action fields, with action always
            // install.
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            try
            {
                var endpoint = $"{_apiConfig.MembershipBaseUrl}/ocpc/baidu/";
                var response = await _httpClient.PostAsync(endpoint, content);
                // The body is read and discarded; the status code is not checked.
                await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                // 忽略错误，避免影响主流程
            }
        }

        /// <summary>
        /// The 64-bit view is tried first and then the 32-bit view, and the first non-blank string
        /// wins; a missing key, a non-string value or any exception gives null.
        /// </summary>
        private string? ReadBdvidFromRegistry()
        {
            try
            {
                // 优先读 64 位注册表
                using (var baseKey64 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var key = baseKey64.OpenSubKey(@"SOFTWARE\MulWeChat\Tracking"))
                {
                    var bdvid = key?.GetValue("bdvid") as string;
                    if (!string.IsNullOrWhiteSpace(bdvid)) return bdvid;
                }

                // 回退尝试 32 位注册表（极少数场景）
                using (var baseKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var key = baseKey32.OpenSubKey(@"SOFTWARE\MulWeChat\Tracking"))
                {
                    var bdvid = key?.GetValue("bdvid") as string;
                    if (!string.IsNullOrWhiteSpace(bdvid)) return bdvid;
                }
            }
            catch { }
            return null;
        }

        private string? BuildBdUrl(string bdvid)
        {
            try
            {
                // Trailing slashes are trimmed so exactly one slash precedes the query: a base
                // ending in '/' and a bdvid of 'a b' give the base, then '/?bd_vid=a%20b'. A null
                // BaseUrl still yields a non-empty relative string.
                var baseUrl = _apiConfig.BaseUrl?.TrimEnd('/');
                var id = Uri.EscapeDataString(bdvid);
                return $"{baseUrl}/?bd_vid={id}";
            }
            catch { }
            return null;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
