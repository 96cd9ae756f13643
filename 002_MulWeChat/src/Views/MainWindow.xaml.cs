/*
 * The shell: title bar with the membership button and the user panel, and the content region into
 * which MainContentView is navigated once the window has loaded. For 4.0 clients a minimize moves
 * the window off screen instead (a real minimize would break the embedded client window), and the
 * next activation brings it back. The view model is disposed when the window closes.
 */
using System;
using System.Windows;
using MulWeChat.ViewModels;
using Prism.Regions;

namespace MulWeChat.Views
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private Point _positionBeforeFakeMinimize;

        public MainWindow(IRegionManager regionManager, MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (_, _) => regionManager.RequestNavigate("ContentRegion", "MainContentView");
            Activated += (_, _) => RestoreFromFakeMinimize();
            Closed += (_, _) => viewModel.Dispose();
        }

        /// <summary>
        /// 是否处于虚拟最小化状态（窗口移出屏幕，任务栏仍保留）
        /// </summary>
        public bool IsInFakeMinimized { get; private set; }

        /// <summary>
        /// 虚拟最小化：由 AppContainer 通过反射调用
        /// </summary>
        private void HandleMinimizeRequest()
        {
            if (IsInFakeMinimized) return;
            _positionBeforeFakeMinimize = new Point(Left, Top);
            IsInFakeMinimized = true;
            Left = -32000;
            Top = -32000;
        }

        private void RestoreFromFakeMinimize()
        {
            if (!IsInFakeMinimized) return;
            IsInFakeMinimized = false;
            Left = _positionBeforeFakeMinimize.X;
            Top = _positionBeforeFakeMinimize.Y;
        }
    }
}
