/*
 * Keeps one in-memory membership snapshot for the machine and publishes it through
 * MembershipStatusChanged each time it is replaced. A refresh can come from startup, a direct call
 * or the authentication service's change event, and it picks its source by login state. A
 * signed-in user's fields are turned into a snapshot locally, while a guest device's status is
 * fetched by device id from the membership server. Every path ends in UpdateMembershipStatus,
 * which overwrites all six fields together so values from two sources never mix. The constructor
 * sets a non-member snapshot before subscribing, and Dispose unsubscribes and releases the HTTP
 * client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 会员状态管理服务实现
    /// 管理当前机器设备的会员状态，只受当前账号影响
    /// </summary>
    public class MembershipStatusService : IMembershipStatusService
    {
        private readonly IUserAuthenticationService _authService;
        private readonly IDeviceIdentificationService _deviceService;
        private readonly IApiConfigurationService _apiConfig;
        /// <summary>
        /// Created per instance and released only in Dispose; it is used for the guest-status
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// 当前会员状态
        /// </summary>
        private bool _isVip;
        /// <summary>
        /// Together with _isVip these six fields form the snapshot, and only UpdateMembershipStatus
        /// writes them.
        /// </summary>
        private string? _membershipPlan;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private bool _isLifetime;
        private bool _isExpired;

        /// <summary>
        /// 公开属性（只读）
        /// </summary>
        public bool IsVip => _isVip;
        public string? MembershipPlan => _membershipPlan;
        public DateTime? StartDate => _startDate;
        public DateTime? EndDate => _endDate;
        public bool IsLifetime => _isLifetime;
        public bool IsExpired => _isExpired;

        /// <summary>
        /// 会员状态变化事件
        /// </summary>
        public event EventHandler<MembershipStatusChangedEventArgs>? MembershipStatusChanged;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="authService">用户认证服务</param>
        /// <param name="deviceService">设备识别服务</param>
        public MembershipStatusService(IUserAuthenticationService authService, IDeviceIdentificationService deviceService, IApiConfigurationService? apiConfig = null)
        {
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _deviceService = deviceService ?? throw new ArgumentNullException(nameof(deviceService));
            _apiConfig = apiConfig ?? new ApiConfigurationService();
            // The default snapshot is set before the handler is attached, so the properties never
            // return uninitialised values, and subscribers added later miss this first event.
            _httpClient = new HttpClient();

            // 初始化默认状态
            ClearMembershipStatus();

            // 监听用户认证状态变化
            _authService.AuthenticationChanged += OnAuthenticationChanged;
        }

        /// <summary>
        /// 用户认证状态变化事件处理
        /// </summary>
        private async void OnAuthenticationChanged(object sender, UserAuthenticationChangedEventArgs e)
        {
            // Being async void, this handler does not make the raising code wait;
            // RefreshMembershipStatusAsync already turns exceptions into false, and that result is
            // dropped here.
            await RefreshMembershipStatusAsync();
        }

        /// <summary>
        /// 应用启动时初始化会员状态
        /// </summary>
        public async Task<bool> InitializeMembershipStatusAsync()
        {
            // The refresh already converts exceptions to false, so this guard gives startup the
            // same true or false result.
            try
            {
                return await RefreshMembershipStatusAsync();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 刷新当前会员状态（重新从服务器获取）
        /// </summary>
        public async Task<bool> RefreshMembershipStatusAsync()
        {
            try
            {
                // Only the login flag picks the source; when logged in with no CurrentUser the
                // user path returns false and does not fall back to the guest lookup.
                if (_authService.IsLoggedIn)
                {
                    return await RefreshLoggedInUserMembershipAsync();
                }
                else
                {
                    return await RefreshGuestMembershipAsync();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 刷新已登录用户的会员状态
        /// </summary>
        private async Task<bool> RefreshLoggedInUserMembershipAsync()
        {
            try
            {
                // Get current user
                var user = _authService.CurrentUser;
                // Nothing is written here, so the previous snapshot stays when the user object is
                // missing.
                if (user == null)
                    return false;

                // Update status from user data
                var isVip = user.IsVip == true;
                var expiresAt = user.VipExpiresAt;
                // A null IsVip counts as non-member through the == true comparison; VIP with no
                // expiry is lifetime and not expired, while a non-VIP is always marked expired
                // whatever the date.
                var isLifetime = expiresAt == null && isVip;
                var isExpired = !isVip || (expiresAt != null && expiresAt.Value <= DateTime.Now);

                // The plan label is derived from time left, not read from the account: an expiry
                // 365 days away gives 365 > 300 and the yearly label, one 20 days away or already
                // past gives the monthly label, and a non-VIP keeps the unknown-plan label.
                var membershipPlan = "未知套餐";
                if (isVip)
                {
                    if (isLifetime)
                    {
                        membershipPlan = "终身会员";
                    }
                    else if (expiresAt != null)
                    {
                        // Calculate plan based on remaining days
                        var remainingDays = (expiresAt.Value - DateTime.Now).TotalDays;
                        if (remainingDays > 300) membershipPlan = "年度会员";
                        else membershipPlan = "月度会员";
                    }
                }

                // The start date is always null on this path because the user data supplies only
                // an expiry.
                UpdateMembershipStatus(
                    isVip,
                    membershipPlan,
                    null,
                    expiresAt,
                    isLifetime,
                    isExpired);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 刷新游客会员状态
        /// </summary>
        private async Task<bool> RefreshGuestMembershipAsync()
        {
            try
            {
                var deviceId = _deviceService.GetDeviceId();
                // Without a device id no request is made and, unlike the failure path below, the
                // current snapshot is left unchanged.
                if (string.IsNullOrEmpty(deviceId))
                {
                    return false;
                }

                var endpoint = $"{_apiConfig.MembershipBaseUrl}/guest-status/?device_id={deviceId}";
                var response = await _httpClient.GetAsync(endpoint);

                var responseContent = await response.Content.ReadAsStringAsync();

                // A non-success status, a body without success true or a missing data object all
                // fall through to the non-member update below; a body that fails to parse throws
                // and ends up there through the catch.
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("success", out var successProp) &&
                        successProp.GetBoolean() &&
                        root.TryGetProperty("data", out var dataProp))
                    {
                        // Each missing flag or plan defaults to false or null, so a data object of
                        // {} still returns true with a non-VIP, non-expired snapshot and no plan
                        // or dates.
                        var isVip = dataProp.TryGetProperty("is_vip", out var vipProp) && vipProp.GetBoolean();
                        var membershipPlan = dataProp.TryGetProperty("membership_plan", out var planProp) && planProp.ValueKind != JsonValueKind.Null
                            ? planProp.GetString()
                            : null;
                        DateTime? startDate = null;
                        DateTime? endDate = null;
                        var isLifetime = dataProp.TryGetProperty("is_lifetime", out var lifetimeProp) && lifetimeProp.GetBoolean();
                        var isExpired = dataProp.TryGetProperty("is_expired", out var expiredProp) && expiredProp.GetBoolean();

                        // Dates arrive as strings parsed with the current culture; a null, missing
                        // or unparsable value leaves that date null without failing the refresh.
                        if (dataProp.TryGetProperty("start_date", out var startProp) &&
                            startProp.ValueKind != JsonValueKind.Null &&
                            DateTime.TryParse(startProp.GetString(), out var startDateValue))
                        {
                            startDate = startDateValue;
                        }

                        if (dataProp.TryGetProperty("end_date", out var endProp) &&
                            endProp.ValueKind != JsonValueKind.Null &&
                            DateTime.TryParse(endProp.GetString(), out var endDateValue))
                        {
                            endDate = endDateValue;
                        }

                        UpdateMembershipStatus(isVip, membershipPlan, startDate, endDate, isLifetime, isExpired);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            // 如果请求失败，设置为非会员
            UpdateMembershipStatus(false, null, null, null, false, true);
            // Reached after any failure: the caller gets false, but the snapshot has already been
            // reset to non-member and the event raised.
            return false;
        }

        /// <summary>
        /// 更新会员状态
        /// </summary>
        /// <param name="isVip">是否为会员</param>
        /// <param name="membershipPlan">会员套餐</param>
        /// <param name="startDate">开始时间</param>
        /// <param name="endDate">到期时间</param>
        /// <param name="isLifetime">是否终身</param>
        /// <param name="isExpired">是否过期</param>
        public void UpdateMembershipStatus(bool isVip, string? membershipPlan, DateTime? startDate, DateTime? endDate, bool isLifetime, bool isExpired)
        {
            // The old flag is kept only to word the event's Reason text; the event is raised on
            // every call, even when no value changed.
            var oldIsVip = _isVip;

            // All fields are assigned before the synchronous event, so handlers reading the
            // properties already see the new snapshot.
            _isVip = isVip;
            _membershipPlan = membershipPlan;
            _startDate = startDate;
            _endDate = endDate;
            _isLifetime = isLifetime;
            _isExpired = isExpired;

            // 触发状态变化事件
            MembershipStatusChanged?.Invoke(this, new MembershipStatusChangedEventArgs
            {
                IsVip = isVip,
                MembershipPlan = membershipPlan,
                StartDate = startDate,
                EndDate = endDate,
                IsLifetime = isLifetime,
                IsExpired = isExpired,
                Reason = $"会员状态更新: {(oldIsVip ? "会员" : "非会员")} -> {(isVip ? "会员" : "非会员")}"
            });
        }

        /// <summary>
        /// 清除会员状态
        /// </summary>
        public void ClearMembershipStatus()
        {
            // Uses the same values as the guest failure path: non-member and marked expired.
            UpdateMembershipStatus(false, null, null, null, false, true);
        }

        /// <summary>
        /// 获取格式化的会员状态描述
        /// </summary>
        public string GetMembershipStatusSummary()
        {
            // Non-member or expired takes precedence over everything else, including lifetime.
            if (!_isVip || _isExpired)
            {
                return "非会员";
            }

            if (_isLifetime)
            {
                return $"终身会员 ({_membershipPlan ?? "未知套餐"})";
            }

            if (_endDate.HasValue)
            {
                // Days truncates toward zero, so an end 2.7 days away shows 2 days left, and one
                // 0.5 days away gives 0 and is reported as expired even while _isExpired is false.
                var remainingDays = (_endDate.Value - DateTime.Now).Days;
                if (remainingDays > 0)
                {
                    return $"{_membershipPlan ?? "会员"} (剩余{remainingDays}天)";
                }
                else
                {
                    return "会员已过期";
                }
            }

            // Reached for a non-expired VIP that is neither lifetime nor has an end date, such as
            // a guest response with is_vip true and no end_date.
            return _membershipPlan ?? "会员";
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
            // Unsubscribing stops later authentication changes from refreshing this instance.
            if (_authService != null)
            {
                _authService.AuthenticationChanged -= OnAuthenticationChanged;
            }
        }
    }
}
