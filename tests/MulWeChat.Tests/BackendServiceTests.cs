/*
 * Each test builds a fresh container through TestEnvironment and drives one backend-facing service
 * against the in-process server, whose state the tests read and edit directly through
 * TestEnvironment.Server.State. That state is reached through a static member and outlives a
 * single test, so a test that changes it writes the old value back in a finally block, and counts
 * are compared with a value read before the call instead of a fixed number. Outage cases run
 * inside WithServerDownAsync, and there the assertions pin down what the services fall back to.
 */
using MulWeChat.Core.Services.Interfaces;
using Prism.Ioc;
using Xunit;

namespace MulWeChat.Tests
{
    /// <summary>
    /// 启动时取版本模式、启动上报、游客会员状态、网页登录会话、支付与价格，均对本机后端替代服务器
    /// </summary>
    public class BackendServiceTests
    {
        /// <summary>
        /// The two rows set the server's default version mode and expect the same flag from two
        /// different services, so the app mode and pricing mode services must agree after
        /// initialization; for example "Free" must give IsPaidMode false on both.
        /// </summary>
        [Theory]
        [InlineData("Free", false)]
        [InlineData("Paid", true)]
        public async Task StartupSetsTheModeTheServerReports(string serverMode, bool expectedPaid)
        {
            TestEnvironment.Server.State.VersionModes["default"] = serverMode;
            try
            {
                var container = TestEnvironment.CreateContainer();
                await container.Resolve<IApplicationInitializationService>().InitializeApplicationAsync();
                Assert.Equal(expectedPaid, container.Resolve<IAppVersionModeService>().IsPaidMode);
                Assert.Equal(expectedPaid, container.Resolve<IPricingModeService>().IsPaidMode);
            }
            finally
            {
                // Paid is written back whatever the outcome, because the mode lives on the shared
                // server and later tests start the application against it.
                TestEnvironment.Server.State.VersionModes["default"] = "Paid";
            }
        }

        [Fact]
        public async Task StartupFallsBackToPaidWhenTheServerIsDown()
        {
            // With the server unreachable, initialization must still complete and leave paid mode
            // on; falling back to free would fail the assertion.
            await TestEnvironment.WithServerDownAsync(async () =>
            {
                var container = TestEnvironment.CreateContainer();
                await container.Resolve<IApplicationInitializationService>().InitializeApplicationAsync();
                Assert.True(container.Resolve<IAppVersionModeService>().IsPaidMode);
            });
        }

        [Fact]
        public async Task LaunchReportIsRecordedByTheServer()
        {
            var container = TestEnvironment.CreateContainer();
            // Read first because launches reported by earlier tests stay in the shared list; this
            // call must add exactly one entry, and it must be the last one.
            int before = TestEnvironment.Server.State.Launches.Count;
            Assert.True(await container.Resolve<IVersionLaunchService>().ReportLaunchAsync(null));
            Assert.Equal(before + 1, TestEnvironment.Server.State.Launches.Count);
            var report = TestEnvironment.Server.State.Launches.Last();
            // The recorded JSON body must carry, as device_id, the same id the device
            // identification service of this container returns.
            Assert.Equal(container.Resolve<IDeviceIdentificationService>().GetDeviceId(), report.GetProperty("device_id").GetString());
        }

        [Fact]
        public async Task GuestBecomesMemberOnlyAfterTheServerHoldsAPaidOrder()
        {
            var container = TestEnvironment.CreateContainer();
            var membership = container.Resolve<IMembershipStatusService>();
            // A refresh that reaches the server succeeds, yet with no paid order on the server the
            // guest is still not VIP.
            Assert.True(await membership.RefreshMembershipStatusAsync());
            Assert.False(membership.IsVip);

            var order = await container.Resolve<IPaymentService>().CreateWeChatOrderAsync("yearly");
            Assert.True(order.Success);
            // 测试代码自己把订单标为已支付（服务器本身没有任何途径做这件事）
            var serverOrder = TestEnvironment.Server.State.Orders[order.Data!.OrderId];
            // Setting status and payment time directly on the server's order record is what the
            // next refresh reads as membership; the finally block sets them back to pending and
            // null so the order does not stay paid for other tests.
            serverOrder.Status = "paid";
            serverOrder.PaidAt = DateTime.Now;
            try
            {
                Assert.True(await membership.RefreshMembershipStatusAsync());
                Assert.True(membership.IsVip);
                Assert.False(membership.IsExpired);
            }
            finally
            {
                serverOrder.Status = "pending";
                serverOrder.PaidAt = null;
            }
        }

        [Fact]
        public async Task GuestStatusFailureLeavesANonMember()
        {
            await TestEnvironment.WithServerDownAsync(async () =>
            {
                var membership = TestEnvironment.CreateContainer().Resolve<IMembershipStatusService>();
                // When the status request fails the refresh returns false, and the service must
                // still settle on a non-member that is both not VIP and expired.
                Assert.False(await membership.RefreshMembershipStatusAsync());
                Assert.False(membership.IsVip);
                Assert.True(membership.IsExpired);
            });
        }

        [Fact]
        public async Task SignInSessionIsRequestedPolledAndCancelled()
        {
            var api = TestEnvironment.CreateContainer().Resolve<IWeChatApiService>();
            // A new sign-in session must come with a session id and a redirect URI for the sign-in
            // page, and its first status is pending.
            var login = await api.RequestLoginAsync();
            Assert.False(string.IsNullOrEmpty(login.SessionId));
            Assert.False(string.IsNullOrEmpty(login.WeChatParams.RedirectUri));

            var status = await api.GetLoginStatusAsync(login.SessionId);
            Assert.True(status.Success);
            Assert.Equal("pending", status.Data!.Status);

            // After cancelling, the same session reads back as cancelled, while an id the server
            // never issued gives Success false on the result object.
            Assert.True(await api.CancelLoginAsync(login.SessionId));
            Assert.Equal("cancelled", (await api.GetLoginStatusAsync(login.SessionId)).Data!.Status);

            var unknown = await api.GetLoginStatusAsync("no-such-session");
            Assert.False(unknown.Success);
        }

        [Fact]
        public async Task PaymentCreatesBothOrdersCachedByTypeAndPlanAndTheyStayUnpaid()
        {
            var payment = TestEnvironment.CreateContainer().Resolve<IPaymentService>();
            // Both orders are created at the same time for one plan; the cache key joins payment
            // type and plan with an underscore, e.g. wechat_lifetime and alipay_lifetime, so
            // neither overwrites the other.
            var results = await Task.WhenAll(payment.CreateWeChatOrderAsync("lifetime"), payment.CreateAlipayOrderAsync("lifetime", null));
            Assert.All(results, r => Assert.True(r.Success));

            var cached = payment.GetCachedOrders();
            Assert.Equal(results[0].Data!.OrderId, cached["wechat_lifetime"].OrderId);
            Assert.Equal(results[1].Data!.OrderId, cached["alipay_lifetime"].OrderId);
            Assert.True(Uri.IsWellFormedUriString(cached["alipay_lifetime"].CodeUrl, UriKind.Absolute));

            // Querying both cached ids must return two statuses, none of them paid since nothing
            // marked them, and each must carry the lifetime plan.
            var status = await payment.QueryOrdersStatusAsync(cached.Values.Select(o => o.OrderId).ToList());
            Assert.True(status.Success);
            Assert.Equal(2, status.Data!.Count);
            Assert.All(status.Data, s => Assert.NotEqual("paid", s.Status));
            Assert.All(status.Data, s => Assert.Equal("lifetime", s.PlanInfo.PlanType));

            var png = await payment.GenerateQRCodeAsync(cached["wechat_lifetime"].CodeUrl, 200);
            // The generated QR code image must open with the first four bytes of the PNG
            // signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());

            // Clearing must leave this service's cache empty.
            payment.ClearOrderCache();
            Assert.Empty(payment.GetCachedOrders());
        }

        [Fact]
        public async Task EachPaymentServiceKeepsItsOwnOrders()
        {
            var container = TestEnvironment.CreateContainer();
            var membershipDialogPayment = container.Resolve<IPaymentService>();
            // Two resolutions from one container must give two services with separate caches:
            // clearing the first leaves the retention order of the second in place, which would
            // fail if both resolutions returned the same instance.
            var retentionDialogPayment = container.Resolve<IPaymentService>();
            await retentionDialogPayment.CreateWeChatOrderAsync("retention", null);
            membershipDialogPayment.ClearOrderCache();
            Assert.True(retentionDialogPayment.GetCachedOrders().ContainsKey("wechat_retention"));
        }

        [Fact]
        public async Task UnknownPlanIsRefusedWithAnError()
        {
            var payment = TestEnvironment.CreateContainer().Resolve<IPaymentService>();
            // The plan "weekly" is refused by the server, and the failure must come back as
            // Success false with an error text and nothing added to the cache.
            var result = await payment.CreateWeChatOrderAsync("weekly");
            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.Empty(payment.GetCachedOrders());
        }

        [Fact]
        public async Task PricingCacheServesTheServerPricesAfterPreload()
        {
            var cache = TestEnvironment.CreateContainer().Resolve<IPricingCacheService>();
            // Nothing is cached before the preload, so the config is null until
            // PreloadPricingConfigAsync succeeds.
            Assert.Null(cache.GetCachedPricingConfig());
            Assert.True(await cache.PreloadPricingConfigAsync());
            var pricing = cache.GetCachedPricingConfig()!;
            // These prices are the ones the test server serves; the plan entries are nullable,
            // hence the ! on each first access.
            Assert.Equal(88m, pricing.Lifetime!.Price);
            Assert.Equal(288m, pricing.Lifetime.OriginalPrice);
            Assert.Equal(1.30m, pricing.Monthly!.DailyPrice);
            Assert.Equal(19m, pricing.UninstallRetention!.Price);
            // A successful preload also records when the prices were loaded.
            Assert.NotNull(cache.GetPricingLoadTime());
        }
    }
}
