/*
 * Maps every service the views and view models resolve to its implementation. Services that hold
 * shared state or raise events are singletons; the payment service is not, so each dialog keeps
 * its own orders. App.RegisterTypes calls this before it registers the navigation views.
 */
using MulWeChat.Core.Services.Implementations;
using MulWeChat.Core.Services.Interfaces;
using Prism.Ioc;

namespace MulWeChat
{
    public static class AppServiceRegistrations
    {
        /// <summary>
        /// Called once at start-up with the application's container; each line maps an interface to
        /// the type the container builds for it.
        /// </summary>
        public static void RegisterServices(IContainerRegistry containerRegistry)
        {
            // ApiConfigurationService reads the environment variable once in its constructor, so
            // as a singleton it keeps the API base address fixed for the life of the process.
            containerRegistry.RegisterSingleton<IApiConfigurationService, ApiConfigurationService>();
            containerRegistry.RegisterSingleton<IAppVersionModeService, AppVersionModeService>();
            // PricingModeService only forwards AppVersionModeService.IsPaidMode, so both report
            // the same paid mode.
            containerRegistry.RegisterSingleton<IPricingModeService, PricingModeService>();
            containerRegistry.RegisterSingleton<IDeviceIdentificationService, DeviceIdentificationService>();
            containerRegistry.RegisterSingleton<IFirstRunService, FirstRunService>();
            containerRegistry.RegisterSingleton<IOcpcTrackingService, OcpcTrackingService>();
            containerRegistry.RegisterSingleton<IVersionLaunchService, VersionLaunchService>();
            containerRegistry.RegisterSingleton<IUserAuthenticationService, UserAuthenticationService>();
            containerRegistry.RegisterSingleton<IMembershipStatusService, MembershipStatusService>();
            containerRegistry.RegisterSingleton<IAvatarCacheService, AvatarCacheService>();
            containerRegistry.RegisterSingleton<IWeChatApiService, WeChatApiService>();
            // Each resolve builds a new PaymentService with its own HttpClient and order cache;
            // ClearOrderCache on one instance leaves the others untouched.
            containerRegistry.Register<IPaymentService, PaymentService>();
            // Its constructor takes an IPaymentService, so this singleton receives one transient
            // PaymentService and keeps it, with that instance's order cache, for the whole run.
            containerRegistry.RegisterSingleton<IPricingCacheService, PricingCacheService>();
            containerRegistry.RegisterSingleton<IWeChatDetectionService, WeChatDetectionService>();
            containerRegistry.RegisterSingleton<IWeChatInstanceManagerService, WeChatInstanceManagerService>();
            containerRegistry.RegisterSingleton<IWeChatAccountInfoService, WeChatAccountInfoService>();
            containerRegistry.RegisterSingleton<IWeChatLoginMonitorService, WeChatLoginMonitorService>();
            containerRegistry.RegisterSingleton<IWeChatLoginHandlerService, WeChatLoginHandlerService>();
            containerRegistry.RegisterSingleton<IWeChatMultiInstanceService, WeChatMultiInstanceService>();
            containerRegistry.RegisterSingleton<IWeChatLaunchService, WeChatLaunchService>();
            containerRegistry.RegisterSingleton<IWeChatMessageMonitorService, WeChatMessageMonitorService>();
            containerRegistry.RegisterSingleton<IWeChatMessageMonitorV4Service, WeChatMessageMonitorV4Service>();
            containerRegistry.RegisterSingleton<IWeChatProcessHookService, WeChatProcessHookService>();
            containerRegistry.RegisterSingleton<IWindowEmbeddingService, WindowEmbeddingService>();
            // The script interface is served by WeChatContentSenderService, whose routines paste
            // script items into a chat window through the clipboard.
            containerRegistry.RegisterSingleton<IScriptService, WeChatContentSenderService>();
            // A singleton even though ScreenshotService has no fields; it looks up the main window
            // on every call.
            containerRegistry.RegisterSingleton<IScreenshotService, ScreenshotService>();
            containerRegistry.RegisterSingleton<IApplicationInitializationService, ApplicationInitializationService>();
            containerRegistry.RegisterSingleton<IUninstallRetentionIpcService, UninstallRetentionIpcService>();
        }
    }
}
