/*
 * The sign-in session calls of the program's own account server: request, poll and cancel.
 */
using System.Threading.Tasks;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 微信登录 API 服务
    /// </summary>
    public interface IWeChatApiService
    {
        Task<WeChatLoginResponse> RequestLoginAsync(string? clientIp = null, string? userAgent = null);
        Task<ApiResponse<WeChatLoginStatus>> GetLoginStatusAsync(string sessionId);
        Task<bool> CancelLoginAsync(string sessionId);
    }
}
