/*
 * The user's membership state (guest by device or signed-in user) and its change notification.
 */
using System;
using System.Threading.Tasks;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 会员状态服务
    /// </summary>
    public interface IMembershipStatusService
    {
        bool IsVip { get; }
        bool IsExpired { get; }
        event EventHandler<MembershipStatusChangedEventArgs>? MembershipStatusChanged;
        Task<bool> InitializeMembershipStatusAsync();
        Task<bool> RefreshMembershipStatusAsync();
        string GetMembershipStatusSummary();
    }

    /// <summary>
    /// 会员状态变更事件参数
    /// </summary>
    public class MembershipStatusChangedEventArgs : EventArgs
    {
        public bool IsVip { get; set; }
        public string? MembershipPlan { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool IsLifetime { get; set; }
        public bool IsExpired { get; set; }
        public string Reason { get; set; } = string.Empty;
    }
}
