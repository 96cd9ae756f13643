/*
 * One running chat-client process as the avatar list and the embedding area see it, and the
 * notifications about the list of them.
 */
using Prism.Mvvm;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 微信实例
    /// </summary>
    public class WeChatInstance : BindableBase
    {
        private string? _wxId;
        private bool _isOnline;
        private bool _isSelected;
        private string? _nickname;
        private string? _avatarPath;
        private IntPtr _windowHandle;
        private WeChatWindowType _windowType;
        private bool _shouldShowVipDialog;

        public int ProcessId { get; set; }

        public string? WxId { get => _wxId; set => SetProperty(ref _wxId, value); }

        public bool IsOnline { get => _isOnline; set => SetProperty(ref _isOnline, value); }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public string? Nickname { get => _nickname; set => SetProperty(ref _nickname, value); }

        public string? AvatarPath { get => _avatarPath; set => SetProperty(ref _avatarPath, value); }

        public IntPtr WindowHandle { get => _windowHandle; set => SetProperty(ref _windowHandle, value); }

        public WeChatWindowType WindowType { get => _windowType; set => SetProperty(ref _windowType, value); }

        public WeChatLaunchSource LaunchSource { get; set; }

        /// <summary>
        /// 是否在该实例上显示 VIP 提示
        /// </summary>
        public bool ShouldShowVipDialog { get => _shouldShowVipDialog; set => SetProperty(ref _shouldShowVipDialog, value); }
    }

    /// <summary>
    /// 实例变更类型
    /// </summary>
    public enum WeChatInstanceChangeType
    {
        Added,
        Removed,
        Updated
    }

    /// <summary>
    /// 实例变更事件参数
    /// </summary>
    public class WeChatInstanceChangedEventArgs : EventArgs
    {
        public WeChatInstanceChangeType ChangeType { get; set; }
        public WeChatInstance? Instance { get; set; }
    }

    /// <summary>
    /// 微信窗口类型
    /// </summary>
    public enum WeChatWindowType
    {
        Unknown,
        Login,
        Main
    }

    /// <summary>
    /// 微信启动来源
    /// </summary>
    public enum WeChatLaunchSource
    {
        Internal
    }

    /// <summary>
    /// 多开互斥体事件参数
    /// </summary>
    public class MultiInstanceEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
        public string MutexName { get; set; } = string.Empty;
    }
}
