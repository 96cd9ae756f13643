/*
 * Holds the current free or paid mode and the app version string in memory, starting as free and
 * 1.0.0, and notifies listeners when the mode changes.
 */
using System;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    public class AppVersionModeService : IAppVersionModeService
    {
        private AppPricingMode _mode = AppPricingMode.Free;
        private string _version = "1.0.0";

        public AppPricingMode Mode => _mode;
        public bool IsPaidMode => _mode == AppPricingMode.Paid;
        public event EventHandler<AppVersionModeChangedEventArgs>? ModeChanged;

        public void SetMode(AppPricingMode mode)
        {
            // Setting the mode it already has raises no event, so listeners run only on a real
            // change.
            if (_mode == mode) return;
            _mode = mode;
            ModeChanged?.Invoke(this, new AppVersionModeChangedEventArgs { Mode = mode, DisplayText = ModeDisplayText });
        }

        public string ModeDisplayText => _mode == AppPricingMode.Free ? "免费模式" : "付费模式";

        public string AppVersion => _version;
        public void SetAppVersion(string version)
        {
            // Null, empty or whitespace input keeps the previous version.
            if (string.IsNullOrWhiteSpace(version)) return;
            _version = version;
        }
    }
}
