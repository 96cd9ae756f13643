/*
 * Collects files of one content kind ("image", "video", "audio" or "file") inside a DialogHost
 * dialog and turns them into ScriptItem entries for a chosen ScriptCategory. The constructor
 * stores the kind and mode, wires drag-and-drop and fills the labels; in edit mode it also
 * preloads the files of the original item. The caller then passes categories through
 * SetCategories. Browsed or dropped files go through AddFiles, which filters by extension, skips
 * repeats and files already in the category, and rebuilds the tile panel from _selectedFiles, the
 * one list every path shares. On confirm, CreatedItems and IsConfirmed are set before the dialog
 * closes, so callers read them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using MaterialDesignThemes.Wpf;
using MulWeChat.Core.Models;
using MulWeChat.Views.Controls;

namespace MulWeChat.Presentation.Views.Controls
{
    public partial class FileAddDialog : UserControl
    {
        /// <summary>
        /// Content kind fixed at construction; it picks the labels, the allowed extensions, the
        /// browse filter and the Type written on each created item. A value outside the four known
        /// kinds leaves the labels empty and makes IsValidFileType reject every file.
        /// </summary>
        private readonly string _fileType;
        private readonly FileDialogType _dialogType;
        /// <summary>
        /// Read only in edit mode, to preload the files it already references.
        /// </summary>
        private readonly ScriptItem? _originalScript;
        /// <summary>
        /// Receives a new category name and returns whether the parent accepted it; when null, the
        /// category is added locally without asking.
        /// </summary>
        private readonly Func<string, bool>? _addCategoryCallback;

        /// <summary>
        /// Set by SetCategories, by combo selection changes and again at confirm; duplicate checks
        /// compare files against its Items.
        /// </summary>
        public ScriptCategory? SelectedCategory { get; private set; }
        /// <summary>
        /// Becomes true only after confirmation passes validation; close and cancel both set it
        /// false.
        /// </summary>
        public bool IsConfirmed { get; private set; }
        /// <summary>
        /// SetCategories stores the caller's list itself rather than a copy, so categories created
        /// here are appended to that same list object.
        /// </summary>
        public List<ScriptCategory> AvailableCategories { get; set; } = new List<ScriptCategory>();
        /// <summary>
        /// Cleared and refilled on every confirm, with one item per selected file.
        /// </summary>
        public List<ScriptItem> CreatedItems { get; private set; } = new List<ScriptItem>();

        /// <summary>
        /// Working set shown as tiles, in insertion order; AddFiles keeps it free of entries with
        /// the same FullName.
        /// </summary>
        private readonly List<FileInfo> _selectedFiles = new List<FileInfo>();
        /// <summary>
        /// Paths that belonged to the original item when the dialog opened; in edit mode they are
        /// exempt from the category duplicate check.
        /// </summary>
        private readonly List<string> _originalFiles = new List<string>();
        /// <summary>
        /// Lowercase extensions allowed per kind, used for the browse filter and for validation;
        /// "file" needs no list because IsValidFileType accepts everything for that kind before
        /// looking here.
        /// </summary>
        private readonly Dictionary<string, string[]> _supportedFormats = new Dictionary<string, string[]>
        {
            ["image"] = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif" },
            ["video"] = new[] { ".mpg", ".mp4", ".rmvb", ".ts", ".mov", ".mxf", ".wmv", ".flv", ".mpeg", ".mkv" },
            ["audio"] = new[] { ".mp3", ".wav", ".wma", ".amr" },
            ["file"] = new string[0] // empty array means all files are allowed
        };

        /// <summary>
        /// Defaults to adding images. InitializeComponent must run first because InitializeDialog
        /// writes into the named XAML elements.
        /// </summary>
        public FileAddDialog(string fileType = "image", FileDialogType dialogType = FileDialogType.AddFile, ScriptItem? originalScript = null, Func<string, bool>? addCategoryCallback = null)
        {
            InitializeComponent();
            
            _fileType = fileType;
            _dialogType = dialogType;
            _originalScript = originalScript;
            _addCategoryCallback = addCategoryCallback;
            
            // 设置拖拽事件
            AllowDrop = true;
            // The handlers sit on the whole control, so files can be dropped anywhere inside the
            // dialog.
            Drop += FileAddDialog_Drop;
            DragEnter += FileAddDialog_DragEnter;
            DragOver += FileAddDialog_DragOver;
            
            // Runs before any SetCategories call, so in edit mode the preloaded files are added
            // with no category to check against.
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // A mode other than these two leaves the labels unset.
            switch (_dialogType)
            {
                case FileDialogType.AddFile:
                    SetupAddFileDialog();
                    break;
                case FileDialogType.EditFile:
                    SetupEditFileDialog();
                    break;
            }
        }

        private void SetupAddFileDialog()
        {
            // 根据文件类型设置标题和支持的文件格式
            switch (_fileType)
            {
                case "image":
                    TitleText.Text = "添加图片";
                    ContentTypeText.Text = "图片内容";
                    AddFileButton.Content = "+ 添加图片";
                    EmptyStateIcon.Kind = PackIconKind.ImageMultiple;
                    EmptyStateText.Text = "点击添加图片按钮  或  拖动图片到这里";
                    break;
                case "video":
                    TitleText.Text = "添加视频";
                    ContentTypeText.Text = "视频内容";
                    AddFileButton.Content = "+ 添加视频";
                    EmptyStateIcon.Kind = PackIconKind.Video;
                    EmptyStateText.Text = "点击添加视频按钮  或  拖动视频到这里";
                    break;
                case "audio":
                    TitleText.Text = "添加音频";
                    ContentTypeText.Text = "音频内容";
                    AddFileButton.Content = "+ 添加音频";
                    EmptyStateIcon.Kind = PackIconKind.Music;
                    EmptyStateText.Text = "点击添加音频按钮  或  拖动音频到这里";
                    break;
                case "file":
                    TitleText.Text = "添加文件";
                    ContentTypeText.Text = "文件内容";
                    AddFileButton.Content = "+ 添加文件";
                    EmptyStateIcon.Kind = PackIconKind.File;
                    EmptyStateText.Text = "点击添加文件按钮  或  拖动文件到这里";
                    break;
            }
        }

        /// <summary>
        /// Same labels as add mode apart from the title, plus loading the files already held by the
        /// original item.
        /// </summary>
        private void SetupEditFileDialog()
        {
            // 设置编辑模式标题
            switch (_fileType)
            {
                case "image":
                    TitleText.Text = "编辑图片";
                    ContentTypeText.Text = "图片内容";
                    AddFileButton.Content = "+ 添加图片";
                    EmptyStateIcon.Kind = PackIconKind.ImageMultiple;
                    EmptyStateText.Text = "点击添加图片按钮  或  拖动图片到这里";
                    break;
                case "video":
                    TitleText.Text = "编辑视频";
                    ContentTypeText.Text = "视频内容";
                    AddFileButton.Content = "+ 添加视频";
                    EmptyStateIcon.Kind = PackIconKind.Video;
                    EmptyStateText.Text = "点击添加视频按钮  或  拖动视频到这里";
                    break;
                case "audio":
                    TitleText.Text = "编辑音频";
                    ContentTypeText.Text = "音频内容";
                    AddFileButton.Content = "+ 添加音频";
                    EmptyStateIcon.Kind = PackIconKind.Music;
                    EmptyStateText.Text = "点击添加音频按钮  或  拖动音频到这里";
                    break;
                case "file":
                    TitleText.Text = "编辑文件";
                    ContentTypeText.Text = "文件内容";
                    AddFileButton.Content = "+ 添加文件";
                    EmptyStateIcon.Kind = PackIconKind.File;
                    EmptyStateText.Text = "点击添加文件按钮  或  拖动文件到这里";
                    break;
            }

            // 加载现有文件
            if (_originalScript?.Contents != null)
            {
                // Every non-text content is loaded: a 文件 item may hold an image, video or audio
                // file, whose content Type follows the extension.
                var fileContents = _originalScript.Contents
                    .Where(c => c.Type != "text")
                    .ToList();

                foreach (var content in fileContents)
                {
                    // Paths that no longer exist on disk are dropped silently, so an edit whose
                    // files have all vanished opens empty and fails validation until a file is
                    // added.
                    if (!string.IsNullOrEmpty(content.Content) && File.Exists(content.Content))
                    {
                        // The same path goes into both lists; _originalFiles keeps the string for
                        // the edit-mode exemption.
                        _originalFiles.Add(content.Content);
                        _selectedFiles.Add(new FileInfo(content.Content));
                    }
                }

                // The XAML already shows the empty state, so a rebuild is needed only when
                // something was loaded.
                if (_selectedFiles.Any())
                {
                    UpdateFileList();
                }
            }
        }

        /// <summary>
        /// A null list becomes an empty one. The default category is matched by Id, so another
        /// instance with the same Id selects the list's own object. If a default is given but not
        /// found, nothing is selected and there is no fallback to the first entry, so confirm fails
        /// until the user picks one.
        /// </summary>
        public void SetCategories(List<ScriptCategory> categories, ScriptCategory? defaultCategory = null)
        {
            AvailableCategories = categories ?? new List<ScriptCategory>();
            CategoryComboBox.ItemsSource = AvailableCategories;
            CategoryComboBox.DisplayMemberPath = "Name";

            if (defaultCategory != null)
            {
                var category = AvailableCategories.FirstOrDefault(c => c.Id == defaultCategory.Id);
                if (category != null)
                {
                    // Setting SelectedItem raises SelectionChanged, which also runs the duplicate
                    // check against this category.
                    CategoryComboBox.SelectedItem = category;
                    SelectedCategory = category;
                }
            }
            else if (AvailableCategories.Any())
            {
                CategoryComboBox.SelectedIndex = 0;
                SelectedCategory = AvailableCategories[0];
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            // Executing the routed command with no explicit target routes it from the element with
            // keyboard focus up to the enclosing DialogHost.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// Items are built and IsConfirmed set before closing, so code awaiting the dialog sees the
        /// final state.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateInput())
            {
                CreateScriptItems();
                IsConfirmed = true;
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
        }

        private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example while ItemsSource is reset, keeps the previous
            // SelectedCategory.
            if (CategoryComboBox.SelectedItem is ScriptCategory category)
            {
                SelectedCategory = category;
                // 当分类变化时，重新检查文件重复性
                CheckSelectedFilesForDuplicates();
            }
        }

        /// <summary>
        /// Opens a nested CategoryDialog and awaits it. An empty name is ignored, and a false
        /// result from the callback adds nothing locally. The local name check is an exact,
        /// case-sensitive comparison that runs after the callback has already been called; a
        /// matching name means nothing is added or selected here.
        /// </summary>
        private async void AddCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // 创建新分类
            var categoryDialog = new CategoryDialog(CategoryDialogType.Add, "");
            await OverlayWindow.ShowOwnedContentDialogAsync(categoryDialog);

            if (categoryDialog.IsConfirmed)
            {
                var categoryName = categoryDialog.CategoryName;
                if (!string.IsNullOrEmpty(categoryName))
                {
                    // 通过回调添加新分类到父对话框
                    bool categoryAdded = false;
                    if (_addCategoryCallback != null)
                    {
                        categoryAdded = _addCategoryCallback(categoryName);
                    }

                    if (categoryAdded || _addCategoryCallback == null)
                    {
                        // 创建新的脚本类别并添加到本地列表
                        var newCategory = new ScriptCategory
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = categoryName,
                            Items = new List<ScriptItem>()
                        };

                        // 检查是否已经存在相同名称的分类
                        if (!AvailableCategories.Any(c => c.Name == categoryName))
                        {
                            AvailableCategories.Add(newCategory);

                            // 更新ComboBox
                            CategoryComboBox.ItemsSource = null;
                            CategoryComboBox.ItemsSource = AvailableCategories;
                            CategoryComboBox.SelectedItem = newCategory;
                        }
                    }
                }
            }
        }

        private void AddFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Multiple selection is allowed; files picked through the filter's all-files option
            // still go through the checks in AddFiles.
            var fileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = GetFileFilter()
            };

            // ShowDialog returns a nullable bool, and only an explicit true means files were
            // chosen.
            if (fileDialog.ShowDialog() == true)
            {
                var files = fileDialog.FileNames.Select(f => new FileInfo(f));
                AddFiles(files);
            }
        }

        /// <summary>
        /// Clicking the empty area reuses the browse handler; its transparent background lets the
        /// whole area receive clicks.
        /// </summary>
        private void EmptyStatePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 触发添加文件操作
            AddFileButton_Click(sender, e);
        }

        private void EmptyStatePanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // 鼠标进入时稍微增加透明度，提供视觉反馈
            EmptyStatePanel.Opacity = 0.7;
        }

        private void EmptyStatePanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // 鼠标离开时恢复透明度
            EmptyStatePanel.Opacity = 1.0;
        }

        private void FileAddDialog_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; any other payload is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void FileAddDialog_DragOver(object sender, DragEventArgs e)
        {
            // Marking DragOver handled stops it routing further up the element tree.
            e.Handled = true;
        }

        private void FileAddDialog_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Dropped paths are filtered before AddFiles, so unsupported dropped files are
                // skipped without a message, unlike browsed ones.
                var files = ((string[])e.Data.GetData(DataFormats.FileDrop))
                    .Where(f => IsValidFileType(f))
                    .Select(f => new FileInfo(f));
                
                AddFiles(files);
            }
        }

        /// <summary>
        /// Public, so callers can add files directly. Each file is handled in order: an unsupported
        /// extension is reported; a FullName already in the list (exact, case-sensitive comparison)
        /// is skipped silently; a file already in the selected category is reported; anything else
        /// is appended. For example, with a.png already listed in image mode, adding a.png and
        /// b.txt skips a.png silently and reports b.txt. A call with no problems clears any earlier
        /// message.
        /// </summary>
        public void AddFiles(IEnumerable<FileInfo> files)
        {
            var addedDuplicates = new List<string>();
            var invalidFiles = new List<string>();
            var newFilesAdded = new List<FileInfo>();
            
            // 添加新文件，分类检查
            foreach (var file in files)
            {
                // 检查文件类型是否支持
                if (!IsValidFileType(file.FullName))
                {
                    invalidFiles.Add(file.Name);
                    continue;
                }
                
                // 检查是否在当前文件列表中重复
                if (_selectedFiles.Any(f => f.FullName == file.FullName))
                    continue;
                
                // 检查是否在当前分类中已存在（更严格的检查）
                if (IsFileExistsInCategory(file))
                {
                    addedDuplicates.Add(file.Name);
                    continue;
                }
                
                _selectedFiles.Add(file);
                newFilesAdded.Add(file);
            }

            // 构建错误消息
            var errorMessages = new List<string>();
            if (invalidFiles.Any())
            {
                // Video and audio get their own label; any other kind uses the generic file label.
                var typeName = _fileType == "video" ? "视频" : _fileType == "audio" ? "音频" : "文件";
                errorMessages.Add($"以下{typeName}文件格式不支持，未添加：\n{string.Join(", ", invalidFiles)}");
            }
            if (addedDuplicates.Any())
            {
                errorMessages.Add($"以下文件已存在，未添加：\n{string.Join(", ", addedDuplicates)}");
            }
            
            // 显示综合提示信息
            if (errorMessages.Any())
            {
                ShowError(string.Join("\n\n", errorMessages));
            }
            else
            {
                HideError();
            }

            // Rebuilt even when nothing new was added.
            UpdateFileList();
        }

        /// <summary>
        /// Throws away every tile and rebuilds them all from _selectedFiles, toggling between the
        /// empty state and the scrolling tile panel.
        /// </summary>
        private void UpdateFileList()
        {
            FileListPanel.Children.Clear();

            if (_selectedFiles.Any())
            {
                // 有文件时隐藏空状态，显示文件列表
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                FileListScrollViewer.Visibility = Visibility.Visible;
                
                foreach (var file in _selectedFiles)
                {
                    var fileItemBorder = CreateFileItem(file);
                    FileListPanel.Children.Add(fileItemBorder);
                }
            }
            else
            {
                // 没有文件时显示空状态
                EmptyStatePanel.Visibility = Visibility.Visible;
                FileListScrollViewer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds an 80-pixel tile: a thumbnail or kind icon, a delete button over its top-right
        /// corner and the file name beneath, trimmed with an ellipsis and shown in full as a
        /// tooltip.
        /// </summary>
        private Border CreateFileItem(FileInfo file)
        {
            var panel = new StackPanel
            {
                Width = 80,
                Margin = new Thickness(5)
            };

            var border = new Border
            {
                Width = 80,
                Height = 80,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
            };

            var innerGrid = new Grid();
            border.Child = innerGrid;

            // 根据扩展名获取文件类型
            string fileType = GetFileType(file.FullName);
            
            if (fileType == "image")
            {
                // If building the bitmap from the file path throws, the kind icon is shown
                // instead.
                try
                {
                    var image = new Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(file.FullName)),
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    };
                    innerGrid.Children.Add(image);
                }
                catch
                {
                    // 添加默认图标
                    AddDefaultIcon(innerGrid, fileType);
                }
            }
            else
            {
                // 添加对应类型的默认图标
                AddDefaultIcon(innerGrid, fileType);
            }

            // 添加删除按钮
            var deleteSvg = new SharpVectors.Converters.SvgViewbox
            {
                Source = new Uri("pack://application:,,,/Resources/UI/DeleteFileButton.svg"),
                Width = 18,
                Height = 18
            };
            
            // A negative margin pushes the button slightly past the tile's corner, and a null
            // Style drops the theme style so the small transparent button keeps its size.
            var deleteButton = new Button
            {
                Width = 22,
                Height = 22,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, -3, -3, 0),
                Style = null, // 移除Material Design样式约束
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Content = deleteSvg,
                Padding = new Thickness(2),
                Tag = file,
                ToolTip = "删除文件"
            };
            // The closure captures this tile's FileInfo and removes that exact instance before
            // rebuilding the panel.
            deleteButton.Click += (s, e) => {
                _selectedFiles.Remove(file);
                UpdateFileList();
            };
            innerGrid.Children.Add(deleteButton);

            panel.Children.Add(border);

            // 创建带背景的文件名容器
            var fileName = file.Name;
            var textBlock = new TextBlock
            {
                Text = fileName,
                FontSize = 10,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
                Width = 80,
                MaxHeight = 20,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 102, 102)),
                ToolTip = fileName
            };

            panel.Children.Add(textBlock);

            // The column is wrapped in a plain Border to match the return type.
            return new Border { Child = panel };
        }

        /// <summary>
        /// Falls back to the dialog kind when no kind is passed; CreateFileItem always passes the
        /// extension-based kind.
        /// </summary>
        private void AddDefaultIcon(Grid grid, string? fileType = null)
        {
            // 根据文件类型或当前页面类型选择合适的图标
            var currentFileType = fileType ?? _fileType;
            var svgIcon = new SharpVectors.Converters.SvgViewbox
            {
                Source = new Uri(GetSvgIconPath(currentFileType), UriKind.Absolute),
                Width = 48,
                Height = 48,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            
            grid.Children.Add(svgIcon);
        }

        private string GetSvgIconPath(string? fileType = null)
        {
            var currentFileType = fileType ?? _fileType;
            // Unknown kinds get the generic file icon; the path is a pack URI into the
            // application's resources.
            string svgIconName = currentFileType switch
            {
                "image" => "IconImage.svg",
                "video" => "IconVideo.svg",
                "audio" => "IconMusic.svg",
                "file" => "IconFile.svg",
                _ => "IconFile.svg"
            };
            return $"pack://application:,,,/Resources/UI/{svgIconName}";
        }

        /// <summary>
        /// Clears the old message first and reports only the first failing rule, category before
        /// files. A duplicate warning shown after a category switch does not block confirmation;
        /// only these two checks do.
        /// </summary>
        private bool ValidateInput()
        {
            HideError();

            if (CategoryComboBox.SelectedItem == null)
            {
                ShowError("请选择分类");
                return false;
            }

            if (!_selectedFiles.Any())
            {
                ShowError("请至少选择一个文件");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The category is read again from the combo. Each file becomes a new item with a fresh
        /// Guid Id, a title without the extension and a display name with it. The item Type is the
        /// dialog kind while the content Type follows the extension: in "file" mode, report.mp4
        /// gives item Type "file" and content Type "video". In edit mode new Ids are generated
        /// rather than reusing the original item's.
        /// </summary>
        private void CreateScriptItems()
        {
            SelectedCategory = CategoryComboBox.SelectedItem as ScriptCategory;
            CreatedItems.Clear();

            foreach (var file in _selectedFiles)
            {
                var actualType = GetActualFileType(file.FullName);
                var item = new ScriptItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = Path.GetFileNameWithoutExtension(file.Name),
                    DisplayName = file.Name,
                    Type = _fileType, // 保持原始类型（category类型）
                    Contents = new List<ScriptContentItem>
                    {
                        new ScriptContentItem
                        {
                            Type = actualType, // 使用实际的文件类型
                            Content = file.FullName
                        }
                    }
                };

                CreatedItems.Add(item);
            }
        }

        private string GetActualFileType(string filePath)
        {
            // Lowercasing makes the match case-insensitive: ".JPG" becomes ".jpg" and maps to
            // "image". A path with no extension yields an empty string and falls through to
            // "file".
            var extension = Path.GetExtension(filePath)?.ToLower();
            
            if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(extension))
            {
                return "image";
            }
            if (new[] { ".mpg", ".mp4", ".rmvb", ".ts", ".mov", ".mxf", ".wmv", ".flv", ".mpeg", ".mkv", ".avi" }.Contains(extension))
            {
                return "video";
            }
            if (new[] { ".mp3", ".wav", ".wma", ".amr" }.Contains(extension))
            {
                return "audio";
            }
            
            // 默认为文件类型
            return "file";
        }

        /// <summary>
        /// Builds a two-entry filter, the kind's patterns first and all files second. For audio the
        /// pattern list is "*.mp3;*.wav;*.wma;*.amr". The file kind, which has no list, gets all
        /// files only.
        /// </summary>
        private string GetFileFilter()
        {
            if (!_supportedFormats.ContainsKey(_fileType))
            {
                return "所有文件|*.*";
            }

            var formats = _supportedFormats[_fileType].Select(ext => $"*{ext}").ToArray();
            var filterString = string.Join(";", formats);

            return _fileType switch
            {
                "image" => $"图片文件|{filterString}|所有文件|*.*",
                "video" => $"视频文件|{filterString}|所有文件|*.*",
                "audio" => $"音频文件|{filterString}|所有文件|*.*",
                "file" => "所有文件|*.*",
                _ => "所有文件|*.*"
            };
        }

        private bool IsValidFileType(string filePath)
        {
            // In "file" mode any path passes, even one with no extension. Otherwise the lowercased
            // extension must be in the kind's list: "clip.MP4" gives ".mp4", which is accepted in
            // video mode.
            var extension = Path.GetExtension(filePath).ToLower();
            
            // 对于文件类型，允许所有文件格式
            if (_fileType == "file")
            {
                return true;
            }
            
            return _supportedFormats.ContainsKey(_fileType) && 
                   _supportedFormats[_fileType].Contains(extension);
        }

        private bool IsImageFile(string extension)
        {
            return _supportedFormats["image"].Contains(extension.ToLower());
        }

        /// <summary>
        /// Returns false when there is no category or its Items is null, and in edit mode for paths
        /// the original item already held. Otherwise every non-text content is compared (a 文件
        /// item's content Type follows the extension), and paths match case-insensitively, so C:\A.png and c:\a.PNG count as the same
        /// file.
        /// </summary>
        private bool IsFileExistsInCategory(FileInfo file)
        {
            if (SelectedCategory?.Items == null)
                return false;

            // 如果是编辑模式且这个文件原本就在分类中，则不算重复
            if (_dialogType == FileDialogType.EditFile && _originalFiles.Contains(file.FullName))
                return false;

            // 检查当前选中分类中是否已存在相同路径的文件
            return SelectedCategory.Items.Any(item =>
                item.Contents?.Any(content => 
                    content.Type != "text" && 
                    string.Equals(content.Content, file.FullName, StringComparison.OrdinalIgnoreCase)) == true);
        }

        /// <summary>
        /// Runs after a category switch and only shows or hides a message; duplicate files stay in
        /// the list. An empty list just clears any message.
        /// </summary>
        private void CheckSelectedFilesForDuplicates()
        {
            if (!_selectedFiles.Any())
            {
                HideError();
                return;
            }

            var duplicateFiles = _selectedFiles.Where(file => IsFileExistsInCategory(file))
                                              .Select(f => f.Name)
                                              .ToList();
            
            if (duplicateFiles.Any())
            {
                var message = $"以下文件在当前分类中已存在：\n{string.Join("\n", duplicateFiles)}";
                ShowError(message);
            }
            else
            {
                HideError();
            }
        }

        /// <summary>
        /// Replaces any earlier message instead of appending to it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Only collapses the block; the old text stays until the next ShowError.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses a kind by the lowercased extension for picking thumbnails and icons; anything
        /// unlisted, including no extension, counts as "file".
        /// </summary>
        private string GetFileType(string filePath)
        {
            var extension = Path.GetExtension(filePath)?.ToLower();
            
            return extension switch
            {
                ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "image",
                ".mpg" or ".mp4" or ".wmv" or ".mov" or ".mxf" or ".flv" or ".mkv" or ".avi" or ".rmvb" or ".mpeg" or ".ts" => "video",
                ".mp3" or ".wma" or ".wav" or ".amr" => "audio",
                _ => "file"
            };
        }
    }
}
