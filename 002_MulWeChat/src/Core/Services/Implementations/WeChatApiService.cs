/*
 * Runs the device's sign-in calls against the login server through one HttpClient that this
 * instance creates and owns: a POST starts a session, a GET polls its status, and a POST cancels
 * it. The base address is read from the configuration service once, at construction, and each
 * request URL is that base plus a fixed path ending in a slash, with the session id as a path
 * segment for status and cancel. Failures surface differently: starting throws, polling returns an
 * ApiResponse with Success false, and cancelling returns false for an error status but throws when
 * the request itself fails.
 */
using Newtonsoft.Json;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Core.Models;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信登录API服务实现
    /// </summary>
    public class WeChatApiService : IWeChatApiService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly IDeviceIdentificationService _deviceService;
        private readonly IApiConfigurationService _apiConfig;

        /// <summary>
        /// Both dependencies are optional, and a new concrete service is built for any that is
        /// null. The configuration service must be assigned before _baseUrl is read from it, which
        /// is why these assignments keep this order.
        /// </summary>
        public WeChatApiService(IApiConfigurationService? apiConfig = null, IDeviceIdentificationService? deviceService = null)
        {
            _httpClient = new HttpClient();
            _apiConfig = apiConfig ?? new ApiConfigurationService();
            _baseUrl = _apiConfig.AuthBaseUrl;
            _deviceService = deviceService ?? new DeviceIdentificationService();

            // 设置默认请求头
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MulWeChat-Desktop/1.0");
        }

        /// <summary>
        /// 发起微信登录请求
        /// </summary>
        /// <param name="clientIp">客户端IP地址</param>
        /// <param name="userAgent">用户代理</param>
        /// <returns>登录响应信息</returns>
        public async Task<WeChatLoginResponse> RequestLoginAsync(string? clientIp = null, string? userAgent = null)
        {
            try
            {
                // When no user agent is given, the same string as the default request header is
                // sent. Every exception below, including the one built for an error status, is
                // caught at the end and rethrown wrapped, so a rejected request reads as the outer
                // prefix followed by the API prefix and the server's error text.
                var request = new WeChatLoginRequest
                {
                    ClientIp = clientIp,
                    UserAgent = userAgent ?? "MulWeChat-Desktop/1.0"
                };

                // 构建请求
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var url = $"{_baseUrl}/wechat/login/request/";
                var response = await _httpClient.PostAsync(url, content);

                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Marking each error as handled makes a member that cannot be converted get
                    // skipped instead of failing the call, so the caller can receive an object
                    // with default values.
                    var settings = new Newtonsoft.Json.JsonSerializerSettings
                    {
                        Error = (sender, args) =>
                        {
                            // 忽略序列化错误
                            args.ErrorContext.Handled = true;
                        }
                    };

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatLoginResponse>(responseContent, settings);
                }
                else
                {
                    // When the error body is empty or has no error property, the null check falls
                    // back to the HTTP reason phrase; a body that is not JSON makes the parse
                    // throw into the catch below.
                    var errorContent = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseContent);
                    throw new Exception($"API请求失败: {errorContent?.error ?? response.ReasonPhrase}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"发起登录请求失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 查询登录状态
        /// </summary>
        /// <param name="sessionId">会话ID</param>
        /// <returns>登录状态</returns>
        public async Task<ApiResponse<WeChatLoginStatus>> GetLoginStatusAsync(string sessionId)
        {
            try
            {
                var url = $"{_baseUrl}/wechat/login/status/{sessionId}/";
                // The device id is fetched per call and set only on this request, not on the
                // shared default headers, so the start and cancel calls never carry it.
                var deviceId = _deviceService.GetDeviceId();

                // 创建请求消息并添加设备ID头
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-Device-ID", deviceId);

                var response = await _httpClient.SendAsync(request);

                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var settings = new Newtonsoft.Json.JsonSerializerSettings
                        {
                            Error = (sender, args) =>
                            {
                                // 忽略序列化错误
                                args.ErrorContext.Handled = true;
                            }
                        };

                        var status = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatLoginStatus>(responseContent, settings);

                        return new ApiResponse<WeChatLoginStatus>
                        {
                            Success = true,
                            Data = status,
                            Error = null
                        };
                    }
                    catch (Exception ex)
                    {
                        return new ApiResponse<WeChatLoginStatus>
                        {
                            Success = false,
                            Error = $"JSON反序列化失败: {ex.Message}",
                            Data = null
                        };
                    }
                }
                else
                {
                    // The server's error field wins over the reason phrase here too, but the
                    // outcome is returned instead of thrown; a non-JSON body lands in the outer
                    // catch.
                    var errorContent = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseContent);
                    return new ApiResponse<WeChatLoginStatus>
                    {
                        Success = false,
                        Error = $"API请求失败: {errorContent?.error ?? response.ReasonPhrase}",
                        Data = null
                    };
                }
            }
            catch (Exception ex)
            {
                return new ApiResponse<WeChatLoginStatus>
                {
                    Success = false,
                    Error = $"查询登录状态失败: {ex.Message}",
                    Data = null
                };
            }
        }

        /// <summary>
        /// 取消登录
        /// </summary>
        /// <param name="sessionId">会话ID</param>
        /// <returns>是否成功</returns>
        public async Task<bool> CancelLoginAsync(string sessionId)
        {
            try
            {
                var url = $"{_baseUrl}/wechat/login/cancel/{sessionId}/";

                // No body is sent, and the result reflects only the HTTP status: any success
                // status counts as cancelled and any other gives false.
                var response = await _httpClient.PostAsync(url, null);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                throw new Exception($"取消登录失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Releases the HttpClient created in the constructor; the instance cannot send requests
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
