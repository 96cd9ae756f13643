/*
 * The free or paid mode of the program and its version string, with a change notification.
 */
using System;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 应用版本模式服务（免费/付费）
    /// </summary>
    public interface IAppVersionModeService
    {
        string AppVersion { get; }
        bool IsPaidMode { get; }
        event EventHandler<AppVersionModeChangedEventArgs>? ModeChanged;
        void SetMode(AppPricingMode mode);
    }

    /// <summary>
    /// 定价模式
    /// </summary>
    public enum AppPricingMode
    {
        Free,
        Paid
    }

    /// <summary>
    /// 版本模式变更事件参数
    /// </summary>
    public class AppVersionModeChangedEventArgs : EventArgs
    {
        public AppPricingMode Mode { get; set; }
        public string DisplayText { get; set; } = string.Empty;
    }
}
