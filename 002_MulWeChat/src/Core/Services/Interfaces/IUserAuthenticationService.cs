/*
 * The signed-in user of the program's own account, its tokens and the change notification.
 */
using System;
using System.Threading.Tasks;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 用户认证服务
    /// </summary>
    public interface IUserAuthenticationService
    {
        event EventHandler<UserAuthenticationChangedEventArgs>? AuthenticationChanged;
        bool IsLoggedIn { get; }
        WeChatUser? CurrentUser { get; }
        void SaveUserAuthentication(WeChatUser user, string accessToken, string refreshToken, int? expiresIn);
        void ClearUserAuthentication();
        void LoadUserAuthentication();
        Task<bool> RefreshUserInfoAsync();
    }

    /// <summary>
    /// 用户认证状态变更事件参数
    /// </summary>
    public class UserAuthenticationChangedEventArgs : EventArgs
    {
        public bool IsLoggedIn { get; set; }
        public WeChatUser? User { get; set; }
        public string Reason { get; set; } = string.Empty;
    }
}
