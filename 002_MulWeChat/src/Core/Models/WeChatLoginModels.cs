/*
 * Events of the chat-client sign-in monitor, and the messages of the account server's sign-in
 * session (flat JSON bodies with snake_case names).
 */
using Newtonsoft.Json;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 微信登录/登出事件参数
    /// </summary>
    public class WeChatLoginEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// 检测到登录窗口事件参数
    /// </summary>
    public class WeChatLoginWindowDetectedEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
        /// <summary>
        /// Handle of the detected login window; it stays IntPtr.Zero if the sender does not set it.
        /// </summary>
        public IntPtr WindowHandle { get; set; }
    }

    /// <summary>
    /// 登录成功处理结果
    /// </summary>
    public class WeChatLoginProcessResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// 登录成功处理完成事件参数
    /// </summary>
    public class WeChatLoginProcessedEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
        /// <summary>
        /// Starts as an empty result (Success false, no message), so handlers do not get null
        /// unless a sender assigns one.
        /// </summary>
        public WeChatLoginProcessResult Result { get; set; } = new();
    }

    /// <summary>
    /// 发起登录请求
    /// </summary>
    public class WeChatLoginRequest
    {
        /// <summary>
        /// These snake_case names are applied only by Newtonsoft.Json. System.Text.Json does not
        /// read that library's JsonProperty and would use the property names instead.
        /// </summary>
        [JsonProperty("client_ip")]
        public string? ClientIp { get; set; }

        [JsonProperty("user_agent")]
        public string? UserAgent { get; set; }
    }

    /// <summary>
    /// 微信扫码登录参数
    /// </summary>
    public class WeChatLoginParams
    {
        /// <summary>
        /// Fields for the chat platform's QR sign-in page, delivered inside
        /// WeChatLoginResponse.WeChatParams; each stays an empty string when the body omits it.
        /// </summary>
        [JsonProperty("appid")]
        public string AppId { get; set; } = string.Empty;

        [JsonProperty("redirect_uri")]
        public string RedirectUri { get; set; } = string.Empty;

        [JsonProperty("response_type")]
        public string ResponseType { get; set; } = string.Empty;

        [JsonProperty("scope")]
        public string Scope { get; set; } = string.Empty;

        [JsonProperty("state")]
        public string State { get; set; } = string.Empty;
    }

    /// <summary>
    /// 发起登录响应
    /// </summary>
    public class WeChatLoginResponse
    {
        [JsonProperty("session_id")]
        public string SessionId { get; set; } = string.Empty;

        [JsonProperty("wechat_params")]
        public WeChatLoginParams WeChatParams { get; set; } = new();
    }

    /// <summary>
    /// 登录会话状态
    /// </summary>
    public class WeChatLoginStatus
    {
        /// <summary>
        /// Every field is nullable and stays null when the body omits it; making ExpiresIn an int?
        /// keeps a missing value apart from 0.
        /// </summary>
        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("user")]
        public WeChatUser? User { get; set; }

        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public int? ExpiresIn { get; set; }
    }

    /// <summary>
    /// API 响应
    /// </summary>
    public class ApiResponse<T>
    {
        /// <summary>
        /// These properties have no JsonProperty names. PaymentService reads ApiResponse with a
        /// snake_case naming policy, which maps success, data and error onto them.
        /// </summary>
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Error { get; set; }
    }
}
