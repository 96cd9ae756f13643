/*
 * Asks before a chat client is closed; closes with true to go ahead, false to keep it.
 */
using System.Windows.Controls;
using MulWeChat.ViewModels;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// ConfirmWeChatExitDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ConfirmWeChatExitDialog : UserControl
    {
        public ConfirmWeChatExitDialog()
        {
            InitializeComponent();
            DataContext = new ConfirmWeChatExitDialogViewModel();
        }
    }
}
