/*
 * Backs the canned-reply panel. It loads the typed script tree from scripts.json in the app data
 * folder, or builds and saves a default tree when the file is missing. It mirrors the categories
 * of the selected type into CurrentCategories and a search-filtered FilteredCategories, and
 * exposes commands that edit, reorder, send or copy replies. Every mutating action follows one
 * order: change the ScriptData model in place, call SaveScriptData to rewrite the whole JSON file,
 * then call RefreshCurrentType to rebuild both collections and raise RequestRefreshUI.
 * Dialog-driven actions are async void handlers that await an overlay dialog and act only when it
 * reports confirmation; sending and pasting go through IScriptService, with a clipboard fallback
 * when no service was injected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using Prism.Mvvm;
using Prism.Commands;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Services.Logging;
using MulWeChat.Presentation.Views.Controls;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Views.Controls;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace MulWeChat.Presentation.ViewModels.Pages
{
    /// <summary>
    /// 消息面板ViewModel
    /// </summary>
    public class ScriptPanelViewModel : BindableBase
    {
        #region 私有字段
        
        /// <summary>
        /// Injected service used for sending and pasting into the chat client;
        /// ProcessScriptItemAsync checks it for null and copies to the clipboard instead when it is
        /// absent.
        /// </summary>
        private readonly IScriptService _scriptService;
        private ScriptData _scriptData;
        /// <summary>
        /// Starts as "text", the Id of the first type in the default data. Every lookup in this
        /// class finds the active ScriptType with FirstOrDefault on this Id, so an Id that is not
        /// in ScriptData makes most actions return early without doing anything.
        /// </summary>
        private string _currentTypeId = "text";
        private string _searchText = "";
        /// <summary>
        /// Set at the start of LoadDataAsync and always cleared in its finally block, so it cannot
        /// stay true after a failed load.
        /// </summary>
        private bool _isLoading = false; // 添加加载状态标志
        /// <summary>
        /// Set when the existing scripts file could not be read or parsed; SaveScriptData then
        /// leaves that file as it is instead of writing the defaults over it.
        /// </summary>
        private bool _loadFailed;
        
        #endregion
        
        #region 属性
        
        /// <summary>
        /// 脚本数据
        /// </summary>
        public ScriptData ScriptData
        {
            get => _scriptData;
            // Replacing the whole ScriptData only raises a change notification; the category
            // collections are not rebuilt until RefreshCurrentType runs.
            set => SetProperty(ref _scriptData, value);
        }
        
        /// <summary>
        /// 当前选中的类型ID
        /// </summary>
        public string CurrentTypeId
        {
            get => _currentTypeId;
            set
            {
                // SetProperty returns false when the new Id equals the old one, so picking the
                // already active type does not rebuild the lists.
                if (SetProperty(ref _currentTypeId, value))
                {
                    OnCurrentTypeChanged();
                }
            }
        }
        
        /// <summary>
        /// 搜索文本
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The filter is reapplied only when the text actually changes; setting the same
                // string again does nothing.
                if (SetProperty(ref _searchText, value))
                {
                    OnSearchTextChanged();
                }
            }
        }
        
        /// <summary>
        /// 当前类型下的分类列表
        /// </summary>
        public ObservableCollection<ScriptCategory> CurrentCategories { get; } = new ObservableCollection<ScriptCategory>();
        
        /// <summary>
        /// 过滤后的分类列表
        /// </summary>
        public ObservableCollection<ScriptCategory> FilteredCategories { get; } = new ObservableCollection<ScriptCategory>();
        
        /// <summary>
        /// 是否正在加载
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        
        #endregion
        
        #region 命令
        
        /// <summary>
        /// Commands bound by the view; each one delegates to a private handler in this class, and
        /// none of them defines a CanExecute condition.
        /// </summary>
        public ICommand LoadDataCommand { get; }
        public ICommand SwitchTypeCommand { get; }
        
        // 集成原分类管理功能
        public ICommand AddCategoryCommand { get; }
        public ICommand RenameCategoryCommand { get; }
        public ICommand DeleteCategoryCommand { get; }
        public ICommand MoveCategoryUpCommand { get; }
        public ICommand MoveCategoryDownCommand { get; }
        public ICommand ExpandAllCategoriesCommand { get; }
        public ICommand CollapseAllCategoriesCommand { get; }
        
        // 集成原脚本管理功能
        public ICommand AddScriptToCategoryCommand { get; }
        /// <summary>
        /// Direct send and add-to-input share ProcessScriptItemAsync and differ only in its isSend
        /// flag.
        /// </summary>
        public ICommand DirectSendScriptCommand { get; }
        public ICommand AddScriptToInputCommand { get; }
        public ICommand CopyScriptToClipboardCommand { get; }
        public ICommand EditScriptItemCommand { get; }
        public ICommand DeleteScriptItemCommand { get; }
        public ICommand MoveScriptItemUpCommand { get; }
        public ICommand MoveScriptItemDownCommand { get; }
        public ICommand MoveScriptItemToTopCommand { get; }
        
        /// <summary>
        /// 请求UI刷新事件
        /// </summary>
        public event EventHandler RequestRefreshUI;
        
        /// <summary>
        /// 请求展开所有分类事件
        /// </summary>
        public event EventHandler RequestExpandAllCategories;
        
        /// <summary>
        /// 请求折叠所有分类事件
        /// </summary>
        public event EventHandler RequestCollapseAllCategories;
        
        #endregion
        
        #region 构造函数
        
        /// <summary>
        /// Builds all commands up front. The script service may be null, and the send and paste
        /// paths then fall back to the clipboard.
        /// </summary>
        public ScriptPanelViewModel(IScriptService scriptService)
        {
            _scriptService = scriptService;
            
            // 初始化命令
            LoadDataCommand = new DelegateCommand(async () => await LoadDataAsync());
            // SwitchType ignores null or empty parameters, so a missing CommandParameter leaves
            // the current type unchanged.
            SwitchTypeCommand = new DelegateCommand<string>(SwitchType);
            
            // 初始化分类管理命令
            AddCategoryCommand = new DelegateCommand(AddCategory);
            RenameCategoryCommand = new DelegateCommand<ScriptCategory>(RenameCategory);
            DeleteCategoryCommand = new DelegateCommand<ScriptCategory>(DeleteCategory);
            MoveCategoryUpCommand = new DelegateCommand<ScriptCategory>(MoveCategoryUp);
            MoveCategoryDownCommand = new DelegateCommand<ScriptCategory>(MoveCategoryDown);
            // Expand and collapse only raise events; the view does the work, and this view model
            // keeps no expanded state.
            ExpandAllCategoriesCommand = new DelegateCommand(() => RequestExpandAllCategories?.Invoke(this, EventArgs.Empty));
            CollapseAllCategoriesCommand = new DelegateCommand(() => RequestCollapseAllCategories?.Invoke(this, EventArgs.Empty));
            
            // 初始化脚本管理命令
            AddScriptToCategoryCommand = new DelegateCommand<ScriptCategory>(AddScriptToCategory);
            // These lambdas are async void from the command's point of view, so Execute returns to
            // the caller before the service call has finished.
            DirectSendScriptCommand = new DelegateCommand<ScriptItem>(async (item) => await ProcessScriptItemAsync(item, true));
            AddScriptToInputCommand = new DelegateCommand<ScriptItem>(async (item) => await ProcessScriptItemAsync(item, false));
            CopyScriptToClipboardCommand = new DelegateCommand<ScriptItem>(CopyScriptToClipboard);
            EditScriptItemCommand = new DelegateCommand<ScriptItem>(EditScriptItem);
            DeleteScriptItemCommand = new DelegateCommand<ScriptItem>(DeleteScriptItem);
            MoveScriptItemUpCommand = new DelegateCommand<ScriptItem>(MoveScriptItemUp);
            MoveScriptItemDownCommand = new DelegateCommand<ScriptItem>(MoveScriptItemDown);
            MoveScriptItemToTopCommand = new DelegateCommand<ScriptItem>(MoveScriptItemToTop);
        }
        
        /// <summary>
        /// 确保至少有一个分类存在，如果没有则自动创建默认分类
        /// </summary>
        public ScriptCategory EnsureDefaultCategory()
        {
            // Returns null when no data is loaded or the current type Id has no match, so callers
            // must check the result.
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return null;
            
            // 如果没有任何分类，创建默认分类
            if (scriptType.Categories == null || !scriptType.Categories.Any())
            {
                // A category is created only when the list is null or empty, and only then is the
                // file saved. For example, a type with categories [A, B] just returns A and writes
                // nothing.
                var defaultCategory = new ScriptCategory
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "默认分类",
                    Items = new List<ScriptItem>()
                };
                
                if (scriptType.Categories == null)
                {
                    scriptType.Categories = new List<ScriptCategory>();
                }
                
                scriptType.Categories.Add(defaultCategory);
                // Saving before refreshing keeps the file and the displayed lists in step with the
                // model.
                SaveScriptData();
                RefreshCurrentType();
                return defaultCategory;
            }
            
            // 返回第一个分类
            return scriptType.Categories.FirstOrDefault();
        }
        
        /// <summary>
        /// 初始化面板
        /// </summary>
        public async System.Threading.Tasks.Task InitializeAsync()
        {
            // Public entry point for the view; it runs the same load as LoadDataCommand.
            await LoadDataAsync();
        }
        
        #endregion
        
        #region 数据加载
        
        /// <summary>
        /// Reads the JSON on a worker thread, then refreshes the collections after the await. If
        /// any step throws, the catch shows fresh default data and marks the load as failed, so
        /// the unreadable file is not overwritten.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                _loadFailed = false;
                // The file read, the deserialize and the first-run save all run off the UI thread.
                // ScriptData is assigned there too, so its change notification fires from that
                // thread.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    var filePath = AppDataPathManager.GetDataFilePath("scripts.json");
                    
                    // 尝试从文件读取数据
                    if (File.Exists(filePath))
                    {
                        var jsonContent = File.ReadAllText(filePath);
                        // If the file deserializes to null, for example when it holds the JSON
                        // literal null, a new ScriptData object is used instead.
                        ScriptData = JsonConvert.DeserializeObject<ScriptData>(jsonContent) ?? new ScriptData();
                    }
                    else
                    {
                        // On first run the default tree is written right away, so later loads read
                        // it from disk instead of generating new GUIDs each time.
                        ScriptData = CreateDefaultScriptData();
                        SaveScriptData(); // 保存默认数据到文件
                    }
                });
                // Runs after the await on the captured context, so the ObservableCollections are
                // changed on the thread that started the load.
                RefreshCurrentType();
            }
            catch (Exception)
            {
                // 异常处理
                ScriptData = CreateDefaultScriptData();
                _loadFailed = true;
                RefreshCurrentType();
            }
            finally
            {
                // Reached on both the success and the exception path.
                IsLoading = false;
            }
        }
        
        /// <summary>
        /// 创建默认脚本数据
        /// </summary>
        private ScriptData CreateDefaultScriptData()
        {
            // Builds five types with the Ids text, image, file, video and audio. EditScriptItem
            // routes on the Chinese Name values given here, so those names and that switch must
            // stay in step. Only the text type gets sample items, and each item's DisplayName
            // equals its single text content, which is the same rule AddScriptToCategory uses.
            return new ScriptData
            {
                ScriptTypes = new List<ScriptType>
                {
                    new ScriptType
                    {
                        Id = "text",
                        Name = "文本",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                    // Category and item Ids are new GUIDs on every call, so two
                                    // default trees never share Ids.
                                    Id = Guid.NewGuid().ToString(),
                                Name = "默认分类",
                                Items = new List<ScriptItem>
                                {
                                    new ScriptItem { Id = Guid.NewGuid().ToString(), Title = "打招呼", Type = "text", DisplayName = "亲，我是XXX，很高兴为您服务", Contents = new List<ScriptContentItem> { new ScriptContentItem { Type = "text", Content = "亲，我是XXX，很高兴为您服务" } } },
                                    new ScriptItem { Id = Guid.NewGuid().ToString(), Title = "用户安抚", Type = "text", DisplayName = "亲，请不要着急，我们这就帮您解决问题", Contents = new List<ScriptContentItem> { new ScriptContentItem { Type = "text", Content = "亲，请不要着急，我们这就帮您解决问题" } } },
                                    new ScriptItem { Id = Guid.NewGuid().ToString(), Title = "结束语", Type = "text", DisplayName = "非常感谢您对小客服的支持，小客服就先不打扰您了，祝您生活愉快~", Contents = new List<ScriptContentItem> { new ScriptContentItem { Type = "text", Content = "非常感谢您对小客服的支持，小客服就先不打扰您了，祝您生活愉快~" } } }
                                }
                            }
                        }
                    },
                    new ScriptType
                    {
                        Id = "image",
                        Name = "图片",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                    Id = Guid.NewGuid().ToString(),
                                Name = "默认分类",
                                Items = new List<ScriptItem>()
                            }
                        }
                    },
                    new ScriptType
                    {
                        Id = "file",
                        Name = "文件",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                    Id = Guid.NewGuid().ToString(),
                                Name = "默认分类",
                                Items = new List<ScriptItem>()
                            }
                        }
                    },
                    new ScriptType
                    {
                        Id = "video",
                        Name = "视频",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                    Id = Guid.NewGuid().ToString(),
                                Name = "默认分类",
                                Items = new List<ScriptItem>()
                            }
                        }
                    },
                    new ScriptType
                    {
                        Id = "audio",
                        Name = "音频",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                    Id = Guid.NewGuid().ToString(),
                                Name = "默认分类",
                                Items = new List<ScriptItem>()
                            }
                        }
                    }
                }
            };
        }
        
        #endregion
        
        #region 事件处理方法
        
        /// <summary>
        /// Rebuilds everything that depends on the selected type when the type changes.
        /// </summary>
        private void OnCurrentTypeChanged()
        {
            RefreshCurrentType();
        }
        
        /// <summary>
        /// Only the filtered view changes here; CurrentCategories already holds the current type's
        /// categories and is left as it is.
        /// </summary>
        private void OnSearchTextChanged()
        {
            ApplyFilter();
            // Raised after the filter so listeners see the updated FilteredCategories.
            RequestRefreshUI?.Invoke(this, EventArgs.Empty);
        }
        
        #endregion
        
        #region 界面方法
        
        /// <summary>
        /// 刷新当前类型的脚本数据
        /// </summary>
        public void RefreshCurrentType()
        {
            // When the current type is not found, CurrentCategories keeps its old contents, but
            // the filter is still reapplied and the refresh event still fires.
            var currentType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (currentType != null)
            {
                // The collection holds the same category objects as the model, so any edit made
                // through them reaches ScriptData and is written by the next save.
                CurrentCategories.Clear();
                foreach (var category in currentType.Categories)
                {
                    CurrentCategories.Add(category);
                }
            }
            
            ApplyFilter();
            RequestRefreshUI?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Rebuilds FilteredCategories from CurrentCategories. With a search term, a category is
        /// kept when its name matches, and then it keeps all of its items. Otherwise it is kept
        /// only if some item matches by Title, DisplayName or any content string, and then it keeps
        /// just those items. All matching is case-insensitive substring matching.
        /// </summary>
        private void ApplyFilter()
        {
            FilteredCategories.Clear();
            
            // Empty or whitespace-only text counts as no search, and the original category objects
            // are passed through unchanged.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                foreach (var category in CurrentCategories)
                {
                    FilteredCategories.Add(category);
                }
            }
            else
            {
                foreach (var category in CurrentCategories)
                {
                    // 检查分类名称是否匹配
                    var categoryMatches = category.Name?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true;
                    
                    // 过滤脚本项目
                    var filteredItems = category.Items.Where(item =>
                        item.Title?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true ||
                        item.DisplayName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true ||
                        (item.Contents?.Any(c => c.Content?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true) == true)
                    ).ToList();
                    
                    // 如果分类名称匹配或有匹配的项目，则添加到过滤结果中
                    if (categoryMatches || filteredItems.Any())
                    {
                        // A search result is a new wrapper category with the same Id and Name. Its
                        // ScriptItem objects are shared with the model, so item commands, which
                        // find items by reference, still work on filtered results. For example,
                        // the search "hi" over a category "Replies" holding ["hi there", "bye"]
                        // yields a wrapper holding only the first item.
                        var filteredCategory = new ScriptCategory
                        {
                            Id = category.Id,
                            Name = category.Name,
                            Items = categoryMatches ? category.Items : filteredItems
                        };
                        FilteredCategories.Add(filteredCategory);
                    }
                }
            }
        }
        
        /// <summary>
        /// 切换脚本类型
        /// </summary>
        private void SwitchType(string typeId)
        {
            // Null or empty Ids are ignored; any other string is accepted even if no type has that
            // Id.
            if (!string.IsNullOrEmpty(typeId))
            {
                CurrentTypeId = typeId;
            }
        }
        
        #endregion
        
        #region 保存数据
        /// <summary>
        /// Rewrites the whole script tree as indented JSON and creates the data folder first when
        /// it is missing. Every exception is caught and discarded, so callers get no signal when
        /// the write fails. Nothing is written while the file that failed to load is kept.
        /// </summary>
        public void SaveScriptData()
        {
            if (_loadFailed)
                return;
            try
            {
                var filePath = AppDataPathManager.GetDataFilePath("scripts.json");
                var directory = Path.GetDirectoryName(filePath);
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // The entire ScriptData is serialized each time, so the cost grows with the total
                // number of scripts, not with the size of the change.
                var jsonContent = JsonConvert.SerializeObject(ScriptData, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 集成原分类管理功能
        
        /// <summary>
        /// Returns false when there is no current type, when the name is blank after trimming, or
        /// when a category with the same name already exists in this type, compared after trimming
        /// and ignoring case; for example " Sales " blocks "sales". Dialogs receive this method as
        /// a callback so they can create categories while still open, and the new category is saved
        /// at once, even if that dialog is later cancelled.
        /// </summary>
        public bool AddCategoryWithName(string categoryName)
        {
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return false;
            
            // 验证输入
            categoryName = categoryName?.Trim();
            // Trimming happens before this check, so a name made only of spaces is rejected here.
            if (string.IsNullOrEmpty(categoryName))
            {
                return false;
            }
            
            // 检查是否重复
            var existingCategory = scriptType.Categories.FirstOrDefault(c => 
                string.Equals(c.Name?.Trim(), categoryName, StringComparison.OrdinalIgnoreCase));
            if (existingCategory != null)
            {
                return false;
            }
            
            var newCategory = new ScriptCategory
            {
                Id = Guid.NewGuid().ToString(),
                Name = categoryName,
                Items = new List<ScriptItem>()
            };
            scriptType.Categories.Add(newCategory);
            SaveScriptData();
            RefreshCurrentType();
            return true;
        }
        
        /// <summary>
        /// The duplicate check skips the category being renamed by Id, so a change of letter case
        /// only, such as "Sales" to "sales", is allowed.
        /// </summary>
        public bool RenameCategoryWithName(ScriptCategory category, string newName)
        {
            if (category == null) return false;
            
            // 验证输入
            newName = newName?.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                return false;
            }
            
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return false;
            
            // 检查是否重复（排除当前分类）
            var existingCategory = scriptType.Categories.FirstOrDefault(c => 
                c.Id != category.Id && string.Equals(c.Name?.Trim(), newName, StringComparison.OrdinalIgnoreCase));
            if (existingCategory != null)
            {
                return false;
            }
            
            // The name is set on the object that was passed in, so it must be the model's own
            // instance, not a filtered wrapper, for the change to reach the file.
            category.Name = newName;
            SaveScriptData();
            RefreshCurrentType();
            return true;
        }
        
        /// <summary>
        /// Removal is by reference, and the category's items go with it because they live only in
        /// its Items list. The result is true whenever the current type exists.
        /// </summary>
        public bool DeleteCategoryConfirmed(ScriptCategory category)
        {
            if (category == null) return false;
            
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return false;
            
            scriptType.Categories.Remove(category);
            SaveScriptData();
            RefreshCurrentType();
            return true;
        }

        /// <summary>
        /// Blank names are caught here with their own message, so a false result from
        /// AddCategoryWithName afterwards is reported as a duplicate name.
        /// </summary>
        private async void AddCategory()
        {
            var dialog = new CategoryDialog(CategoryDialogType.Add, "");
            await OverlayWindow.ShowOwnedContentDialogAsync(dialog);
            if (dialog.IsConfirmed)
            {
                var categoryName = dialog.CategoryName?.Trim();
                if (string.IsNullOrEmpty(categoryName))
                {
                    MessageBox.Show("分类名称不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // The name was already trimmed and checked for blank, so false here means a
                // duplicate name or that no current type was found.
                var success = AddCategoryWithName(categoryName);
                if (!success)
                {
                    MessageBox.Show($"分类名称 '{categoryName}' 已存在，请使用其他名称", "重复分类", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private async void RenameCategory(ScriptCategory category)
        {
            if (category == null) return;
            
            // The dialog opens with the current name filled in.
            var dialog = new CategoryDialog(CategoryDialogType.Rename, category.Name);
            await OverlayWindow.ShowDialogAsync(dialog);
            if (dialog.IsConfirmed)
            {
                var newName = dialog.CategoryName?.Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    MessageBox.Show("分类名称不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                var success = RenameCategoryWithName(category, newName);
                if (!success)
                {
                    MessageBox.Show($"分类名称 '{newName}' 已存在，请使用其他名称", "重复分类", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the category together with all of its scripts.
        /// </summary>
        private async void DeleteCategory(ScriptCategory category)
        {
            if (category == null) return;
            
            var dialog = new CategoryDialog(CategoryDialogType.Delete, category.Name);
            await OverlayWindow.ShowDialogAsync(dialog);
            if (dialog.IsConfirmed)
            {
                DeleteCategoryConfirmed(category);
            }
        }

        /// <summary>
        /// Swaps the category with the one before it. An index of 0, or -1 when the object is not
        /// in the list, changes nothing. For example, [A, B, C] moving C at index 2 becomes [A, B]
        /// after RemoveAt and then [A, C, B] after Insert at 1.
        /// </summary>
        private void MoveCategoryUp(ScriptCategory category)
        {
            if (category == null) return;
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType != null)
            {
                var list = scriptType.Categories;
                var index = list.IndexOf(category);
                if (index > 0)
                {
                    list.RemoveAt(index);
                    list.Insert(index - 1, category);
                    SaveScriptData();
                    RefreshCurrentType();
                }
            }
        }

        /// <summary>
        /// Swaps the category with the one after it; the last entry and objects not found are left
        /// alone. For example, [A, B, C] moving B at index 1 becomes [A, C] and then [A, C, B]
        /// after Insert at 2.
        /// </summary>
        private void MoveCategoryDown(ScriptCategory category)
        {
            if (category == null) return;
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType != null)
            {
                var list = scriptType.Categories;
                var index = list.IndexOf(category);
                if (index >= 0 && index < list.Count - 1)
                {
                    list.RemoveAt(index);
                    list.Insert(index + 1, category);
                    SaveScriptData();
                    RefreshCurrentType();
                }
            }
        }

        /// <summary>
        /// Opens the add dialog with this category preselected and builds a ScriptItem from its
        /// result: an optional text entry first, then one entry per attached file. The item goes
        /// into the category the user chose, which is created if its name is new. Any exception
        /// ends the handler without a message.
        /// </summary>
        private async void AddScriptToCategory(ScriptCategory category)
        {
            if (category == null) return;
            
            try
            {
                var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
                if (scriptType == null) return;
                
                // 获取所有分类名称用于下拉选择
                var allCategoryNames = scriptType.Categories.Select(c => c.Name).ToList();
                
                // 创建新的自定义窗口
                var dialog = new UnifiedDialog(UnifiedDialogType.AddScript, "", null, allCategoryNames, category.Name, 
                    categoryName => AddCategoryWithName(categoryName));
                // Execution resumes here only after the overlay dialog has closed.
                await OverlayWindow.ShowOwnedContentDialogAsync(dialog);
                
                // Written as != true, so a null result counts as cancel.
                if (dialog.IsConfirmed != true)
                    return;
                    
                // The item's Type is always the active tab's Id; attachment extensions set only
                // each content entry's own Type.
                var scriptItem = new ScriptItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = dialog.ScriptTitle,
                    Type = CurrentTypeId,
                    Contents = new List<ScriptContentItem>()
                };
                
                // 如果有内容，添加文字类型的内容项
                if (!string.IsNullOrEmpty(dialog.ScriptContent))
                {
                    // The text entry is added before any files, so the DisplayName lookup below
                    // finds it first.
                    scriptItem.Contents.Add(new ScriptContentItem
                    {
                        Type = "text",
                        Content = dialog.ScriptContent
                    });
                }
                
                // 添加附加文件的内容项，并根据文件类型确定脚本类型
                if (dialog.AttachedFiles != null)
                {
                    foreach (var file in dialog.AttachedFiles)
                    {
                        // Lower-casing makes the match case-insensitive, so "A.PNG" counts as an
                        // image. A path without an extension gives an empty string and stays
                        // "file".
                        var fileExtension = Path.GetExtension(file).ToLower();
                        // Any extension that is not in the lists below is stored as a plain file.
                        string contentType = "file";
                        
                        // 根据文件扩展名确定内容类型
                        if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Any(ext => ext == fileExtension))
                        {
                            // Checks run in order image, video, audio, so the first list that
                            // contains the extension decides the type.
                            contentType = "image";
                        }
                        else if (new[] { ".mpg", ".mp4", ".rmvb", ".ts", ".mov", ".mxf", ".wmv", ".flv", ".mpeg", ".mkv", ".avi" }.Any(ext => ext == fileExtension))
                        {
                            contentType = "video";
                        }
                        else if (new[] { ".mp3", ".wav", ".wma", ".amr" }.Any(ext => ext == fileExtension))
                        {
                            contentType = "audio";
                        }
                        
                        scriptItem.Contents.Add(new ScriptContentItem
                        {
                            Type = contentType,
                            Content = file
                        });
                    }
                }
                
                // 如果选择了不同的分类，添加到选中的分类中
                var targetCategory = scriptType.Categories.FirstOrDefault(c => c.Name == dialog.SelectedCategory);
                // The category lookup is by exact, case-sensitive name. A non-empty name that is
                // not found creates a new category. An empty selection leaves the target null, and
                // then the item is neither added nor saved.
                if (targetCategory == null && !string.IsNullOrEmpty(dialog.SelectedCategory))
                {
                    // 创建新分类
                    targetCategory = new ScriptCategory
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = dialog.SelectedCategory,
                        Items = new List<ScriptItem>()
                    };
                    // The new category is added to the model here and written by the save below.
                    scriptType.Categories.Add(targetCategory);
                }
                
                // 设置显示名称 - 优先显示文字内容
                var firstTextContent = scriptItem.Contents.FirstOrDefault(c => c.Type == "text");
                // The first non-empty text entry becomes the list label; otherwise the title is
                // used. For example, title "Greet" with text "Hello" shows "Hello", while an item
                // that holds only files shows "Greet".
                if (firstTextContent != null && !string.IsNullOrEmpty(firstTextContent.Content))
                {
                    scriptItem.DisplayName = firstTextContent.Content;
                }
                else
                {
                    scriptItem.DisplayName = scriptItem.Title;
                }
                
                // 添加到指定分类
                if (targetCategory != null)
                {
                    // New items are appended to the end of the category.
                    targetCategory.Items.Add(scriptItem);
                    SaveScriptData();
                    RefreshCurrentType();
                }
            }
            catch (Exception)
            {
            }
        }

        // 集成原脚本管理功能
        private async System.Threading.Tasks.Task ProcessScriptItemAsync(ScriptItem scriptItem, bool isSend)
        {
            // Items with no content entries are ignored, so no empty send reaches the service.
            if (scriptItem?.Contents == null || !scriptItem.Contents.Any())
            {
                return;
            }
            
            
            // 如果脚本服务可用，使用脚本服务复制多内容到微信
            if (_scriptService != null)
            {
                // Whatever the service returns, nothing else in this method changes the model or
                // the UI.
                bool success = false;
                // Send mode asks the service to paste and send every content entry; the other mode
                // only pastes them into the chat input box.
                if (isSend)
                {
                    // 发送模式：复制到微信并发送（支持多个内容项）
                    success = await _scriptService.CopyAndSendMultipleContentsAsync(scriptItem.Contents);
                }
                else
                {
                    // 添加到输入框模式：只复制到微信不发送（支持多个内容项）
                    success = await _scriptService.CopyMultipleContentsToWeChatAsync(scriptItem.Contents);
                }
                
                if (success)
                {
                    // 生成提示信息
                    string contentSummary;
                    if (scriptItem.Contents.Count == 1)
                    {
                        contentSummary = GetContentTypeDisplayName(scriptItem.Contents[0].Type);
                    }
                    else
                    {
                        contentSummary = $"多项内容（共{scriptItem.Contents.Count}项）";
                    }
                    
                }
            }
            else
            {
                // 回退到复制到剪贴板
                CopyScriptToClipboard(scriptItem);
            }
        }

        /// <summary>
        /// Before copying, checks that every image, file, video and audio path exists. A single
        /// missing path shows an error dialog and stops the whole copy, even when the item also has
        /// text that could have been copied. Any other exception is discarded.
        /// </summary>
        private void CopyScriptToClipboard(ScriptItem scriptItem)
        {
            if (scriptItem?.Contents == null || !scriptItem.Contents.Any())
            {
                return;
            }
            
            try
            {
                // 检查所有文件是否存在
                var fileItems = scriptItem.Contents.Where(c => c.Type == "image" || c.Type == "file" || c.Type == "video" || c.Type == "audio").ToList();
                foreach (var fileContent in fileItems)
                {
                    // Entries with an empty path are skipped by this check and do not block the
                    // copy.
                    if (!string.IsNullOrEmpty(fileContent.Content) && !File.Exists(fileContent.Content))
                    {
                        // 使用UI线程显示错误对话框
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke runs the dialog on the UI thread and waits until
                            // the user closes it.
                            var errorDialog = new ErrorDialog($"文件不存在：{fileContent.Content}")
                            {
                                Owner = System.Windows.Application.Current.MainWindow
                            };
                            errorDialog.ShowDialog();
                        });
                        return;
                    }
                }
                
                // 优先复制文字内容，如果没有文字则复制文件
                var textContent = scriptItem.Contents.FirstOrDefault(c => c.Type == "text");
                // Only the first text entry is copied when one exists, and the other entries are
                // not placed on the clipboard at all.
                if (textContent != null && !string.IsNullOrEmpty(textContent.Content))
                {
                    Clipboard.SetText(textContent.Content);
                }
                else if (fileItems.Any())
                {
                    // 复制第一个文件
                    var firstFile = fileItems.First();
                    var fileList = new System.Collections.Specialized.StringCollection { firstFile.Content };
                    // Without text, only the first file path goes on the clipboard as a file drop
                    // list.
                    Clipboard.SetFileDropList(fileList);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the category that holds the item by reference and then picks an editor by the
        /// type's display Name, not by its Id. Items that are not in any category of the current
        /// type are ignored.
        /// </summary>
        private void EditScriptItem(ScriptItem scriptItem)
        {
            if (scriptItem == null) return;
            
            // 找到脚本项目所属的类型和分类
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return;
            
            ScriptCategory currentCategory = null;
            foreach (var category in scriptType.Categories)
            {
                if (category.Items.Contains(scriptItem))
                {
                    currentCategory = category;
                    break;
                }
            }
            
            if (currentCategory == null) return;
            
            // Types whose Name is not one of these four, including the text type, open the text
            // editor.
            switch (scriptType.Name)
            {
                case "图片":
                    EditFileScriptItem(scriptItem, currentCategory, "image");
                    break;
                case "视频":
                    EditFileScriptItem(scriptItem, currentCategory, "video");
                    break;
                case "音频":
                    EditFileScriptItem(scriptItem, currentCategory, "audio");
                    break;
                case "文件":
                    EditFileScriptItem(scriptItem, currentCategory, "file");
                    break;
                default:
                    EditTextScriptItem(scriptItem, currentCategory, scriptType);
                    break;
            }
        }
        
        /// <summary>
        /// Edits through the file dialog. Categories created in the dialog stay in its own list and
        /// are copied into the model afterwards, matched by Id, so each appears only once.
        /// The original item is then replaced by the items the dialog built.
        /// </summary>
        private async void EditFileScriptItem(ScriptItem scriptItem, ScriptCategory currentCategory, string fileType)
        {
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType == null) return;
            
            var dialog = new FileAddDialog(fileType, FileDialogType.EditFile, scriptItem);
            dialog.SetCategories(scriptType.Categories.ToList(), currentCategory);
            // Execution resumes here only after the file dialog has closed.
            await OverlayWindow.ShowDialogAsync(dialog);
            
            if (dialog.IsConfirmed != true)
                return;
                
            // 复制对话框中的分类到当前类型中（如果是新创建的分类）
            foreach (var dialogCategory in dialog.AvailableCategories)
            {
                if (!scriptType.Categories.Any(c => c.Id == dialogCategory.Id))
                {
                    scriptType.Categories.Add(dialogCategory);
                }
            }
            
            // 找到选中的分类（可能是原来的分类，也可能是刚创建的新分类）
            var selectedCategory = dialog.SelectedCategory;
            // The target is matched by Id, so the category the dialog chose is found even if its
            // name differs from the one first shown.
            var targetCategory = scriptType.Categories.FirstOrDefault(c => c.Id == selectedCategory.Id);
            
            // 从原分类中移除
            currentCategory.Items.Remove(scriptItem);
            
            // 添加到目标分类
            if (targetCategory != null && dialog.CreatedItems.Any())
            {
                // 添加对话框生成的所有项目
                foreach (var item in dialog.CreatedItems)
                {
                    // Editing replaces the item with new objects and may turn one item into
                    // several; they are appended to the end of the target category. The original
                    // is removed from its category before this step even when the target is not
                    // found or no items were created.
                    targetCategory.Items.Add(item);
                }
            }
            
            // Saved and refreshed whether or not any items were added.
            SaveScriptData();
            RefreshCurrentType();
        }

        /// <summary>
        /// Edits the item in place: title, contents, type and label. If the user picked a category
        /// with a different name, the item is moved there, and that category is created when the
        /// name is new.
        /// </summary>
        private async void EditTextScriptItem(ScriptItem scriptItem, ScriptCategory currentCategory, ScriptType currentType)
        {
            // 获取所有分类名称用于下拉选择
            var allCategoryNames = currentType.Categories.Select(c => c.Name).ToList();
            
            // 创建编辑窗口，使用现有分类预选原分类
            var dialog = new UnifiedDialog(UnifiedDialogType.EditScript, "", scriptItem, allCategoryNames, currentCategory.Name,
                categoryName => AddCategoryWithName(categoryName));
            await OverlayWindow.ShowOwnedContentDialogAsync(dialog);
            
            if (dialog.IsConfirmed)
            {
                scriptItem.Title = dialog.ScriptTitle;
                // Replaced with a copy of the dialog's list; a null list becomes an empty one.
                scriptItem.Contents = dialog.ScriptContents?.ToList() ?? new List<ScriptContentItem>();
                
                // 如果没有主要内容，创建一个文本内容项
                if (scriptItem.Contents.Count == 0)
                {
                    // Ensures at least one entry; when the dialog gave no contents, its plain
                    // text, or an empty string, becomes a single text entry.
                    scriptItem.Contents.Add(new ScriptContentItem
                    {
                        Type = "text",
                        Content = dialog.ScriptContent ?? ""
                    });
                }
                
                // 更新脚本类型（根据内容自动判断）
                if (scriptItem.Type != "text")
                {
                    // Only items that are not already "text" are re-typed from their contents, so
                    // a text item keeps its type even after files are attached.
                    UpdateScriptItemType(scriptItem);
                }
                
                // 更新显示名称 - 优先显示文字内容
                var firstTextContent = scriptItem.Contents.FirstOrDefault(c => c.Type == "text");
                if (firstTextContent != null && !string.IsNullOrEmpty(firstTextContent.Content))
                {
                    scriptItem.DisplayName = firstTextContent.Content;
                }
                else
                {
                    scriptItem.DisplayName = scriptItem.Title;
                }
                
                // 根据用户选择移动到新分类（如果需要）
                var selectedCategoryName = dialog.SelectedCategory;
                
                // The name comparison is case-sensitive. A moved item goes to the end of the
                // target category, and leaving the name unchanged keeps its position.
                if (!string.IsNullOrEmpty(selectedCategoryName) && selectedCategoryName != currentCategory.Name)
                {
                    // 从当前分类移除
                    currentCategory.Items.Remove(scriptItem);
                    
                    // 添加到选定的分类
                    var targetCategory = currentType.Categories.FirstOrDefault(c => c.Name == selectedCategoryName);
                    if (targetCategory == null && !string.IsNullOrEmpty(selectedCategoryName))
                    {
                        // 创建新分类
                        targetCategory = new ScriptCategory
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = selectedCategoryName,
                            Items = new List<ScriptItem>()
                        };
                        currentType.Categories.Add(targetCategory);
                    }
                    // The target is never null at this point, because an empty name skips the
                    // whole block.
                    targetCategory?.Items.Add(scriptItem);
                }
                
                SaveScriptData();
                RefreshCurrentType();
            }
        }
        
        /// <summary>
        /// After confirmation, removes the item from the first category of the current type that
        /// holds it, compared by reference. The file is saved even when no category contained the
        /// item.
        /// </summary>
        private async void DeleteScriptItem(ScriptItem scriptItem)
        {
            if (scriptItem == null) return;
            
            var dialog = new UnifiedDialog(UnifiedDialogType.DeleteScript, scriptItem?.Title ?? "", scriptItem, null, null, null);
            await OverlayWindow.ShowOwnedContentDialogAsync(dialog);
            
            if (dialog.IsConfirmed)
            {
                var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
                if (scriptType != null)
                {
                    // 从所有分类中删除这个脚本
                    foreach (var category in scriptType.Categories)
                    {
                        if (category.Items.Contains(scriptItem))
                        {
                            category.Items.Remove(scriptItem);
                            break;
                        }
                    }
                    
                    SaveScriptData();
                    RefreshCurrentType();
                }
            }
        }

        /// <summary>
        /// Scans the current type's categories for the one holding the item and swaps it with the
        /// item before it. Only one category moves the item; the first item, and items not found,
        /// change nothing. For example, [A, B, C] moving B gives [B, A, C].
        /// </summary>
        private void MoveScriptItemUp(ScriptItem scriptItem)
        {
            if (scriptItem == null) return;
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType != null)
            {
                foreach (var category in scriptType.Categories)
                {
                    var list = category.Items;
                    var index = list.IndexOf(scriptItem);
                    if (index > 0)
                    {
                        list.RemoveAt(index);
                        list.Insert(index - 1, scriptItem);
                        SaveScriptData();
                        RefreshCurrentType();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Like MoveScriptItemUp but swaps with the next item; the last item is left alone. For
        /// example, [A, B, C] moving B gives [A, C, B].
        /// </summary>
        private void MoveScriptItemDown(ScriptItem scriptItem)
        {
            if (scriptItem == null) return;
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType != null)
            {
                foreach (var category in scriptType.Categories)
                {
                    var list = category.Items;
                    var index = list.IndexOf(scriptItem);
                    if (index >= 0 && index < list.Count - 1)
                    {
                        list.RemoveAt(index);
                        list.Insert(index + 1, scriptItem);
                        SaveScriptData();
                        RefreshCurrentType();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the item to index 0 and keeps the order of the rest. For example, [A, B, C] moving
        /// C gives [C, A, B]; an item already first is left alone.
        /// </summary>
        private void MoveScriptItemToTop(ScriptItem scriptItem)
        {
            if (scriptItem == null) return;
            var scriptType = ScriptData?.ScriptTypes?.FirstOrDefault(t => t.Id == CurrentTypeId);
            if (scriptType != null)
            {
                foreach (var category in scriptType.Categories)
                {
                    var list = category.Items;
                    var index = list.IndexOf(scriptItem);
                    if (index > 0)
                    {
                        list.RemoveAt(index);
                        list.Insert(0, scriptItem);
                        SaveScriptData();
                        RefreshCurrentType();
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Derives the item's Type from its contents. An empty list, or text entries only, gives
        /// "text". Otherwise one type is picked in the order image, video, audio, then file. For
        /// example, contents [text, file, image] give "image", and [text, file] give "file".
        /// </summary>
        private void UpdateScriptItemType(ScriptItem scriptItem)
        {
            if (scriptItem?.Contents == null || !scriptItem.Contents.Any())
            {
                scriptItem.Type = "text";
                return;
            }
            
            // 如果只有一个内容项且是文字类型，则为文字类型
            if (scriptItem.Contents.Count == 1 && scriptItem.Contents[0].Type == "text")
            {
                scriptItem.Type = "text";
                return;
            }
            
            // 获取非文字类型的内容项
            var nonTextContents = scriptItem.Contents.Where(c => c.Type != "text").ToList();
            
            if (nonTextContents.Any())
            {
                // 优先级：图片 > 视频 > 音频 > 文件
                if (nonTextContents.Any(c => c.Type == "image"))
                {
                    scriptItem.Type = "image";
                }
                else if (nonTextContents.Any(c => c.Type == "video"))
                {
                    scriptItem.Type = "video";
                }
                else if (nonTextContents.Any(c => c.Type == "audio"))
                {
                    scriptItem.Type = "audio";
                }
                else
                {
                    scriptItem.Type = "file";
                }
            }
            else
            {
                scriptItem.Type = "text";
            }
        }

        /// <summary>
        /// 获取内容类型的显示名称
        /// </summary>
        private string GetContentTypeDisplayName(string type)
        {
            // Lower-casing makes the lookup case-insensitive; any unknown or null type maps to the
            // generic label.
            return type?.ToLower() switch
            {
                "text" => "文本",
                "image" => "图片",
                "file" => "文件",
                "video" => "视频",
                "audio" => "音频",
                _ => "内容"
            };
        }
        #endregion
    }
}
