/*
 * Finds the installed chat client, its version and its paths.
 */
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 微信安装检测服务
    /// </summary>
    public interface IWeChatDetectionService
    {
        WeChatVersion DetectWeChatVersion();
        void InitializeVersionCache();
        void RefreshVersionCache();
        WeChatVersionInfo? GetInstalledVersionInfo();
        bool IsWeChatInstalled();
        bool IsWeChatInstalledSmartCheck();
        string? GetWeChatPath();
        bool IsValidWeChatPath(string path);
        string? GetWeChatFilesPath();
    }
}
