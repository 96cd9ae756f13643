/*
 * Empty bindable view model behind the instance exit confirmation dialog.
 */
using Prism.Commands;
using Prism.Mvvm;

namespace MulWeChat.ViewModels
{
    public class ConfirmWeChatExitDialogViewModel : BindableBase
    {
        public ConfirmWeChatExitDialogViewModel()
        {
        }
    }
}
