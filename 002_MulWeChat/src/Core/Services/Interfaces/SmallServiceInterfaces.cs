/*
 * The service contracts with one or two members each: start-up initialization, device id,
 * first-run flag, install and launch reports, avatar cache and canned-reply sending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 应用程序初始化服务
    /// </summary>
    public interface IApplicationInitializationService
    {
        Task<bool> InitializeApplicationAsync();
    }

    /// <summary>
    /// 用户头像缓存服务
    /// </summary>
    public interface IAvatarCacheService
    {
        Task<BitmapImage?> GetAvatarAsync(string avatarUrl, string userId);
    }

    /// <summary>
    /// 设备标识服务
    /// </summary>
    public interface IDeviceIdentificationService
    {
        string GetDeviceId();
    }

    /// <summary>
    /// 首次运行服务
    /// </summary>
    public interface IFirstRunService
    {
        bool IsFirstRun();
        void MarkAsRun();
    }

    /// <summary>
    /// 安装上报（广告归因）服务
    /// </summary>
    public interface IOcpcTrackingService
    {
        Task TryReportInstallAsync();
    }

    /// <summary>
    /// 启动上报服务
    /// </summary>
    public interface IVersionLaunchService
    {
        Task<bool> ReportLaunchAsync(DateTime? launchedAt = null);
    }

    /// <summary>
    /// 话术发送服务：把内容粘贴或发送到选中的微信
    /// </summary>
    public interface IScriptService
    {
        Task<bool> CopyMultipleContentsToWeChatAsync(List<ScriptContentItem> contents, string? weChatInstanceId = null);
        Task<bool> CopyAndSendMultipleContentsAsync(List<ScriptContentItem> contents, string? weChatInstanceId = null);
    }

    /// <summary>
    /// 微信内容发送服务
    /// </summary>
    public interface IWeChatContentSenderService
    {
    }
}
