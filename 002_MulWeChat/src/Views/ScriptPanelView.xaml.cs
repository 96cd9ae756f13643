/*
 * Code-behind for the script panel: it resolves the script and screenshot services from the Prism
 * container, builds a ScriptPanelViewModel around the script service and passes almost every
 * button and context-menu click on to that view model's commands. The view model drives rendering.
 * Its RequestRefreshUI event makes the view rebuild ScriptItemsPanel by hand from
 * FilteredCategories, with one Expander per category tagged with its ScriptCategory and one item
 * control tagged with its ScriptItem. Context-menu handlers get that data back by walking from the
 * MenuItem to its ContextMenu and reading the PlacementTarget's Tag. File-type additions go
 * through FileAddDialog, whose confirmed results are merged into the current type's categories
 * before the view model saves and refreshes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MulWeChat.Core.Models;
using MulWeChat.Presentation.ViewModels.Pages;
using MulWeChat.Presentation.Views.Controls;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Views.Controls;
using MaterialDesignThemes.Wpf;
using Prism.Ioc;
using System.IO;

namespace MulWeChat.Views
{
    /// <summary>
    /// ScriptPanelView.xaml 的交互逻辑
    /// </summary>
    public partial class ScriptPanelView : UserControl
    {
        /// <summary>
        /// Stays null when resolution in the constructor fails, and every handler guards with ?. so
        /// the panel still loads, just empty and inert.
        /// </summary>
        private ScriptPanelViewModel? _viewModel;
        /// <summary>
        /// Resolved from the container and handed to the view model constructor.
        /// </summary>
        private IScriptService? _scriptService;
        /// <summary>
        /// Used only by ScreenshotButton_Click, which does nothing when this is null.
        /// </summary>
        private IScreenshotService? _screenshotService;

        /// <summary>
        /// InitializeComponent runs first so that named elements such as SearchTextBox and
        /// AddButtonText exist before InitializeView wires events to them.
        /// </summary>
        public ScriptPanelView()
        {
            InitializeComponent();
            
            // The view model is created last, so any failure here (either service or the
            // constructor) leaves _viewModel null while the view still finishes initializing.
            try
            {
                // 尝试从DI容器解析服务
                _scriptService = ContainerLocator.Current.Resolve<IScriptService>();
                _screenshotService = ContainerLocator.Current.Resolve<IScreenshotService>();
                
                // 解析ViewModel并设置DataContext
                _viewModel = new ScriptPanelViewModel(_scriptService);
                // Setting DataContext lets bindings in the view resolve against the view model,
                // though most of the list is built in code rather than bound.
                this.DataContext = _viewModel;
            }
            catch (System.Exception)
            {
                // 如果解析失败，服务将为null，但应用程序应该仍然工作
            }
            
            // InitializeView is async void, so the constructor returns before the view model
            // finishes loading, and items appear only once the view model raises RequestRefreshUI.
            InitializeView();
        }

        /// <summary>
        /// 初始化视图
        /// </summary>
        private async void InitializeView()
        {
            // 设置事件绑定
            InitializeEventHandlers();

            // 初始化ViewModel
            if (_viewModel != null)
            {
                // Event handlers are wired before this await, so any RequestRefreshUI or
                // CurrentTypeId change raised during initialization already reaches the view.
                await _viewModel.InitializeAsync();
            }
        }

        /// <summary>
        /// 初始化事件处理器
        /// </summary>
        private void InitializeEventHandlers()
        {
            // 搜索文本变化时更新ViewModel
            SearchTextBox.TextChanged += (s, e) =>
            {
                // Every keystroke pushes the full text into SearchText, and filtering is left to
                // the view model.
                if (_viewModel != null)
                {
                    _viewModel.SearchText = SearchTextBox.Text;
                }
            };

            // 订阅ViewModel事件
            if (_viewModel != null)
            {
                // These events are how the view model drives the hand-built visual tree; without
                // them nothing would ever be rendered into ScriptItemsPanel.
                _viewModel.RequestRefreshUI += OnRequestRefreshUI;
                _viewModel.RequestExpandAllCategories += OnRequestExpandAllCategories;
                _viewModel.RequestCollapseAllCategories += OnRequestCollapseAllCategories;
                // Only CurrentTypeId changes are acted on, to relabel the add button.
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            // 初始化添加按钮文本
            UpdateAddButtonText();
        }

        /// <summary>
        /// 清空搜索按钮点击事件
        /// </summary>
        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which also clears the view model's SearchText and
            // so resets the filter.
            SearchTextBox.Text = "";
            SearchTextBox.Focus();
        }

        /// <summary>
        /// 导入按钮点击事件
        /// </summary>
        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new dialog is created per click, and the ImportCompleted handler is attached
                // only to that instance.
                var importDialog = new MulWeChat.Presentation.Views.Dialogs.ImportDialog();

                // 订阅导入完成事件
                importDialog.ImportCompleted += OnImportCompleted;

                // Only a failure to create or show the dialog reaches the message box below.
                await OverlayWindow.ShowDialogAsync(importDialog);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开导入对话框失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 导出按钮点击事件
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var exportDialog = new MulWeChat.Presentation.Views.Dialogs.ExportDialog();
                // No completion handler is attached, so the panel is not reloaded after export.
                await OverlayWindow.ShowDialogAsync(exportDialog);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开导出对话框失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 截图按钮点击事件
        /// </summary>
        private async void ScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a resolved screenshot service the button silently does nothing.
            if (_screenshotService == null) return;

            try
            {
                // 检查是否选择隐藏窗口
                bool hideWindow = HideWindowCheckBox.IsChecked == true;

                // IsChecked is a nullable bool, and the == true test treats an unchecked or
                // indeterminate box as not hiding. Any exception from the screenshot is swallowed
                // by the empty catch.
                await _screenshotService.TakeScreenshotAsync(hideWindow);
            }
            catch (Exception)
            {
            }
        }




        #region ViewModel Event Handlers

        /// <summary>
        /// 请求刷新UI事件处理
        /// </summary>
        private void OnRequestRefreshUI(object? sender, System.EventArgs e)
        {
            // Every refresh request rebuilds the whole list for the current type.
            RenderCurrentType();
        }

        /// <summary>
        /// 请求展开所有分类事件处理
        /// </summary>
        private void OnRequestExpandAllCategories(object? sender, EventArgs e)
        {
            // Only direct Expander children are touched, which covers every category because
            // RenderCurrentType adds exactly one Expander per category to ScriptItemsPanel.
            foreach (UIElement child in ScriptItemsPanel.Children)
            {
                if (child is Expander expander)
                {
                    expander.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// 请求折叠所有分类事件处理
        /// </summary>
        private void OnRequestCollapseAllCategories(object? sender, EventArgs e)
        {
            // Mirror of the expand handler, and it relies on the same one-Expander-per-category
            // layout.
            foreach (UIElement child in ScriptItemsPanel.Children)
            {
                if (child is Expander expander)
                {
                    expander.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// ViewModel属性变化事件处理
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Keeps the add button caption in step with the selected script type.
            if (e.PropertyName == nameof(ScriptPanelViewModel.CurrentTypeId))
            {
                UpdateAddButtonText();
            }
        }


        /// <summary>
        /// 导入完成事件处理
        /// </summary>
        private async void OnImportCompleted(object? sender, EventArgs e)
        {
            // RefreshScriptData is awaited, so a failure at any point of the reload reaches this
            // catch and shows the warning.
            try
            {
                // 刷新话术列表数据
                await RefreshScriptData();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导入完成，但刷新界面时出现错误：{ex.Message}", "警告",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 刷新话术数据
        /// </summary>
        public async System.Threading.Tasks.Task RefreshScriptData()
        {
            try
            {
                // Reloads by running the view model's initialization again; the list on screen
                // changes only when the view model requests a refresh.
                if (_viewModel != null)
                {
                    // 重新初始化ViewModel
                    await _viewModel.InitializeAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region 简化的渲染逻辑

        /// <summary>
        /// 渲染当前类型的话术内容（简化版，只负责UI显示）
        /// </summary>
        private void RenderCurrentType()
        {
            // Clearing first means each render replaces all controls, so expansion state is lost
            // and every category comes back expanded.
            ScriptItemsPanel.Children.Clear();

            // 如果没有分类，直接返回空白
            if (_viewModel?.FilteredCategories == null)
            {
                return;
            }

            int renderedCount = 0;
            // Every filtered category is rendered, empty ones included, so a user can still
            // right-click an empty category to rename it, delete it or add content. Both branches
            // build the same expander.
            foreach (var category in _viewModel.FilteredCategories)
            {
                //优化：即使分类中没有项目也显示分类框，这样用户可以看到空的分类并进行操作
                var hasItems = category.Items != null && category.Items.Any();
                if (!hasItems)
                {
                    // 创建空分类的Expander
                    var expander = CreateCategoryExpander(category);
                    ScriptItemsPanel.Children.Add(expander);
                    renderedCount++;
                    continue;
                }

                // 分类有项目，正常显示
                var categoryExpander = CreateCategoryExpander(category);
                ScriptItemsPanel.Children.Add(categoryExpander);
                renderedCount++;
            }
        }

        /// <summary>
        /// 创建分类展开器
        /// </summary>
        private Expander CreateCategoryExpander(ScriptCategory category)
        {
            // The header shows name and item count, for example a category named A holding 3 items
            // reads "A (3)". The Tag carries the category so GetCategoryFromMenuItem can recover
            // it from the shared menu.
            var expander = new Expander
            {
                Header = $"{category.Name} ({category.Items.Count})",
                IsExpanded = true,
                Style = (Style)FindResource("CustomExpanderStyle"),
                Tag = category // 将分类数据保存到Tag中
            };

            // 设置右键菜单
            expander.ContextMenu = (ContextMenu)FindResource("CategoryContextMenu");

            // 根据当前类型创建分类内容面板
            var panel = CreateCategoryContentPanel(category);
            // The content panel is built from the current type at render time, so switching type
            // needs a re-render to change layout.
            expander.Content = panel;

            return expander;
        }

        /// <summary>
        /// 创建分类内容面板（根据类型不同使用不同布局）
        /// </summary>
        private Panel CreateCategoryContentPanel(ScriptCategory category)
        {
            // Layout is chosen by CurrentTypeId: "image" wraps item controls horizontally, and any
            // other id stacks them vertically.
            Panel panel;

            // 图片类型使用WrapPanel实现紧凑的横向布局
            if (_viewModel.CurrentTypeId == "image")
            {
                panel = new WrapPanel
                {
                    Orientation = Orientation.Horizontal
                };
            }
            else
            {
                // 其他类型使用StackPanel纵向排列
                panel = new StackPanel
                {
                    Orientation = Orientation.Vertical
                };
            }

            // Controls follow the order of category.Items, so the move-up, move-down and to-top
            // commands become visible only after a re-render.
            foreach (var item in category.Items)
            {
                var itemControl = CreateScriptItemControl(item);
                panel.Children.Add(itemControl);
            }

            return panel;
        }

        #endregion

        #region 简化的右键菜单处理（只负责UI事件转发）

        /// <summary>
        /// 添加按钮点击事件
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Dispatch uses the display Name of the current script type, not its Id. A type named
            // 图片 opens the image file dialog, while any unlisted name, or null when no type
            // matches, falls to the text command.
            var selectedCategory = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId))?.Name;
            switch (selectedCategory)
            {
                case "图片":
                    // The target is the first filtered category, or the one EnsureDefaultCategory
                    // returns when the filter leaves none.
                    var category = _viewModel?.FilteredCategories?.FirstOrDefault() ?? _viewModel?.EnsureDefaultCategory();
                    if (category != null)
                    {
                        AddFileToCategoryFromMenu(category, "image");
                    }
                    break;
                case "视频":
                    category = _viewModel?.FilteredCategories?.FirstOrDefault() ?? _viewModel?.EnsureDefaultCategory();
                    if (category != null)
                    {
                        AddFileToCategoryFromMenu(category,"video");
                    }
                    break;
                case "音频":
                    category = _viewModel?.FilteredCategories?.FirstOrDefault() ?? _viewModel?.EnsureDefaultCategory();
                    if (category != null)
                    {
                        AddFileToCategoryFromMenu(category, "audio");
                    }
                    break;
                case "文件":
                    category = _viewModel?.FilteredCategories?.FirstOrDefault() ?? _viewModel?.EnsureDefaultCategory();
                    if (category != null)
                    {
                        AddFileToCategoryFromMenu(category,"file");
                    }
                    break;
                default:
                    category = _viewModel?.FilteredCategories?.FirstOrDefault() ?? _viewModel?.EnsureDefaultCategory();
                    if (category != null)
                    {
                        // Text scripts are added through the view model command instead of the
                        // file dialog.
                        _viewModel?.AddScriptToCategoryCommand.Execute(category);
                    }
                    break;
            }
        }

        /// <summary>
        /// 统一更新添加按钮文字，标题随类型变化
        /// </summary>
        private void UpdateAddButtonText()
        {
            // Returns early, keeping the XAML caption, until script data with types has loaded.
            if (AddButtonText == null) return;
            if (_viewModel?.ScriptData?.ScriptTypes == null) return;
            // Falls back to 话术 when no type matches the current id. For example, a matched type
            // named 视频 gives the caption 添加视频.
            var typeName = _viewModel.ScriptData.ScriptTypes.FirstOrDefault(t => t.Id == _viewModel.CurrentTypeId)?.Name ?? "话术";
            AddButtonText.Text = $"添加{typeName}";
        }

        /// <summary>
        /// 创建话术项目控件（根据类型选择不同的控件）
        /// </summary>
        private Control CreateScriptItemControl(ScriptItem item)
        {
            // The control type follows CurrentTypeId in the same way as the content panel layout.
            Control control;

            // 图片类型使用专门的图片控件
            if (_viewModel.CurrentTypeId == "image")
            {
                // ImageItemContextMenu is a shared resource, so FindResource returns the same menu
                // instance for every image control; handlers tell controls apart through
                // PlacementTarget.
                var imageItemControl = new ImageScriptItemControl();
                imageItemControl.SetScriptData(item);
                control = imageItemControl;
                control.ContextMenu = (ContextMenu)FindResource("ImageItemContextMenu");
            }
            else
            {
                // 其他类型使用传统话术项目控件
                var scriptItemControl = new ScriptItemControl();
                scriptItemControl.SetScriptData(item);
                control = scriptItemControl;
                // Non-image items share one ScriptItemContextMenu instance in the same way.
                control.ContextMenu = (ContextMenu)FindResource("ScriptItemContextMenu");
            }

            // GetScriptItemFromMenuItem reads the item back from this Tag.
            control.Tag = item;
            control.Margin = new Thickness(4);

            return control;
        }

        #region 分类右键菜单事件处理

        /// <summary>
        /// 添加分类
        /// </summary>
        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            // The category is created with no target argument, so it does not depend on which
            // expander was right-clicked.
            _viewModel?.AddCategoryCommand.Execute(null);
        }

        /// <summary>
        /// 重命名分类
        /// </summary>
        private void RenameCategory_Click(object sender, RoutedEventArgs e)
        {
            // The category may be null if the menu was not opened on an Expander, and it is passed
            // to the command unchanged.
            var category = GetCategoryFromMenuItem(sender);
            _viewModel?.RenameCategoryCommand.Execute(category);
        }

        /// <summary>
        /// 删除分类
        /// </summary>
        private void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            var category = GetCategoryFromMenuItem(sender);

            _viewModel?.DeleteCategoryCommand.Execute(category);
        }

        /// <summary>
        /// 上移分类
        /// </summary>
        private void MoveCategoryUp_Click(object sender, RoutedEventArgs e)
        {
            var category = GetCategoryFromMenuItem(sender);
            _viewModel?.MoveCategoryUpCommand.Execute(category);
        }

        /// <summary>
        /// 下移分类
        /// </summary>
        private void MoveCategoryDown_Click(object sender, RoutedEventArgs e)
        {
            var category = GetCategoryFromMenuItem(sender);
            _viewModel?.MoveCategoryDownCommand.Execute(category);
        }

        /// <summary>
        /// 展开所有分类
        /// </summary>
        private void ExpandAllCategories_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.ExpandAllCategoriesCommand.Execute(null);
        }

        /// <summary>
        /// 折叠所有分类
        /// </summary>
        private void CollapseAllCategories_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.CollapseAllCategoriesCommand.Execute(null);
        }

        /// <summary>
        /// 分类中添加话术
        /// </summary>
        private void AddScriptToCategory_Click(object sender, RoutedEventArgs e)
        {
            // The category expander is tried first, then the category that holds the clicked item,
            // so this works from both the category and the item menus.
            var category = GetCategoryFromMenuItem(sender) ?? GetCategoryFromScriptItem(sender);
            if (category == null) return;


                    // Uses the same name-based dispatch as AddButton_Click, but the target
                    // category is the one that was clicked.
                    var selectedCategory = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId))?.Name;
                    switch (selectedCategory)
                    {
                        case "图片":
                            AddFileToCategoryFromMenu(category, "image");
                            break;
                        case "视频":
                            AddFileToCategoryFromMenu(category, "video");
                            break;
                        case "音频":
                            AddFileToCategoryFromMenu(category, "audio");
                            break;
                        case "文件":
                            AddFileToCategoryFromMenu(category, "file");
                            break;
                        default:
                            _viewModel?.AddScriptToCategoryCommand.Execute(category);
                            break;
                    }
        }

        private void AddContentToCategory_Click(object sender, RoutedEventArgs e)
        {
            // Wired to 添加内容 in both CategoryContextMenu and ScriptItemContextMenu; the two lookups
            // cover an Expander target and an item-control target respectively.
            var category = GetCategoryFromMenuItem(sender) ?? GetCategoryFromScriptItem(sender);
            if (category == null) return;


            // For example, under a type named 音频 the audio file dialog opens preselected on the
            // clicked category.
            var selectedCategory = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId))?.Name;
            switch (selectedCategory)
            {
                case "图片":
                    AddFileToCategoryFromMenu(category, "image");
                    break;
                case "视频":
                    AddFileToCategoryFromMenu(category, "video");
                    break;
                case "音频":
                    AddFileToCategoryFromMenu(category, "audio");
                    break;
                case "文件":
                    AddFileToCategoryFromMenu(category, "file");
                    break;
                default:
                    _viewModel?.AddScriptToCategoryCommand.Execute(category);
                    break;
            }
        }

        #endregion

        #region 话术项目右键菜单事件处理

        /// <summary>
        /// 从右键菜单添加文件到分类的统一方法
        /// </summary>
        private async void AddFileToCategoryFromMenu(ScriptCategory category, string fileType = "image")
        {
            // 对话框内新建的分类只加到对话框自己的列表，确认后再按 Id 合并到当前话术类型，
            // 这样同名分类只有一个，条目也加在这个分类里
            var addDialog = new FileAddDialog(
                fileType:fileType,
                dialogType: FileDialogType.AddFile
            );

            // 设置当前话术类型下的可用分类列表（包含默认分类）
            var currentType = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId));
            // The dialog gets a copy of the type's category list together with the preselected
            // category; categories it creates may go through AddCategoryWithName on the view
            // model.
            if (currentType?.Categories != null)
            {
                addDialog.SetCategories(currentType.Categories.ToList(), category);
            }

            // Nothing is changed unless the dialog reports IsConfirmed after it closes.
            await OverlayWindow.ShowDialogAsync(addDialog);

            if (addDialog.IsConfirmed)
            {
                // 将对话框中新增的分类同步到当前话术类型
                foreach (var dialogCategory in addDialog.AvailableCategories)
                {
                    // The merge is by Id: a dialog category whose Id is not already in the type's
                    // list is appended, and matching Ids are skipped so no duplicates are added.
                    if (!currentType.Categories.Any(c => c.Id == dialogCategory.Id))
                    {
                        currentType.Categories.Add(dialogCategory);
                    }
                }

                // 将新创建的话术条目添加到目标分类（使用共享存储中的分类引用）
                    if (addDialog.SelectedCategory != null && addDialog.CreatedItems.Any())
                {
                    var selectedCategory = addDialog.SelectedCategory;
                    // Items go into the instance held in currentType.Categories that matches by
                    // Id, not into the dialog's own SelectedCategory object. When no Id matches,
                    // no items are added, yet save and refresh still run.
                    var sharedCategory = currentType.Categories.FirstOrDefault(c => c.Id == selectedCategory.Id);
                    if (sharedCategory != null)
                    {
                        foreach (var item in addDialog.CreatedItems)
                        {
                            sharedCategory.Items.Add(item);
                        }
                    }

                    // 保存并刷新
                    _viewModel?.SaveScriptData();
                    // Saving comes before RefreshCurrentType rebuilds the list from the updated
                    // data.
                    _viewModel?.RefreshCurrentType();
                }
            }
        }

        /// <summary>
        /// 直接发送话术
        /// </summary>
        private void DirectSend_Click(object sender, RoutedEventArgs e)
        {
            // The item is null when the menu target carries no ScriptItem Tag, and it is passed to
            // the command unchanged.
            var scriptItem = GetScriptItemFromMenuItem(sender);
            _viewModel?.DirectSendScriptCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 添加到聊天输入框
        /// </summary>
        private void AddToInput_Click(object sender, RoutedEventArgs e)
        {
            // Inserts the item into the chat input through the view model instead of sending it.
            var scriptItem = GetScriptItemFromMenuItem(sender);
            _viewModel?.AddScriptToInputCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 复制到剪切板
        /// </summary>
        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // Copying of text items is left to the view model command; images use
            // CopyImageToClipboard instead.
            _viewModel?.CopyScriptToClipboardCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 编辑话术项目
        /// </summary>
        private void EditScriptItem_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // Editing is done entirely by the view model command.
            _viewModel?.EditScriptItemCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 删除话术项目
        /// </summary>
        private void DeleteScriptItem_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // Deletion, including any confirmation, is left to the command.
            _viewModel?.DeleteScriptItemCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 上移话术项目
        /// </summary>
        private void MoveScriptItemUp_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // The new order shows only after the view model triggers a re-render.
            _viewModel?.MoveScriptItemUpCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 下移话术项目
        /// </summary>
        private void MoveScriptItemDown_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            _viewModel?.MoveScriptItemDownCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 置顶话术项目
        /// </summary>
        private void MoveScriptItemToTop_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // Moves the item to the top of its category through the view model.
            _viewModel?.MoveScriptItemToTopCommand.Execute(scriptItem);
        }
        #endregion

        #region Image Context Menu Event Handlers

        /// <summary>
        /// 添加到输入框
        /// </summary>
        private void ImageAddToInput_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            // The image menu reuses the same view model commands as the text item menu.
            _viewModel?.AddScriptToInputCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 直接发送
        /// </summary>
        private void ImageDirectSend_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            _viewModel?.DirectSendScriptCommand.Execute(scriptItem);
        }

        /// <summary>
        /// 复制图片
        /// </summary>
        private void ImageCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copies the bitmap itself rather than the path, and does nothing when no item is
            // tagged.
            var scriptItem = GetScriptItemFromMenuItem(sender);
            if (scriptItem != null)
            {
                CopyImageToClipboard(scriptItem);
            }
        }

        /// <summary>
        /// 添加图片到分类
        /// </summary>
        private async void AddImageToCategory_Click(object sender, RoutedEventArgs e)
        {
            // The image menu sits on item controls, not on expanders, so the category is found by
            // searching for the clicked item.
            var category = GetCategoryFromScriptItem(sender);
            if (category == null) return;

            var fileDialog = new FileAddDialog(
                "image",
                FileDialogType.AddFile
            );

            var currentType = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId));
            if (currentType?.Categories != null)
            {
                fileDialog.SetCategories(currentType.Categories.ToList(), category);
            }

            await OverlayWindow.ShowDialogAsync(fileDialog);

            // Created items go straight into the dialog's SelectedCategory object; categories
            // created in the dialog are merged into the type by Id first, so they are saved.
            if (fileDialog.IsConfirmed && fileDialog.CreatedItems.Any() && fileDialog.SelectedCategory != null)
            {
                foreach (var dialogCategory in fileDialog.AvailableCategories.Where(d => currentType != null && !currentType.Categories.Any(c => c.Id == d.Id)))
                {
                    currentType!.Categories.Add(dialogCategory);
                }
                foreach (var item in fileDialog.CreatedItems)
                {
                    fileDialog.SelectedCategory.Items.Add(item);
                }
                _viewModel?.SaveScriptData();
                _viewModel?.RefreshCurrentType();
            }
        }

        /// <summary>
        /// 删除图片项目
        /// </summary>
        private void DeleteImageItem_Click(object sender, RoutedEventArgs e)
        {
            var scriptItem = GetScriptItemFromMenuItem(sender);
            if (scriptItem != null)
            {
                // Deletion goes through the same command as text items.
                _viewModel?.DeleteScriptItemCommand.Execute(scriptItem);
            }
        }

        /// <summary>
        /// 复制图片到剪贴板
        /// </summary>
        private void CopyImageToClipboard(ScriptItem scriptItem)
        {
            // Null or empty contents leave the clipboard unchanged.
            if (scriptItem?.Contents == null || !scriptItem.Contents.Any())
                return;

            // Errors such as an unreadable or undecodable file are swallowed, so the clipboard
            // simply keeps its previous content.
            try
            {
                // Only the first content whose Type is "image" is used, and its Content is treated
                // as a file path.
                var imageContent = scriptItem.Contents.FirstOrDefault(c => c.Type == "image");
                if (imageContent != null && !string.IsNullOrEmpty(imageContent.Content))
                {
                    var imagePath = imageContent.Content;

                    // 处理相对路径
                    if (!Path.IsPathRooted(imagePath))
                    {
                        // A relative path resolves against the application base directory; for
                        // example images/a.png becomes that directory joined with images/a.png.
                        imagePath = Path.Combine(AppContext.BaseDirectory, imagePath);
                    }

                    // A missing file copies nothing and shows nothing.
                    if (File.Exists(imagePath))
                    {
                        // 创建BitmapImage对象
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.UriSource = new Uri(imagePath, UriKind.Absolute);
                        // OnLoad reads the whole image during EndInit, so the bitmap does not keep
                        // the file open after loading.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();

                        // 复制到剪贴板
                        Clipboard.SetImage(bitmapImage);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 从菜单项获取分类
        /// </summary>
        private ScriptCategory? GetCategoryFromMenuItem(object sender)
        {
            // Returns a category only when the menu was opened on an Expander; from an item menu
            // the PlacementTarget is the item control, so the result is null. While searching the
            // Tag holds a filtered copy, so the model's category is looked up by Id.
            var contextMenu = (sender as MenuItem)?.Parent as ContextMenu;
            var expander = contextMenu?.PlacementTarget as Expander;
            if (expander?.Tag is not ScriptCategory tagged) return null;
            return _viewModel?.CurrentCategories.FirstOrDefault(c => c.Id == tagged.Id) ?? tagged;
        }

        /// <summary>
        /// 从菜单项获取话术项目所属的分类
        /// </summary>
        private ScriptCategory? GetCategoryFromScriptItem(object sender)
        {
            // Resolves the clicked item first, then finds which category holds it.
            var scriptItem = GetScriptItemFromMenuItem(sender);
            if (scriptItem != null)
            {
                // 查找包含这个话术项目的分类
                var currentType = _viewModel?.ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == (_viewModel?.CurrentTypeId));
                // The search covers all categories of the current type, not just the filtered
                // ones, and returns the first whose Items contains the item.
                if (currentType != null)
                {
                    foreach (var category in currentType.Categories)
                    {
                        if (category.Items.Contains(scriptItem))
                        {
                            return category;
                        }
                    }
                }
            }
            // Null when no item is tagged, no type matches or no category holds the item.
            return null;
        }

        /// <summary>
        /// 从菜单项获取话术项目
        /// </summary>
        private ScriptItem? GetScriptItemFromMenuItem(object sender)
        {
            // A top-level MenuItem's Parent is its ContextMenu, and PlacementTarget is the control
            // the menu was opened on, which is how one shared menu knows which item was clicked.
            var contextMenu = (sender as MenuItem)?.Parent as ContextMenu;
            var control = contextMenu?.PlacementTarget as FrameworkElement;
            return control?.Tag as ScriptItem;
        }



        #endregion

        #endregion
    }
}
