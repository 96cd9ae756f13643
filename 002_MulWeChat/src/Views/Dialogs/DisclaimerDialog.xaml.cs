/*
 * The first-run disclaimer: accept or decline, handled by its view model.
 */
using System.Windows.Controls;
using MulWeChat.ViewModels;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// DisclaimerDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DisclaimerDialog : UserControl
    {
        public DisclaimerDialog()
        {
            InitializeComponent();
            DataContext = new DisclaimerDialogViewModel();
        }
    }
}
