/*
 * Code-behind for a dialog whose single confirm button closes the enclosing DialogHost with the
 * result true.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// LoginLimitDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoginLimitDialog : UserControl
    {
        public LoginLimitDialog()
        {
            InitializeComponent();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(true, null);
        }
    }
}
