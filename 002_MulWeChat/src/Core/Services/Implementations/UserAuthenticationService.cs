/*
 * Keeps the signed-in user and the tokens in memory, copies them into SecureCredentialService, and
 * announces each change through AuthenticationChanged. The constructor restores the stored state
 * through LoadUserAuthentication, which drops it when the token already counts as expired.
 * RefreshTokenAsync and RefreshUserInfoAsync call the auth server and update the fields and the
 * store on success. Both clear everything when the server answers 401. IsLoggedIn depends on
 * IsTokenValid, which treats a token as invalid five minutes before its expiry.
 */
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// The private fields are the single in-memory copy of the login; every method here that
    /// changes them also writes to or clears the credential store.
    /// </summary>
    public class UserAuthenticationService : IUserAuthenticationService
    {
        private readonly HttpClient _httpClient;
        private readonly SecureCredentialService _credentialService;
        private readonly IApiConfigurationService _apiConfig;

        private WeChatUser? _currentUser;
        private string? _accessToken;
        private string? _refreshToken;
        /// <summary>
        /// Kept in UTC; null means no known expiry, which IsTokenValid treats as valid.
        /// </summary>
        private DateTime? _tokenExpiresAt;

        public event EventHandler<UserAuthenticationChangedEventArgs>? AuthenticationChanged;

        /// <summary>
        /// 是否已登录
        /// </summary>
        public bool IsLoggedIn => _currentUser != null && IsTokenValid();

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public WeChatUser? CurrentUser => _currentUser;

        /// <summary>
        /// 当前访问令牌
        /// </summary>
        public string? AccessToken => _accessToken;

        /// <summary>
        /// LoadUserAuthentication runs inside the constructor, before anyone can subscribe, so any
        /// AuthenticationChanged it raises reaches no handler on this instance.
        /// </summary>
        public UserAuthenticationService(IApiConfigurationService? apiConfig = null)
        {
            _httpClient = new HttpClient();
            _credentialService = new SecureCredentialService();
            // Falls back to a default ApiConfigurationService when none is supplied.
            _apiConfig = apiConfig ?? new ApiConfigurationService();

            // 启动时加载保存的认证信息
            LoadUserAuthentication();
        }

        /// <summary>
        /// 保存用户认证信息
        /// </summary>
        public void SaveUserAuthentication(WeChatUser user, string accessToken, string refreshToken, int? expiresIn)
        {
            // The in-memory fields are set first. The boolean from SaveAuthenticationData is not
            // checked, and the event reports a login either way.
            try
            {
                _currentUser = user;
                _accessToken = accessToken;
                _refreshToken = refreshToken;
                // expiresIn counts seconds from now: 3600 gives UtcNow plus one hour, and null
                // leaves the token with no expiry.
                _tokenExpiresAt = expiresIn.HasValue ? DateTime.UtcNow.AddSeconds(expiresIn.Value) : null;

                // 使用新的安全凭据服务保存到Windows凭据管理器
                _credentialService.SaveAuthenticationData(user, accessToken, refreshToken, _tokenExpiresAt);

                // 触发认证状态变化事件
                AuthenticationChanged?.Invoke(this, new UserAuthenticationChangedEventArgs
                {
                    IsLoggedIn = true,
                    User = user,
                    Reason = "用户登录成功"
                });
            }
            catch (Exception)
            {
                // 忽略保存异常
            }
        }

        /// <summary>
        /// 清除用户认证信息
        /// </summary>
        public void ClearUserAuthentication()
        {
            try
            {
                // Kept so the event can report which user signed out.
                var previousUser = _currentUser;

                _currentUser = null;
                _accessToken = null;
                _refreshToken = null;
                _tokenExpiresAt = null;

                // 清除Windows凭据管理器中的认证信息
                _credentialService.ClearAuthenticationData();

                // 触发认证状态变化事件
                AuthenticationChanged?.Invoke(this, new UserAuthenticationChangedEventArgs
                {
                    IsLoggedIn = false,
                    User = previousUser,
                    Reason = "用户退出登录"
                });
            }
            catch (Exception)
            {
                // 忽略清除异常
            }
        }

        /// <summary>
        /// 检查访问令牌是否有效
        /// </summary>
        public bool IsTokenValid()
        {
            // Worked example: with an expiry of 12:00 UTC this returns true until 11:55 UTC and
            // false from then on, and IsLoggedIn turns false with it.
            if (string.IsNullOrEmpty(_accessToken))
                return false;

            // 如果没有设置过期时间，认为令牌有效
            if (!_tokenExpiresAt.HasValue)
                return true;

            // 检查是否即将过期（提前5分钟刷新）
            return DateTime.UtcNow < _tokenExpiresAt.Value.AddMinutes(-5);
        }

        /// <summary>
        /// 刷新访问令牌
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            // Without a stored refresh token no request is sent.
            if (string.IsNullOrEmpty(_refreshToken))
                return false;

            try
            {
                // 使用API配置服务获取刷新令牌端点
                var tokenRefreshUrl = $"{_apiConfig.AuthBaseUrl}/token/refresh/";
                // The body is {"refresh": token}, and the response is read for an "access" field.
                var request = new
                {
                    refresh = _refreshToken
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(request),
                    Encoding.UTF8,
                    "application/json");

                // Goes through the shared client, whose default headers still carry any Bearer
                // header set earlier by RefreshUserInfoAsync.
                var response = await _httpClient.PostAsync(tokenRefreshUrl, content);
                var responseText = await response.Content.ReadAsStringAsync();

                // A success status without an "access" field falls through and returns false,
                // leaving the current tokens in place.
                if (response.IsSuccessStatusCode)
                {
                    using var document = JsonDocument.Parse(responseText);
                    var root = document.RootElement;

                    if (root.TryGetProperty("access", out var accessElement))
                    {
                        _accessToken = accessElement.GetString();
                        // No lifetime is read from the response; one hour from now is assumed, so
                        // IsTokenValid reports the new token as valid for 55 minutes.
                        _tokenExpiresAt = DateTime.UtcNow.AddHours(1); // 默认1小时过期

                        // 更新凭据管理器中的访问令牌和过期时间
                        _credentialService.UpdateAccessToken(_accessToken, _tokenExpiresAt);

                        return true;
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // 刷新令牌无效，清除认证信息
                    ClearUserAuthentication();
                }
            }
            catch (Exception)
            {
                // 刷新失败，不清除认证信息，让用户继续使用当前令牌
            }

            // Returning false after a non-401 error or an exception keeps the current tokens.
            return false;
        }

        /// <summary>
        /// 加载用户认证信息
        /// </summary>
        public void LoadUserAuthentication()
        {
            // Stored state is taken only when both a user and an access token exist; otherwise the
            // fields keep their values and no event fires.
            try
            {
                // 从Windows凭据管理器加载认证信息
                var (user, accessToken, refreshToken, expiresAt) = _credentialService.LoadAuthenticationData();

                if (user != null && !string.IsNullOrEmpty(accessToken))
                {
                    _currentUser = user;
                    _accessToken = accessToken;
                    _refreshToken = refreshToken;
                    // If IsTokenValid then fails, including inside the five-minute margin,
                    // ClearUserAuthentication deletes every stored entry, the refresh token
                    // included.
                    _tokenExpiresAt = expiresAt;

                    // 检查令牌是否仍然有效
                    if (_currentUser != null && IsTokenValid())
                    {
                        // 触发认证状态变化事件
                        AuthenticationChanged?.Invoke(this, new UserAuthenticationChangedEventArgs
                        {
                            IsLoggedIn = true,
                            User = _currentUser,
                            Reason = "从凭据管理器加载认证信息"
                        });
                    }
                    else
                    {
                        // 令牌已过期，清除认证信息
                        ClearUserAuthentication();
                    }
                }
            }
            catch (Exception)
            {
                // 忽略加载异常，确保认证信息被清除
                ClearUserAuthentication();
            }
        }

        /// <summary>
        /// 从服务器刷新用户信息
        /// </summary>
        public async Task<bool> RefreshUserInfoAsync()
        {
            if (string.IsNullOrEmpty(_accessToken))
                return false;

            try
            {
                // Replaces the Authorization header on the shared client with the current token;
                // the header stays on all later requests this instance makes.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_accessToken}");

                // 使用API配置服务获取获取当前用户信息端点
                var userInfoUrl = $"{_apiConfig.AuthBaseUrl}/me/";
                var response = await _httpClient.GetAsync(userInfoUrl);
                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // 创建专用的JSON选项，支持多种日期格式
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = new SnakeCaseNamingPolicy(), // 支持下划线命名
                        Converters =
                        {
                            new CustomDateTimeConverter(), // 自定义日期时间转换器
                            new System.Text.Json.Serialization.JsonStringEnumConverter()
                        },
                        WriteIndented = true
                    };

                    // 解析API响应结构
                    using var apiResponse = JsonDocument.Parse(responseText);
                    var apiRoot = apiResponse.RootElement;

                    // The user object is expected under "data"; a success response without it
                    // returns false and changes nothing.
                    if (apiRoot.TryGetProperty("data", out var dataElement))
                    {
                        // The snake-case policy makes each property match its underscored JSON
                        // name, for example a property FirstName matches first_name.
                        var updatedUser = JsonSerializer.Deserialize<WeChatUser>(dataElement.GetRawText(), jsonOptions);
                        if (updatedUser != null)
                        {
                            // 更新用户信息并重新保存到凭据管理器
                            _currentUser = updatedUser;
                            // Rewrites the stored user; the tokens passed along are the unchanged
                            // in-memory values.
                            _credentialService.SaveAuthenticationData(_currentUser, _accessToken, _refreshToken, _tokenExpiresAt);

                            // 触发认证状态变化事件
                            AuthenticationChanged?.Invoke(this, new UserAuthenticationChangedEventArgs
                            {
                                IsLoggedIn = true,
                                User = _currentUser,
                                Reason = "用户信息已刷新"
                            });

                            return true;
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 here clears everything at once, without a call to RefreshTokenAsync
                    // first.
                    ClearUserAuthentication();
                }
            }
            catch (Exception)
            {
                // 忽略刷新异常
            }

            return false;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
