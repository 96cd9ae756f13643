/*
 * Code-behind for a user control that only loads the content defined in its XAML; the constructor
 * does nothing else.
 */
using System.Windows.Controls;
using System.Windows;
using System.Timers;
using System.Windows.Threading;
using MulWeChat.Core.Constants;

namespace MulWeChat.Views
{
    /// <summary>
    /// MainContentView.xaml 的交互逻辑
    /// </summary>
    public partial class MainContentView : UserControl
    {
        public MainContentView()
        {
            InitializeComponent();
        }
    }
}
