/*
 * The program's own account user as the account server describes it. The server sends
 * snake_case names: the /me/ call maps them through SnakeCaseNamingPolicy, the sign-in status
 * through the Newtonsoft names below.
 */
using Newtonsoft.Json;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 登录用户信息
    /// </summary>
    public class WeChatUser
    {
        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("wechat_openid")]
        public string? WechatOpenid { get; set; }

        [JsonProperty("wechat_nickname")]
        public string? WechatNickname { get; set; }

        [JsonProperty("wechat_avatar")]
        public string? WechatAvatar { get; set; }

        [JsonProperty("is_vip")]
        public bool? IsVip { get; set; }

        /// <summary>
        /// 会员到期时间，会员且为空表示终身
        /// </summary>
        [JsonProperty("vip_expires_at")]
        public DateTime? VipExpiresAt { get; set; }
    }

    /// <summary>
    /// 微信账号信息（本机登录过的微信号）
    /// </summary>
    public class WeChatAccountInfo
    {
        public string WxId { get; set; } = string.Empty;
        public string? Nickname { get; set; }
        public string? AvatarUrl { get; set; }
        public string? LocalAvatarPath { get; set; }
    }
}
