/*
 * The client area: the login panel while no client runs, and the one AppContainer that embeds
 * the client windows. The view model is disposed when the view leaves the window.
 */
using System;
using System.Windows.Controls;

namespace MulWeChat.Views
{
    /// <summary>
    /// WeChatMainView.xaml 的交互逻辑
    /// </summary>
    public partial class WeChatMainView : UserControl
    {
        public WeChatMainView()
        {
            InitializeComponent();
            Unloaded += (_, _) => (DataContext as IDisposable)?.Dispose();
        }
    }
}
