/*
 * Posts one launch record as JSON to the backend and reports success as a boolean. The constructor
 * gives any missing collaborator a default implementation and owns one HttpClient with a 15-second
 * timeout. ReportLaunchAsync gathers the device ID, a normalized app version, a timestamp and the
 * detected chat client version, then posts them. Every failure becomes false. Dispose releases the
 * HttpClient.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Core.Models;
namespace MulWeChat.Core.Services.Implementations
{
    public class VersionLaunchService : IVersionLaunchService, IDisposable
    {
        private readonly IApiConfigurationService _apiConfig;
        private readonly IDeviceIdentificationService _deviceService;
        private readonly IAppVersionModeService _versionService;
        private readonly HttpClient _httpClient;
        private readonly IWeChatDetectionService _weChatDetectionService;

        /// <summary>
        /// Each null argument is replaced by a new default instance, so the parameterless form
        /// works without dependency injection.
        /// </summary>
        public VersionLaunchService(IApiConfigurationService apiConfig = null,
                                    IDeviceIdentificationService deviceService = null,
                                    IAppVersionModeService versionService = null,
                                    IWeChatDetectionService weChatDetectionService = null)
        {
            _apiConfig = apiConfig ?? new ApiConfigurationService();
            _deviceService = deviceService ?? new DeviceIdentificationService();
            _versionService = versionService ?? new AppVersionModeService();
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _weChatDetectionService = weChatDetectionService ?? new WeChatDetectionService();
        }

        public async Task<bool> ReportLaunchAsync(DateTime? launchedAt = null)
        {
            try
            {
                var deviceId = _deviceService.GetDeviceId();
                var appVer = NormalizeVersion(_versionService.AppVersion ?? "1.0.0");
                // With no argument the time is UTC now, which the "o" format renders as ISO 8601
                // ending in Z.
                var ts = launchedAt ?? DateTime.UtcNow;
                // Only the two known enum values get labels. Any other value becomes "unknown".
                var wxVersion = (_weChatDetectionService != null ?
                    _weChatDetectionService.DetectWeChatVersion() : default(WeChatVersion)) switch
                    {
                        WeChatVersion.Version39 => "3.9",
                        WeChatVersion.Version40 => "4.0",
                        _ => "unknown"
                    };
                var payload = new
                {
                    device_id = deviceId,
                    app_version = appVer,
                    launched_at = ts.ToString("o"),
                    wechat_version = wxVersion
                };
                var json = System.Text.Json.JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var url = _apiConfig.BaseUrl + "/api/version/launch/";
                var resp = await _httpClient.PostAsync(url, content);
                // True only for 2xx status codes. The response body is not read.
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                // Timeouts, network errors and detection or serialization exceptions all end here
                // without being rethrown.
                return false;
            }
        }

        private static string NormalizeVersion(string v)
        {
            var m = System.Text.RegularExpressions.Regex.Match(v, @"^(\d+)\.(\d+)\.(\d+)");
            if (m.Success)
                return $"{m.Groups[1].Value}.{m.Groups[2].Value}.{m.Groups[3].Value}";
            return "1.0.0";
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
