/*
 * Shown when no chat client is installed: download it, or pick its executable.
 */
using System.Windows.Controls;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.ViewModels;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// WeChatGuideDialog.xaml 的交互逻辑
    /// </summary>
    public partial class WeChatGuideDialog : UserControl
    {
        public WeChatGuideDialog(IWeChatDetectionService weChatDetectionService)
        {
            InitializeComponent();
            DataContext = new WeChatGuideDialogViewModel(weChatDetectionService);
        }
    }
}
