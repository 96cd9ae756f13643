/*
 * Prompts about a VIP-only feature; its purchase button opens MembershipDialog through
 * OverlayWindow, but only in paid mode.
 */
using MulWeChat.Core.Services.Interfaces;
using Prism.Ioc;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MulWeChat.Views
{
    /// <summary>
    /// VIP专属功能提示窗口
    /// </summary>
    /// <remarks>
    /// 当用户尝试使用VIP专属功能但当前未开通VIP时显示
    /// 提供开通VIP的入口
    /// </remarks>
    public partial class VipInformDialog : UserControl
    {
        public VipInformDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 开通VIP按钮点击
        /// </summary>
        private async void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns without opening anything when the mode service resolves and reports free
                // mode; a null service lets the dialog open, and any exception is swallowed.
                var appVersionModeService = ((Application.Current as Prism.PrismApplicationBase).Container).Resolve<IAppVersionModeService>();
                if (appVersionModeService != null && !appVersionModeService.IsPaidMode)
                {
                    return;
                }
                await Views.Controls.OverlayWindow.ShowDialogAsync(new MembershipDialog());
            }
            catch (Exception ex)
            {
            }
        }
    }
}
