/*
 * The other half of WeChatMainViewModel: tells whether a client process currently shows its main
 * window or its login window.
 */
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.ViewModels
{
    public partial class WeChatMainViewModel
    {
        private WeChatWindowType DetectWeChatWindowType(int processId)
        {
            if (WindowHelper.FindMainWeChatWindow(processId) != System.IntPtr.Zero) return WeChatWindowType.Main;
            if (WindowHelper.FindWeChatLoginWindow(processId) != System.IntPtr.Zero) return WeChatWindowType.Login;
            return WeChatWindowType.Unknown;
        }
    }
}
