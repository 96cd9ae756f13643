/*
 * The two supported chat-client generations and where each keeps its install path.
 */
namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 微信版本
    /// </summary>
    public enum WeChatVersion
    {
        /// <summary>
        /// Unknown is the first member, so an unset WeChatVersion field or property reads as
        /// Unknown.
        /// </summary>
        Unknown,
        Version39,
        Version40
    }

    /// <summary>
    /// 微信版本信息：注册表位置（InstallPath 值）与主程序文件名
    /// </summary>
    public class WeChatVersionInfo
    {
        public WeChatVersion Version { get; set; }
        public string RegistryPath { get; set; } = string.Empty;
        public string ExecutableName { get; set; } = string.Empty;

        /// <summary>
        /// Builds a new object on each call. Unknown and any undefined value give null, so callers
        /// must check the result before using it.
        /// </summary>
        public static WeChatVersionInfo? GetVersionInfo(WeChatVersion version)
        {
            return version switch
            {
                WeChatVersion.Version39 => new WeChatVersionInfo { Version = version, RegistryPath = @"Software\Tencent\WeChat", ExecutableName = "WeChat.exe" },
                WeChatVersion.Version40 => new WeChatVersionInfo { Version = version, RegistryPath = @"Software\Tencent\Weixin", ExecutableName = "Weixin.exe" },
                _ => null
            };
        }
    }
}
