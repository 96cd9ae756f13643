/*
 * Code-behind for a two-button dialog in a DialogHost. The close button passes false and the
 * confirm button passes true, so the code that opened the dialog can tell which one was chosen.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// LoginMoreWeChatDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoginMoreWeChatDialog : UserControl
    {
        public LoginMoreWeChatDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(false, null);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(true, null);
        }
    }
}
