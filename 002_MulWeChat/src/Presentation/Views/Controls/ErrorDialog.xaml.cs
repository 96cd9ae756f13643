/*
 * Window that shows the error text it is given; OK sets DialogResult to true and closes it, which
 * requires the window to have been opened with ShowDialog.
 */
using System.Windows;

namespace MulWeChat.Presentation.Views.Controls
{
    /// <summary>
    /// ErrorDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(string errorMessage)
        {
            InitializeComponent();
            ErrorMessageText.Text = errorMessage;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
