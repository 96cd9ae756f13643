/*
 * Builds and opens a right-click menu for one avatar entry in the list, acting on both the clicked
 * instance and the view model bound to the view. The menu is built again on every click, so each
 * item's enabled state reflects the list at that moment. Moving an entry up or down goes through
 * the view model's commands. Renaming and avatar capture resolve the account-info service from the
 * Prism container at click time and then update the instance model directly.
 */
using MulWeChat.ViewModels;
using Prism.Commands;
using Prism.Ioc;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MulWeChat.Views
{
    /// <summary>
    /// 头像列表视图
    /// </summary>
    public partial class AvatarListView : System.Windows.Controls.UserControl
    {
        public AvatarListView()
        {
            InitializeComponent();
            // The view model stops its message monitor and detaches its handlers when the view goes away.
            Unloaded += (_, _) => (DataContext as IDisposable)?.Dispose();
        }

        /// <summary>
        /// 头像列表项右键菜单
        /// </summary>
        private void ItemContainer_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a Grid sender is handled, and its DataContext must be the bound instance; any
            // other sender opens no menu.
            if (sender is not Grid grid)
                return;
            
            var instance = grid.DataContext as Core.Models.WeChatInstance;
            if (instance == null)
                return;

            // 获取 ViewModel
            var viewModel = DataContext as AvatarListViewModel;
            // The view's own DataContext must be an AvatarListViewModel, otherwise nothing is
            // shown.
            if (viewModel == null)
                return;

            ShowContextMenu(grid, instance, viewModel);
        }

        /// <summary>
        /// 显示右键菜单
        /// 创建独立的 ContextMenu，通过 PlacementTarget 指定锚点
        /// </summary>
        private void ShowContextMenu(Grid targetElement, Core.Models.WeChatInstance instance, AvatarListViewModel viewModel)
        {
            var contextMenu = new ContextMenu();
            
            // 上移菜单项
            var moveUpItem = new MenuItem { Header = "上移" };
            // With three instances, index 0 disables this item and indexes 1 and 2 enable it. An
            // instance missing from the list gives -1, which also disables it.
            moveUpItem.IsEnabled = viewModel.WeChatInstances.IndexOf(instance) > 0;
            moveUpItem.Click += (s, e) => viewModel.MoveUpCommand.Execute(instance);
            contextMenu.Items.Add(moveUpItem);
            
            // 下移菜单项
            var moveDownItem = new MenuItem { Header = "下移" };
            // With three instances, index 2 gives 2 < 2, which disables this item. With a single
            // instance, both move items are disabled.
            moveDownItem.IsEnabled = viewModel.WeChatInstances.IndexOf(instance) < viewModel.WeChatInstances.Count - 1;
            moveDownItem.Click += (s, e) => viewModel.MoveDownCommand.Execute(instance);
            contextMenu.Items.Add(moveDownItem);
            
            // 分隔线
            contextMenu.Items.Add(new Separator());
            
            // 修改昵称菜单项
            var modifyNicknameItem = new MenuItem { Header = "修改昵称" };
            // Renaming needs a WxId because the service update is keyed by it.
            modifyNicknameItem.IsEnabled = instance != null && !string.IsNullOrEmpty(instance.WxId);
            modifyNicknameItem.Click += async (s, e) =>
            {
                var dialog = new Presentation.Views.Controls.NicknameDialog(instance.Nickname ?? "");
                // The `as` cast yields null for any other result type, so only a confirmed
                // NicknameDialogResult goes on.
                var result = await Controls.OverlayWindow.ShowDialogAsync(dialog) as Core.Models.NicknameDialogResult;
                
                if (result != null && result.IsConfirmed)
                {
                    try
                    {
                        var newNickname = result.Nickname;
                        // A blank name, or one equal to the current name, is dropped without
                        // calling the service or showing a message.
                        if (!string.IsNullOrWhiteSpace(newNickname) && newNickname != instance.Nickname)
                        {
                            var accountInfoService = Prism.Ioc.ContainerLocator.Container.Resolve<Core.Services.Interfaces.IWeChatAccountInfoService>();
                            if (accountInfoService != null)
                            {
                                // The null-forgiving WxId is backed by the enabled check, which
                                // requires a non-empty WxId.
                                var success = accountInfoService.UpdateNickname(instance.WxId!, newNickname);
                                if (success)
                                {
                                    // The model changes only after the service reports success, so
                                    // a failed update leaves the displayed nickname as it was.
                                    instance.Nickname = newNickname;
                                    // 刷新菜单项状态
                                    viewModel.MoveUpCommand.RaiseCanExecuteChanged();
                                    viewModel.MoveDownCommand.RaiseCanExecuteChanged();
                                }
                                else
                                {
                                    MessageBox.Show("更新昵称失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from resolving the service or from the update are reported
                        // here. A false return is reported by the separate message above.
                        MessageBox.Show($"修改昵称失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            };
            contextMenu.Items.Add(modifyNicknameItem);
            
            // 刷新头像菜单项
            var refreshAvatarItem = new MenuItem { Header = "刷新头像" };
            // A capture needs a running process, so the item is disabled unless ProcessId is
            // positive and a WxId is present.
            refreshAvatarItem.IsEnabled = instance != null && !string.IsNullOrEmpty(instance.WxId) && instance.ProcessId > 0;
            refreshAvatarItem.Click += async (s, e) =>
            {
                try
                {
                    // 重新获取头像
                    var accountInfoService = Prism.Ioc.ContainerLocator.Container.Resolve<Core.Services.Interfaces.IWeChatAccountInfoService>();
                    if (accountInfoService != null)
                    {
                        var avatarDir = Infrastructure.Utils.AppDataPathManager.AvatarsDirectory;
                        // The file is named after the WxId, so WxId "abc" gives
                        // AvatarsDirectory/abc.jpg, and each capture targets that same path.
                        var avatarFileName = $"{instance.WxId}.jpg";
                        var avatarPath = System.IO.Path.Combine(avatarDir, avatarFileName);
                        
                        // 尝试重新获取头像
                        var avatarSuccess = accountInfoService.CaptureWeChatAvatar(instance.ProcessId, avatarPath, instance.WxId);
                        // When the capture fails, AvatarPath keeps its old value.
                        if (avatarSuccess)
                        {
                            // 清空头像缓存，强制重新加载
                            instance.AvatarPath = null;
                            instance.AvatarPath = avatarPath;
                        }
                    }
                }
                catch (Exception)
                {
                    // 静默失败，不显示错误提示
                }
            };
            contextMenu.Items.Add(refreshAvatarItem);
            
            // 显示菜单
            contextMenu.PlacementTarget = targetElement;
            // MousePoint opens the menu at the cursor rather than at the Grid's edges.
            contextMenu.Placement = PlacementMode.MousePoint;
            // Setting IsOpen shows the standalone menu without assigning it to the Grid's
            // ContextMenu property.
            contextMenu.IsOpen = true;
        }
    }
}
