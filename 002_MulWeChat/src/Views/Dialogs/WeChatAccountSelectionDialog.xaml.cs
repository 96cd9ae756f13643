/*
 * Lists the accounts with a saved configuration; closes with the chosen account, with
 * "LOGIN_NEW_USER" for a fresh sign-in, or with nothing when cancelled.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using MulWeChat.ViewModels;
using Prism.Ioc;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// WeChatAccountSelectionDialog.xaml 的交互逻辑
    /// </summary>
    public partial class WeChatAccountSelectionDialog : UserControl
    {
        public WeChatAccountSelectionDialog()
        {
            InitializeComponent();
            DataContext = ContainerLocator.Container.Resolve<WeChatAccountSelectionDialogViewModel>();
        }

        private void AccountList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AccountList.SelectedItem is WeChatAccountItemViewModel account)
            {
                DialogHost.CloseDialogCommand.Execute(account, AccountList);
            }
        }
    }
}
