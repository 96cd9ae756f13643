/*
 * Empty bindable view model behind the exit confirmation dialog.
 */
using Prism.Commands;
using Prism.Mvvm;

namespace MulWeChat.ViewModels
{
    public class ConfirmExitDialogViewModel : BindableBase
    {
        public ConfirmExitDialogViewModel()
        {
        }
    }
}
