/*
 * Holds the bindable state for one row of the account-selection list: the id, the display name,
 * the remote and local avatar locations, and the image that is shown. Every setter goes through
 * SetProperty, so the view updates when the loader replaces a value, for example when a downloaded
 * avatar sets LocalAvatarPath and AvatarImage.
 */
using Prism.Mvvm;
using System.Windows.Media.Imaging;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 微信账号项视图模型
    /// </summary>
    public class WeChatAccountItemViewModel : BindableBase
    {
        private string _wxId;
        private string _nickname;
        private string _avatarUrl;
        private string _localAvatarPath;
        /// <summary>
        /// May stay null when even the default image fails to load. The view then shows its own
        /// fallback.
        /// </summary>
        private BitmapImage _avatarImage;

        /// <summary>
        /// 微信ID
        /// </summary>
        public string WxId
        {
            get => _wxId;
            set => SetProperty(ref _wxId, value);
        }

        /// <summary>
        /// 昵称
        /// </summary>
        public string Nickname
        {
            get => _nickname;
            set => SetProperty(ref _nickname, value);
        }

        /// <summary>
        /// 头像URL
        /// </summary>
        public string AvatarUrl
        {
            get => _avatarUrl;
            set => SetProperty(ref _avatarUrl, value);
        }

        /// <summary>
        /// 本地头像路径
        /// </summary>
        public string LocalAvatarPath
        {
            get => _localAvatarPath;
            set => SetProperty(ref _localAvatarPath, value);
        }
        
        /// <summary>
        /// 头像图片
        /// </summary>
        public BitmapImage AvatarImage
        {
            get => _avatarImage;
            set => SetProperty(ref _avatarImage, value);
        }
    }
}
