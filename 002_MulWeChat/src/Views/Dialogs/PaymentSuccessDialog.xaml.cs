/*
 * Tells the user that the payment went through: plan, validity and a title.
 */
using System.Windows.Controls;
using MulWeChat.ViewModels;

namespace MulWeChat.Views.Dialogs
{
    /// <summary>
    /// PaymentSuccessDialog.xaml 的交互逻辑
    /// </summary>
    public partial class PaymentSuccessDialog : UserControl
    {
        private readonly PaymentSuccessDialogViewModel _viewModel = new PaymentSuccessDialogViewModel();

        public PaymentSuccessDialog()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        public void Initialize(string? planInfo, string? validTimeInfo, string? title)
        {
            _viewModel.Initialize(planInfo, validTimeInfo, title);
        }
    }
}
