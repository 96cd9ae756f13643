/*
 * Code-behind for the update dialog. CloseDialog closes the enclosing OwnedDialogWindow with the
 * result true, and does nothing when the control is hosted in any other window or in none.
 */
using MulWeChat.Views.Controls;
using System.Windows;
using System.Windows.Controls;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// WeChatUpdateDialog.xaml 的交互逻辑
    /// </summary>
    public partial class WeChatUpdateDialog : UserControl
    {
        public WeChatUpdateDialog()
        {
            InitializeComponent();
        }

        public void CloseDialog()
        {
            var ownerWindow = Window.GetWindow(this) as OwnedDialogWindow;
            ownerWindow?.CloseWithResult(true);
        }
    }
}
