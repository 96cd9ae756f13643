/*
 * Where the backend lives: the site root and the account and membership API roots under it.
 */
namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// API 地址配置
    /// </summary>
    public interface IApiConfigurationService
    {
        /// <summary>
        /// 站点根地址（不含路径，无结尾斜杠）
        /// </summary>
        string BaseUrl { get; }

        /// <summary>
        /// 登录认证 API 地址
        /// </summary>
        string AuthBaseUrl { get; }

        /// <summary>
        /// 会员 API 地址
        /// </summary>
        string MembershipBaseUrl { get; }
    }
}
