/*
 * Carries the outcome of a login attempt: a success flag, with user, account and two token strings
 * on success, or an error message on failure. The two static factories build the two shapes, and
 * each leaves the other shape's properties null.
 */
namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 微信登录结果
    /// </summary>
    public class WeChatLoginResult
    {
        /// <summary>
        /// 是否登录成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 微信用户信息
        /// </summary>
        public WeChatUser User { get; set; }

        /// <summary>
        /// 微信账号信息
        /// </summary>
        public WeChatAccountInfo AccountInfo { get; set; }

        /// <summary>
        /// 访问令牌
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// 刷新令牌
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 创建成功结果
        /// </summary>
        /// <param name="user">用户信息</param>
        /// <param name="accountInfo">账号信息</param>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="refreshToken">刷新令牌</param>
        /// <returns>成功结果</returns>
        public static WeChatLoginResult Success(WeChatUser user, WeChatAccountInfo accountInfo, string accessToken, string refreshToken)
        {
            // ErrorMessage stays null on success.
            return new WeChatLoginResult
            {
                IsSuccess = true,
                User = user,
                AccountInfo = accountInfo,
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
        }

        /// <summary>
        /// 创建失败结果
        /// </summary>
        /// <param name="errorMessage">错误消息</param>
        /// <returns>失败结果</returns>
        public static WeChatLoginResult Failure(string errorMessage)
        {
            // User, AccountInfo and both tokens stay null, so callers should check IsSuccess
            // before reading them.
            return new WeChatLoginResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage
            };
        }
    }
}
