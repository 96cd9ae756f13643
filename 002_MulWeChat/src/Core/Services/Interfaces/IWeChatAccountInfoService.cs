/*
 * Cached nicknames and avatars of the chat accounts that have signed in on this machine.
 */
using System.Collections.Generic;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 微信账号信息服务
    /// </summary>
    public interface IWeChatAccountInfoService
    {
        bool InitializeAccountCache();
        List<WeChatAccountInfo> GetCachedAccountInfo();
        string? GetAvatarPathByWxId(string wxId);
        string? GetNicknameByWxId(string wxId);
        bool UpdateNickname(string wxId, string newNickname);
        bool HasAvailableLoginRecords();
        bool CaptureWeChatAvatar(int processId, string avatarFilePath, string wxId);
        string? GetCurrentWxId(int processId);
        bool ProcessAccountInfoAfterLogin(string wxId, int processId = 0);
    }
}
