/*
 * Hosts the main content area. On its first navigation it asks the region manager to fill the
 * avatar, display and script regions, and it re-raises HasOnlineInstances whenever the instance
 * manager reports a change. OnNavigatedFrom unsubscribes and resets the flag, so a later
 * navigation here requests the three sub-views again.
 */
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Core.Models;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 主内容视图模型
    /// 负责管理主内容区域的导航和显示
    /// </summary>
    public class MainContentViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly IWeChatInstanceManagerService _weChatInstanceManagerService;
        /// <summary>
        /// Set on the first OnNavigatedTo and cleared in OnNavigatedFrom, so the sub-regions are
        /// requested once per arrival.
        /// </summary>
        private bool _hasNavigatedToSubRegions = false;
        /// <summary>
        /// Starts true, so the script panel shows until something sets it false.
        /// </summary>
        private bool _isScriptPanelVisible = true;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MainContentViewModel(
            IRegionManager regionManager,
            IWeChatInstanceManagerService weChatInstanceManagerService)
        {
            _regionManager = regionManager;
            _weChatInstanceManagerService = weChatInstanceManagerService;
            
            // 订阅实例变更事件
            _weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;
        }

        /// <summary>
        /// 是否有在线实例
        /// </summary>
        public bool HasOnlineInstances => _weChatInstanceManagerService.GetWeChatInstances().Any();
        
        /// <summary>
        /// 脚本面板是否可见
        /// </summary>
        public bool IsScriptPanelVisible
        {
            get { return _isScriptPanelVisible; }
            set { SetProperty(ref _isScriptPanelVisible, value); }
        }
        
        /// <summary>
        /// 微信实例变更事件处理
        /// </summary>
        private void OnInstanceChanged(object sender, WeChatInstanceChangedEventArgs e)
        {
            // 通知UI更新HasOnlineInstances属性
            RaisePropertyChanged(nameof(HasOnlineInstances));
        }

        /// <summary>
        /// 导航完成时
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // 重新订阅离开导航时取消的实例变更事件（先取消，避免重复订阅）
            _weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            _weChatInstanceManagerService.InstanceChanged += OnInstanceChanged;

            // 只有在第一次导航到当前ViewModel时才导航到子区域
            if (!_hasNavigatedToSubRegions)
            {
                // Set before the requests, so a navigation that re-enters during them is not sent
                // twice.
                _hasNavigatedToSubRegions = true;
                
                // 导航到头像列表区域
                _regionManager.RequestNavigate("AvatarRegion", "AvatarListView");
                
                // 导航到微信显示区域
                _regionManager.RequestNavigate("WeChatRegion", "WeChatMainView");
                
                // 导航到脚本面板区域
                _regionManager.RequestNavigate("ScriptRegion", "ScriptPanelView");
            }
        }

        /// <summary>
        /// 是否可以导航到目标
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always true, so Prism reuses this view model for every navigation to this view
            // instead of creating another.
            return true;
        }

        /// <summary>
        /// 离开导航
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // 取消事件订阅
            if (_weChatInstanceManagerService != null)
            {
                // Without this, the manager's event would keep calling this view model after it
                // has left; OnNavigatedTo subscribes again when it returns.
                _weChatInstanceManagerService.InstanceChanged -= OnInstanceChanged;
            }
            
            // 重置标志，确保下次导航时能正确导航到子区域
            _hasNavigatedToSubRegions = false;
        }
    }
}
