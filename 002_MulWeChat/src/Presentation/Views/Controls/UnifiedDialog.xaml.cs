/*
 * Backs a single dialog control that runs in one of six modes (add, rename or delete a category;
 * add, edit or delete a script), chosen once in the constructor. The constructor stores its
 * arguments and calls InitializeDialog, which shows either the simple prompt panel or the script
 * editor and fills it. While the script editor is open, the RichTextBox content is kept as Runs
 * and emoji images. The caret offset is cached so the emoji popup can insert at the right place,
 * and copy, cut, confirm and validation all read the content through one serializer that turns
 * emoji images back into emoji codes. On confirm the result properties are filled, and the host
 * window or DialogHost is closed; callers read IsConfirmed and the result properties afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using SharpVectors.Converters;
using MulWeChat.Core.Models;
using MulWeChat.Presentation.Converters;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Views.Controls;
using FileDialog = Microsoft.Win32.FileDialog;

namespace MulWeChat.Presentation.Views.Controls
{
    public partial class UnifiedDialog : UserControl
    {
        /// <summary>
        /// Fixed for the dialog's lifetime; IsDeleteOperation, IsCategoryOperation and
        /// IsScriptOperation read it to pick the confirm path.
        /// </summary>
        private UnifiedDialogType _dialogType;
        /// <summary>
        /// Serves as the rename default, the name in the category delete message, the fallback
        /// category when adding a script, and the value copied into CategoryName when a delete is
        /// confirmed.
        /// </summary>
        private string _originalName;
        private ScriptItem _originalScript;
        /// <summary>
        /// When the caller passes a list, this field refers to that same list, so a category added
        /// through AddCategoryButton_Click is also added to the caller's list.
        /// </summary>
        private List<string> _availableCategories;
        private List<string> _selectedFiles;
        /// <summary>
        /// Called with a new category name; only a true return lets the name enter
        /// _availableCategories. When it is null, names are added without any check.
        /// </summary>
        private Func<string, bool> _addCategoryCallback;
        /// <summary>
        /// Applied to the file picker and to drag and drop, not to files loaded from an existing
        /// script.
        /// </summary>
        private const int MaxFileCount = 9; // 最大文件数量限制

        /// <summary>
        /// Stays false unless ConfirmButton_Click passes validation; the close and cancel paths set
        /// it to false explicitly.
        /// </summary>
        public bool IsConfirmed { get; private set; }
        public string CategoryName { get; private set; }
        public string ScriptCategory { get; private set; }
        public string ScriptTitle { get; private set; }
        public string ScriptContent { get; private set; }
        /// <summary>
        /// Created empty in the constructor and rebuilt on each successful script confirm: the text
        /// item first, if any, then one item per attached file in list order.
        /// </summary>
        public List<ScriptContentItem> ScriptContents { get; private set; }
        public List<string> AttachedFiles { get; private set; }
        /// <summary>
        /// Seeds the category selection in SetupScriptDialog and is reset to the combo box's
        /// selected item on script confirm.
        /// </summary>
        public string SelectedCategory { get; set; }

        /// <summary>
        /// 根据表情索引获取对应的表情代码
        /// </summary>
        private static string GetEmojiCodeByIndex(int emojiIndex)
        {
            // 从EmojiTextConverter获取映射关系
            var mapField = typeof(EmojiTextConverter).GetField("EmojiCodeToIndexMap",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            // Reads the converter's non-public static map by reflection. If the field is missing,
            // renamed or not a Dictionary<string, int>, the method falls through to the generated
            // code.
            if (mapField != null)
            {
                var map = mapField.GetValue(null) as Dictionary<string, int>;
                if (map != null)
                {
                    // 反向查找：根据索引找到对应的代码
                    foreach (var kvp in map)
                    {
                        // The map goes from code to index, so this is a linear reverse search. If
                        // two codes share an index, whichever the dictionary enumerates first
                        // wins. With no match, index 7 gives "[emoji7]".
                        if (kvp.Value == emojiIndex)
                        {
                            return kvp.Key;
                        }
                    }
                }
            }

            // 如果找不到映射，返回默认格式
            return $"[emoji{emojiIndex}]";
        }

        private EmojiPopup _emojiPopup;

        public UnifiedDialog(UnifiedDialogType dialogType, string originalName = "", 
                           ScriptItem originalScript = null, List<string> availableCategories = null, 
                           string selectedCategory = null, Func<string, bool> addCategoryCallback = null)
        {
            // Must run first so the named XAML elements exist before InitializeDialog and the
            // event hookups touch them.
            InitializeComponent();

            _dialogType = dialogType;
            _originalName = originalName;
            _originalScript = originalScript;
            // A null list becomes an empty one, so later Contains, Count and Add calls never see
            // null.
            _availableCategories = availableCategories ?? new List<string>();
            _selectedFiles = new List<string>();
            _addCategoryCallback = addCategoryCallback;
            ScriptContents = new List<ScriptContentItem>();
            SelectedCategory = selectedCategory;

            // Runs before Loaded fires. SetupScriptDialog therefore calls SaveCaret itself,
            // because the caret handlers below are not attached yet.
            InitializeDialog();

            // 绑定键盘事件
            this.KeyDown += UnifiedDialog_KeyDown;

            // 绑定拖拽事件
            this.AllowDrop = true;
            // Files dropped anywhere on the control go to UnifiedDialog_Drop and share the
            // nine-file limit with the file picker.
            this.Drop += UnifiedDialog_Drop;
            this.DragEnter += UnifiedDialog_DragEnter;
            this.DragOver += UnifiedDialog_DragOver;
            // 订阅失焦事件以缓存光标
            this.Loaded += (s, e) =>
            {
                // The handlers are attached on Loaded, not in the constructor. LostFocus caches
                // the caret before a click on the emoji button or popup moves focus away, and
                // SelectionChanged keeps the cache current only while the box itself has focus.
                if (ContentRichTextBox != null)
                {
                    ContentRichTextBox.LostFocus += (sender, args) => SaveCaret();
                    ContentRichTextBox.SelectionChanged += (sender, args) =>
                    {
                        if (ContentRichTextBox.IsFocused)
                            SaveCaret();
                    };
                    SetupCustomCopyHandling();
                }
            };
            // 对话框卸载时关闭表情弹窗并取消订阅，弹窗不再持有对话框
            this.Unloaded += (s, e) =>
            {
                if (_emojiPopup != null)
                {
                    _emojiPopup.EmojiSelected -= OnEmojiSelected;
                    _emojiPopup.Close();
                    _emojiPopup = null;
                }
            };
        }

        /// <summary>
        /// Replaces the box's default context menu with Copy, Cut and Paste items. It also
        /// intercepts Ctrl+C and Ctrl+X so that both the keyboard and the menu go through the
        /// emoji-aware serializer.
        /// </summary>
        private void SetupCustomCopyHandling()
        {
            // 为ContentRichTextBox添加自定义复制处理
            ContentRichTextBox.PreviewKeyDown += ContentRichTextBox_PreviewKeyDown;

            // 创建无框上下文菜单
            var contextMenu = new ContextMenu();

            // 设置上下文菜单的无框样式
            contextMenu.FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            contextMenu.FontSize = 14;
            contextMenu.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            contextMenu.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204));
            contextMenu.BorderThickness = new System.Windows.Thickness(1);
            contextMenu.Padding = new System.Windows.Thickness(0);

            var copyMenuItem = new MenuItem
            {
                Header = "复制",
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize = 14,
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Margin = new System.Windows.Thickness(0)
            };
            copyMenuItem.Click += CopyMenuItem_Click;
            contextMenu.Items.Add(copyMenuItem);

            var cutMenuItem = new MenuItem
            {
                Header = "剪切",
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize = 14,
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Margin = new System.Windows.Thickness(0)
            };
            cutMenuItem.Click += CutMenuItem_Click;
            contextMenu.Items.Add(cutMenuItem);

            var pasteMenuItem = new MenuItem
            {
                Header = "粘贴",
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize = 14,
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Margin = new System.Windows.Thickness(0)
            };
            pasteMenuItem.Click += PasteMenuItem_Click;
            contextMenu.Items.Add(pasteMenuItem);

            ContentRichTextBox.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Only Ctrl+C and Ctrl+X are taken over; marking them handled stops the RichTextBox's
        /// built-in copy and cut. Ctrl+V is not intercepted, so keyboard paste keeps the default
        /// behaviour.
        /// </summary>
        private void ContentRichTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                CopyRichTextBoxContent();
            }
            else if (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                CutRichTextBoxContent();
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyRichTextBoxContent();
        }

        private void CutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CutRichTextBoxContent();
        }

        private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the built-in paste, so pasted text stays as plain Runs; an emoji code in
                // the clipboard is not turned back into an image here.
                ContentRichTextBox.Paste();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Copies the selection, or the whole content when nothing is selected, as plain text with
        /// each emoji written as its code. Any exception, including clipboard failures, is
        /// swallowed, and nothing is copied when the serialized text is empty.
        /// </summary>
        private void CopyRichTextBoxContent()
        {
            try
            {
                // 获取选中的内容，如果没有选中则复制全部
                var selection = ContentRichTextBox.Selection;
                // An empty selection here means just a caret, so the whole serialized document
                // goes to the clipboard.
                if (selection.IsEmpty)
                {
                    // 没有选中内容，复制全部
                    var allContent = GetRichTextBoxContent();
                    if (!string.IsNullOrEmpty(allContent))
                    {
                        Clipboard.SetText(allContent);
                    }
                }
                else
                {
                    // 复制选中内容
                    var selectedContent = GetSelectedRichTextBoxContent(selection);
                    if (!string.IsNullOrEmpty(selectedContent))
                    {
                        Clipboard.SetText(selectedContent);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Mirrors CopyRichTextBoxContent: with a selection only the selection is cut, and without
        /// one the entire content is cut and cleared.
        /// </summary>
        private void CutRichTextBoxContent()
        {
            try
            {
                var selection = ContentRichTextBox.Selection;
                if (!selection.IsEmpty)
                {
                    // 有选中内容，剪切选中部分
                    var selectedContent = GetSelectedRichTextBoxContent(selection);
                    if (!string.IsNullOrEmpty(selectedContent))
                    {
                        Clipboard.SetText(selectedContent);
                        // Assigning empty text deletes the selected range, including any emoji
                        // InlineUIContainers inside it.
                        selection.Text = ""; // 删除选中内容
                    }
                }
                else
                {
                    // 没有选中内容，剪切全部
                    var allContent = GetRichTextBoxContent();
                    if (!string.IsNullOrEmpty(allContent))
                    {
                        Clipboard.SetText(allContent);
                        // After clearing, one empty Paragraph is added back, so the document again
                        // has a place for the caret and later inserts.
                        ContentRichTextBox.Document.Blocks.Clear();
                        ContentRichTextBox.Document.Blocks.Add(new Paragraph());
                    }
                }
            }
            catch (Exception ex)
            {
                // 如果自定义剪切失败，回退到默认行为
                try
                {
                    // Reached only if the custom path throws. The built-in Cut copies the box's
                    // own clipboard format, not emoji codes.
                    ContentRichTextBox.Cut();
                }
                catch { }
            }
        }

        /// <summary>
        /// Walks top-level Paragraphs and their direct Inlines, keeping only those that overlap the
        /// selection. A Run contributes just its selected slice, while an emoji image contributes
        /// its whole code if its container overlaps at all.
        /// </summary>
        private string GetSelectedRichTextBoxContent(TextSelection selection)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                var selectionStart = selection.Start;
                var selectionEnd = selection.End;

                foreach (Block block in ContentRichTextBox.Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        foreach (Inline inline in paragraph.Inlines)
                        {
                            // The overlap test keeps an inline when it ends after the selection
                            // starts and starts before the selection ends. An inline that only
                            // touches a selection edge is skipped.
                            var inlineStart = inline.ContentStart;
                            var inlineEnd = inline.ContentEnd;

                            // 只处理与选区相交的元素
                            if (inlineEnd.CompareTo(selectionStart) > 0 && inlineStart.CompareTo(selectionEnd) < 0)
                            {
                                if (inline is Run)
                                {
                                    // 截取文本中被选中的部分
                                    var rangeStart = inlineStart.CompareTo(selectionStart) > 0 ? inlineStart : selectionStart;
                                    // Clamps the Run to the selection. With Run "hello" and a
                                    // selection starting after "he", the range is "llo", or less
                                    // if the selection ends inside the Run.
                                    var rangeEnd = inlineEnd.CompareTo(selectionEnd) < 0 ? inlineEnd : selectionEnd;
                                    if (rangeStart.CompareTo(rangeEnd) < 0)
                                    {
                                        var range = new TextRange(rangeStart, rangeEnd);
                                        sb.Append(range.Text);
                                    }
                                }
                                else if (inline is InlineUIContainer uiContainer && uiContainer.Child is System.Windows.Controls.Image image)
                                {
                                    // 表情图片转换为表情代码
                                    if (image.Source is BitmapImage bitmapImage &&
                                        int.TryParse(System.IO.Path.GetFileNameWithoutExtension(bitmapImage.UriSource.LocalPath), out int emojiIndex))
                                    {
                                        // An emoji image is recognised only when its BitmapImage
                                        // file name is a number. For a file named 12.png, the code
                                        // is looked up for index 12.
                                        var emojiCode = GetEmojiCodeByIndex(emojiIndex);
                                        if (!string.IsNullOrEmpty(emojiCode))
                                        {
                                            sb.Append(emojiCode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Fallback when anything throws. TextRange.Text keeps the text but leaves out the
                // emoji images.
                return selection.Text;
            }
        }

        /// <summary>
        /// Maps each mode to its setup routine. The category and delete modes reuse the simple
        /// prompt panel, while the two script modes show the editor.
        /// </summary>
        private void InitializeDialog()
        {
            switch (_dialogType)
            {
                case UnifiedDialogType.AddCategory:
                    SetupCategoryDialog("新增分类", "请输入新分类名称：", "");
                    break;

                case UnifiedDialogType.RenameCategory:
                    SetupCategoryDialog("重命名分类", "请输入新的分类名称：", _originalName);
                    break;

                case UnifiedDialogType.DeleteCategory:
                    SetupDeleteDialog("删除分类", $"确定要删除分类 '{_originalName}' 吗？\n此操作将同时删除该分类下的所有话术项，且无法撤销。");
                    break;

                case UnifiedDialogType.AddScript:
                    SetupScriptDialog("新增话术");
                    break;

                case UnifiedDialogType.EditScript:
                    SetupScriptDialog("修改话术", _originalScript);
                    break;

                case UnifiedDialogType.DeleteScript:
                    SetupDeleteDialog("删除话术", FormatScriptDeleteMessage(_originalScript));
                    break;
            }
        }

        private void SetupCategoryDialog(string title, string prompt, string defaultValue)
        {
            TitleText.Text = title;
            PromptText.Text = prompt;
            InputTextBox.Text = defaultValue;
            
            SimpleInputPanel.Visibility = Visibility.Visible;
            ScriptEditPanel.Visibility = Visibility.Collapsed;
            
            // 设置焦点到输入框
            if (!string.IsNullOrEmpty(defaultValue))
            {
                // Puts the caret after the existing name so typing appends to it, not before it.
                InputTextBox.CaretIndex = InputTextBox.Text.Length;
            }
            InputTextBox.Focus();
        }

        private void SetupDeleteDialog(string title, string message)
        {
            TitleText.Text = title;
            PromptText.Text = message;
            
            SimpleInputPanel.Visibility = Visibility.Visible;
            ScriptEditPanel.Visibility = Visibility.Collapsed;
            // Delete dialogs show only the message; ConfirmButton_Click never reads InputTextBox
            // for them.
            InputTextBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the confirmation text for a script delete. Each non-empty content item is listed
        /// on its own line: a text preview, or a type label with the file name.
        /// </summary>
        private string FormatScriptDeleteMessage(ScriptItem scriptItem)
        {
            if (scriptItem == null)
                return "确定要删除这个话术吗？\n此操作无法撤销。";

            var message = "确定要删除以下话术吗？\n\n";

            // With no Contents, the script is identified by its title instead. If Contents exist
            // but every Content is empty, only the header and the warning remain.
            if (scriptItem.Contents != null && scriptItem.Contents.Count > 0)
            {
                foreach (var content in scriptItem.Contents)
                {
                    if (content.Type == "text" && !string.IsNullOrEmpty(content.Content))
                    {
                        // 显示文本内容的前50个字符
                        var textPreview = content.Content.Length > 50 ?
                            content.Content.Substring(0, 50) + "..." : content.Content;
                        // A 60-character text shows its first 50 characters followed by "...".
                        // Text of 50 characters or fewer is shown whole.
                        message += $"文本：{textPreview}\n";
                    }
                    else if (content.Type != "text" && !string.IsNullOrEmpty(content.Content))
                    {
                        // 显示文件名
                        var fileName = System.IO.Path.GetFileName(content.Content);
                        // The label comes from the stored Type string, not the file extension. Any
                        // type besides image, video and audio gets the generic file label.
                        var fileType = content.Type == "image" ? "图片" :
                                      content.Type == "video" ? "视频" :
                                      content.Type == "audio" ? "音频" : "文件";
                        message += $"{fileType}：{fileName}\n";
                    }
                }
            }
            else
            {
                // 兜底显示标题
                message += $"标题：{scriptItem.Title ?? "无标题"}\n";
            }

            // The same closing warning is appended in every case after the header.
            message += "\n此操作无法撤销。";
            return message;
        }

        /// <summary>
        /// Shows the editor panel and fills the category list. In edit mode it also loads the
        /// script's title, text and attachments, then picks the initial category, and finally puts
        /// the content caret at the end and caches it.
        /// </summary>
        private void SetupScriptDialog(string title, ScriptItem originalScript = null)
        {
            TitleText.Text = title;
            
            SimpleInputPanel.Visibility = Visibility.Collapsed;
            ScriptEditPanel.Visibility = Visibility.Visible;

            // 设置分类下拉框
            CategoryComboBox.ItemsSource = _availableCategories;

            // Edit mode is chosen by passing a script. AddScript passes none, so it skips loading
            // and uses the category fallback chain in the else branch.
            if (originalScript != null)
            {
                // 编辑模式
                TitleTextBox.Text = originalScript.Title ?? "";
                
                // 从Contents中获取文本内容和文件
                if (originalScript.Contents != null && originalScript.Contents.Count > 0)
                {
                    // Only the first text item is loaded into the editor; on confirm, the text is
                    // saved back as a single item.
                    var textContent = originalScript.Contents.FirstOrDefault(c => c.Type == "text");
                    if (textContent != null)
                    {
                        SetRichTextBoxContent(textContent.Content ?? "");
                    }
                    
                    // 获取附件文件
                    var files = originalScript.Contents.Where(c => c.Type != "text").ToList();
                    // Every non-text item with a path becomes an attachment in its stored order.
                    // This path does not check for duplicates or the nine-file limit.
                    foreach (var file in files)
                    {
                        if (!string.IsNullOrEmpty(file.Content))
                        {
                            _selectedFiles.Add(file.Content);
                        }
                    }
                    // Builds the attachment tiles now so that they are visible when the dialog
                    // opens.
                    UpdateFileList();
                }

                // 优先使用传入的 SelectedCategory，否则使用第一个可用分类
                if (!string.IsNullOrEmpty(SelectedCategory) && _availableCategories.Contains(SelectedCategory))
                {
                    CategoryComboBox.SelectedItem = SelectedCategory;
                }
                else if (_availableCategories.Count > 0)
                {
                    // Falls back to the first category and writes it back to SelectedCategory, so
                    // the property matches what the combo box shows.
                    CategoryComboBox.SelectedIndex = 0;
                    SelectedCategory = _availableCategories[0];
                }
            }
            else
            {
                // 新增模式 - 优先使用传入的 SelectedCategory，否则使用 _originalName
                if (!string.IsNullOrEmpty(SelectedCategory) && _availableCategories.Contains(SelectedCategory))
                {
                    // In add mode the order is: SelectedCategory if it is in the list, then
                    // _originalName if it is in the list, then the first category.
                    // SelectedCategory is not updated by the fallbacks here.
                    CategoryComboBox.SelectedItem = SelectedCategory;
                }
                else if (!string.IsNullOrEmpty(_originalName) && _availableCategories.Contains(_originalName))
                {
                    CategoryComboBox.SelectedItem = _originalName;
                }
                else if (_availableCategories.Count > 0)
                {
                    CategoryComboBox.SelectedIndex = 0;
                }
            }

            // 设置标题文本框光标位置
            if (!string.IsNullOrEmpty(TitleTextBox.Text))
            {
                // Puts the caret after any loaded title so typing appends to it.
                TitleTextBox.CaretIndex = TitleTextBox.Text.Length;
            }

            // 设置内容文本框光标到末尾
            ContentRichTextBox.CaretPosition = ContentRichTextBox.Document.ContentEnd;
            
            // 缓存偏移量
            SaveCaret();

            // 设置焦点到标题输入框
            TitleTextBox.Focus();
        }

        /// <summary>
        /// Escape anywhere inside the control closes it the same way as Cancel.
        /// </summary>
        private void UnifiedDialog_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelButton_Click(null, null);
            }
        }

        /// <summary>
        /// Close and Cancel behave the same way. If the control sits in an OwnedDialogWindow, the
        /// result goes to CloseWithResult; otherwise the DialogHost close command is executed with
        /// no parameter and no explicit target.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            if (Window.GetWindow(this) is OwnedDialogWindow ownedDialog)
            {
                ownedDialog.CloseWithResult(IsConfirmed);
            }
            else
            {
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            if (Window.GetWindow(this) is OwnedDialogWindow ownedDialog)
            {
                ownedDialog.CloseWithResult(IsConfirmed);
            }
            else
            {
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Delete confirmations skip validation. CategoryName is set to _originalName for both
            // delete modes, including script deletes.
            if (IsDeleteOperation())
            {
                IsConfirmed = true;
                CategoryName = _originalName;
                if (Window.GetWindow(this) is OwnedDialogWindow ownedDialog)
                {
                    ownedDialog.CloseWithResult(IsConfirmed);
                }
                else
                {
                    DialogHost.CloseDialogCommand.Execute(null, null);
                }
                return;
            }

            if (IsCategoryOperation())
            {
                if (ValidateCategoryInput())
                {
                    IsConfirmed = true;
                    // The saved name is trimmed, matching the trimmed value ValidateCategoryInput
                    // checked.
                    CategoryName = InputTextBox.Text.Trim();
                    if (Window.GetWindow(this) is OwnedDialogWindow ownedDialog)
                    {
                        ownedDialog.CloseWithResult(IsConfirmed);
                    }
                    else
                    {
                        DialogHost.CloseDialogCommand.Execute(null, null);
                    }
                }
            }
            else if (IsScriptOperation())
            {
                if (ValidateScriptInput())
                {
                    IsConfirmed = true;
                    // The results are taken after validation, so the category, title and content
                    // are known to be non-empty here. The content is serialized again, with emoji
                    // images written as their codes.
                    ScriptCategory = CategoryComboBox.SelectedItem?.ToString() ?? "";
                    ScriptTitle = TitleTextBox.Text.Trim();
                    ScriptContent = GetRichTextBoxContent()?.Trim() ?? "";
                    // A copy of the list, so later edits to _selectedFiles do not change
                    // AttachedFiles.
                    AttachedFiles = _selectedFiles?.ToList() ?? new List<string>();

                    // 确保SelectedCategory与实际选择的分类一致
                    SelectedCategory = CategoryComboBox.SelectedItem?.ToString();

                    // 准备内容列表
                    ScriptContents.Clear();
                    // The text item comes first, then the files, so ScriptContents mirrors what
                    // SetupScriptDialog reads back in edit mode.
                    if (!string.IsNullOrEmpty(ScriptContent))
                    {
                        ScriptContents.Add(new ScriptContentItem
                        {
                            Type = "text",
                            Content = ScriptContent
                        });
                    }

                    // Each file's stored Type comes from its extension via GetFileType.
                    // "photo.PNG" is stored as "image", "notes.xyz" as "file".
                    foreach (var filePath in _selectedFiles)
                    {
                        var fileType = GetFileType(filePath);
                        ScriptContents.Add(new ScriptContentItem
                        {
                            Type = fileType,
                            Content = filePath
                        });
                    }

                    if (Window.GetWindow(this) is OwnedDialogWindow ownedDialog)
                    {
                        ownedDialog.CloseWithResult(IsConfirmed);
                    }
                    else
                    {
                        DialogHost.CloseDialogCommand.Execute(null, null);
                    }
                }
            }
        }

        private async void AddCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // 创建新增分类对话框（遮罩覆盖）
            var categoryDialog = new CategoryDialog(CategoryDialogType.Add, "");
            // Waits for the nested category dialog to close before reading its result. The handler
            // is async void, so the editor stays responsive while the nested dialog is open.
            await OverlayWindow.ShowOwnedContentDialogAsync(categoryDialog);

            if (categoryDialog.IsConfirmed)
            {
                string newCategoryName = categoryDialog.CategoryName;
                if (!string.IsNullOrEmpty(newCategoryName))
                {
                    // 通过回调添加话术分类
                    bool apiSuccess = false;
                    // The callback is called synchronously. A false return leaves the local list
                    // and combo box untouched.
                    if (_addCategoryCallback != null)
                    {
                        apiSuccess = _addCategoryCallback(newCategoryName);
                    }

                    // 只有在回调成功时才添加到本地列表
                    if (apiSuccess || _addCategoryCallback == null)
                    {
                        // A name that already exists is neither added nor selected. For a new
                        // name, ItemsSource is cleared and set again because a plain List<string>
                        // raises no change notifications, and this forces the combo box to show
                        // the new item.
                        if (!_availableCategories.Contains(newCategoryName))
                        {
                            _availableCategories.Add(newCategoryName);
                            CategoryComboBox.ItemsSource = null;
                            CategoryComboBox.ItemsSource = _availableCategories;
                            CategoryComboBox.SelectedItem = newCategoryName;
                        }
                    }
                }
            }
        }

        private void AddFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to open the picker when the list is already full, and leaves the error text
            // visible until a later validation passes.
            if (_selectedFiles.Count >= MaxFileCount)
            {
                ShowError($"最多只能添加{MaxFileCount}个文件");
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Title = "选择文件",
                Filter = "所有支持的文件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.mpg;*.mp4;*.rmvb;*.ts;*.mov;*.mxf;*.wmv;*.flv;*.mpeg;*.mkv;*.avi;*.mp3;*.wav;*.wma;*.amr;*.doc;*.docx;*.pdf;*.txt;*.zip;*.rar|图片文件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|视频文件|*.mpg;*.mp4;*.rmvb;*.ts;*.mov;*.mxf;*.wmv;*.flv;*.mpeg;*.mkv;*.avi|音频文件|*.mp3;*.wav;*.wma;*.amr|文档文件|*.doc;*.docx;*.pdf;*.txt|压缩文件|*.zip;*.rar|所有文件|*.*",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // 限制总数不超过9个
                var remainingSlots = MaxFileCount - _selectedFiles.Count;
                // The cap is applied before duplicate checks, so picked files that are already
                // attached still use up slots. With 7 attached and 4 picked, only the first 2
                // picked are considered.
                var filesToAdd = openFileDialog.FileNames.Take(remainingSlots).ToList();

                foreach (var file in filesToAdd)
                {
                    if (!_selectedFiles.Contains(file))
                    {
                        _selectedFiles.Add(file);
                    }
                }

                // Compares the number picked with the free slots. In the 7-attached, 4-picked case
                // the message says 2 files were kept.
                if (openFileDialog.FileNames.Length > remainingSlots)
                {
                    ShowError($"只能添加{remainingSlots}个文件，已自动选择前{remainingSlots}个");
                }

                UpdateFileList();
            }
        }

        /// <summary>
        /// Toggles the popup: a second click hides a visible popup instead of reopening it.
        /// </summary>
        private void EmojiButton_Click(object sender, RoutedEventArgs e)
        {
            // 如果弹窗已经显示，则隐藏它（实现切换功能）
            if (_emojiPopup != null && _emojiPopup.IsVisible)
            {
                _emojiPopup.Hide();
            }
            else
            {
                ShowEmojiPopup();
            }
        }

        private void ShowEmojiPopup()
        {
            // The popup is created once and reused. Subscribing only at creation keeps
            // OnEmojiSelected from being attached more than once.
            if (_emojiPopup == null)
            {
                _emojiPopup = new EmojiPopup(Application.Current.MainWindow);
                _emojiPopup.EmojiSelected += OnEmojiSelected;
            }

            // 计算弹出位置（在表情按钮上方）
            var buttonPosition = this.EmojiButton.PointToScreen(new System.Windows.Point(0, 0));
            double popupX = buttonPosition.X;
            // Places the popup's top-left so that it sits above the button with a 5-unit gap. For
            // a button whose top is at screen y 600 and a popup 300 high, the popup y is 295.
            double popupY = buttonPosition.Y - _emojiPopup.Height - 5;

            _emojiPopup.ShowAt(popupX, popupY);
        }

        private void OnEmojiSelected(int emojiIndex)
        {
            // 直接插入图片到富文本框中
            string code = GetEmojiCodeByIndex(emojiIndex);
            // The code is computed before the try so both the missing-file branch and the catch
            // can insert it as text. The insert point comes from the cached offset, because the
            // box lost focus when the popup was used.
            try
            {
                // 恢复到缓存的光标位置
                var insertPosition = RestoreCaret();

                // 构建表情图片路径
                var emojiPath = Path.Combine(AppDataPathManager.ResourcesDirectory, "emface", $"{emojiIndex}.png");
                // Emoji images come from files named by index under the resources "emface" folder.
                // GetRichTextBoxContent relies on that numeric file name to turn the image back
                // into its code.
                if (File.Exists(emojiPath))
                {
                    // 插入图片
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(emojiPath);
                    // OnLoad reads the file fully during EndInit, and Freeze makes the bitmap
                    // immutable before it is placed in the document.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();

                    var image = new Image
                    {
                        Source = bitmapImage,
                        Width = 18,
                        Height = 18,
                        Margin = new Thickness(1, 0, 1, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // This constructor overload places the container at insertPosition. The caret
                    // is then moved past the image and cached, so several emojis picked in a row
                    // are inserted one after another.
                    var uiContainer = new InlineUIContainer(image, insertPosition);

                    // 设置光标在图片后面，并缓存
                    ContentRichTextBox.CaretPosition = uiContainer.ElementEnd;
                    SaveCaret();
                }
                else
                {
                    // 如果图片不存在，插入表情代码文本
                    insertPosition.InsertTextInRun(code);
                    // Moves the caret past the inserted code. Each text character is one symbol,
                    // so an 8-character code moves it 8 positions forward; if that runs past the
                    // document, ContentEnd is used.
                    var newCaretPosition = insertPosition.GetPositionAtOffset(code.Length, LogicalDirection.Forward)
                        ?? ContentRichTextBox.Document.ContentEnd;
                    ContentRichTextBox.CaretPosition = newCaretPosition;
                    SaveCaret();
                }
            }
            catch
            {
                // 如果插入失败，尝试在内容末尾插入文本
                var endPointer = ContentRichTextBox.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                // Also covers a null insert position from RestoreCaret. The code is appended as
                // text at the end of the content, and the caret is placed at the end.
                endPointer?.InsertTextInRun(code);
                ContentRichTextBox.CaretPosition = ContentRichTextBox.Document.ContentEnd;
                SaveCaret();
            }

            // Focus goes back to the editor after every path, so typing continues where the emoji
            // was inserted.
            ContentRichTextBox.Focus();
        }

        private void UpdateFileList()
        {
            // Rebuilds every tile from _selectedFiles on each call, so the display always matches
            // the list after adds and removals.
            FileListPanel.Children.Clear();

            if (_selectedFiles.Count == 0)
            {
                FileListBorder.Visibility = Visibility.Collapsed;
                return;
            }

            FileListBorder.Visibility = Visibility.Visible;

            foreach (var filePath in _selectedFiles)
            {
                var fileItem = CreateFileItem(filePath);
                FileListPanel.Children.Add(fileItem);
            }
        }

        private System.Windows.Controls.Border CreateFileItem(string filePath)
        {
            // Each tile is an 80-wide column: an 80×80 bordered box with a thumbnail or type icon
            // and a corner delete button, followed by a trimmed file name with the full name in
            // its tooltip.
            var itemPanel = new StackPanel
            {
                Width = 80,
                Margin = new Thickness(5)
            };

            var border = new System.Windows.Controls.Border
            {
                Width = 80,
                Height = 80,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
            };

            var grid = new Grid();
            border.Child = grid;

            // 添加文件图标或缩略图
            var fileType = GetFileType(filePath);
            // A thumbnail is shown only for image-type files that still exist on disk. If the
            // bitmap cannot be created, the catch shows the image icon instead.
            if (fileType == "image" && System.IO.File.Exists(filePath))
            {
                try
                {
                    // OnLoad reads the file fully during EndInit, so the file is not kept open.
                    var thumbnail = new BitmapImage();
                    thumbnail.BeginInit();
                    thumbnail.UriSource = new Uri(filePath);
                    thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                    thumbnail.EndInit();
                    var image = new System.Windows.Controls.Image
                    {
                        Source = thumbnail,
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    };
                    grid.Children.Add(image);
                }
                catch
                {
                    AddFileIcon(grid, fileType);
                }
            }
            else
            {
                AddFileIcon(grid, fileType);
            }

            // 添加删除按钮
            var deleteVectorImage = new SharpVectors.Converters.SvgViewbox
            {
                Source = new Uri("pack://application:,,,/Resources/UI/DeleteFileButton.svg"),
                Width = 18,
                Height = 18
            };

            // The negative top and right margins push the button slightly past the box's corner.
            // Its Style is then cleared so that no app-wide button style changes its size or
            // background.
            var deleteButton = new System.Windows.Controls.Button
            {
                Width = 22,
                Height = 22,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, -3, -3, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Content = deleteVectorImage,
                Padding = new Thickness(2),
                Tag = filePath,
                ToolTip = "删除文件"
            };

            // 清除按钮的样式，避免继承外部样式
            deleteButton.Style = null;

            deleteButton.Click += (s, e) =>
            {
                // The path is read back from Tag. Removing it from the list and rebuilding all
                // tiles is how a deletion reaches both the display and the files saved on confirm.
                var path = ((System.Windows.Controls.Button)s).Tag.ToString();
                _selectedFiles.Remove(path);
                UpdateFileList();
            };

            grid.Children.Add(deleteButton);

            itemPanel.Children.Add(border);

            // 添加文件名标签
            var fileName = System.IO.Path.GetFileName(filePath);
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = fileName,
                FontSize = 10,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
                Width = 80,
                MaxHeight = 20,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 102, 102)),
                ToolTip = fileName
            };

            itemPanel.Children.Add(textBlock);

            // The tile is wrapped in a plain Border because CreateFileItem's declared return type
            // is Border.
            return new System.Windows.Controls.Border { Child = itemPanel };
        }

        private void AddFileIcon(Grid parent, string fileType)
        {
            // 根据文件类型选择SVG图标
            var iconPath = GetSvgIconPath(fileType);

            // Icons are SVG resources from the application package, sized 40×40 and centred in the
            // tile.
            var vectorImage = new SharpVectors.Converters.SvgViewbox
            {
                Source = new Uri(iconPath, UriKind.Absolute),
                Width = 40,
                Height = 40,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            parent.Children.Add(vectorImage);
        }

        private string GetSvgIconPath(string fileType)
        {
            // 根据文件类型返回对应的SVG图标路径
            string iconName = fileType switch
            {
                "image" => "IconImage.svg",
                "video" => "IconVideo.svg",
                "audio" => "IconMusic.svg",
                _ => "IconFile.svg"
            };

            // Types other than image, video and audio, including "file", use the generic icon.
            return $"pack://application:,,,/Resources/UI/{iconName}";
        }

        private string GetFileType(string filePath)
        {
            // Matching is case-insensitive through ToLower. A path without an extension gives an
            // empty string, which falls to "file".
            var extension = System.IO.Path.GetExtension(filePath)?.ToLower();

            return extension switch
            {
                ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "image",
                ".mpg" or ".mp4" or ".wmv" or ".mov" or ".mxf" or ".flv" or ".mkv" or ".avi" or ".rmvb" or ".mpeg" or ".ts" => "video",
                ".mp3" or ".wma" or ".wav" or ".amr" => "audio",
                _ => "file"
            };
        }

        private bool ValidateCategoryInput()
        {
            // Checks run in order and only the first failure is shown. Length counts UTF-16 code
            // units, so a 50-character limit may allow fewer visible characters when surrogate
            // pairs are used.
            var input = InputTextBox.Text?.Trim();
            
            if (string.IsNullOrEmpty(input))
            {
                ShowError("分类名称不能为空");
                return false;
            }

            if (input.Length > 50)
            {
                ShowError("分类名称不能超过50个字符");
                return false;
            }

            // Compares the trimmed input with the original name as passed in. Renaming to the same
            // name with only changed case passes, because the comparison is ordinal.
            if (_dialogType == UnifiedDialogType.RenameCategory && input == _originalName)
            {
                ShowError("新名称与原名称相同");
                return false;
            }

            HideError();
            return true;
        }

        private bool ValidateScriptInput()
        {
            // Checks run in this order: category, title, title length, content, content length.
            // Only the first failure is reported.
            var category = CategoryComboBox.SelectedItem?.ToString();
            var title = TitleTextBox.Text?.Trim();
            // Content is measured after serialization, so each emoji counts as the full length of
            // its code, not as one character.
            var content = GetRichTextBoxContent()?.Trim();

            if (string.IsNullOrEmpty(category))
            {
                ShowError("请选择分类");
                return false;
            }

            if (string.IsNullOrEmpty(title))
            {
                ShowError("话术标题不能为空");
                return false;
            }

            // Titles are capped at 20 characters after trimming.
            if (title.Length > 20)
            {
                ShowError("话术标题不能超过20个字符");
                return false;
            }

            // Text is required even when files are attached; a script made only of attachments
            // does not pass.
            if (string.IsNullOrEmpty(content))
            {
                ShowError("话术文本内容不能为空");
                return false;
            }
            else if (content.Length > 2048)
            {
                ShowError("话术内容不能超过2048个字符");
                return false;
            }

            HideError();
            return true;
        }

        /// <summary>
        /// Together these three helpers split the six modes into three disjoint groups;
        /// ConfirmButton_Click tests them in the order delete, category, script.
        /// </summary>
        private bool IsDeleteOperation()
        {
            return _dialogType == UnifiedDialogType.DeleteCategory || _dialogType == UnifiedDialogType.DeleteScript;
        }

        private bool IsCategoryOperation()
        {
            return _dialogType == UnifiedDialogType.AddCategory || _dialogType == UnifiedDialogType.RenameCategory;
        }

        private bool IsScriptOperation()
        {
            return _dialogType == UnifiedDialogType.AddScript || _dialogType == UnifiedDialogType.EditScript;
        }

        /// <summary>
        /// Errors stay visible until HideError runs, and only a passing validation calls it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Collapsed, not hidden, so the error row takes no space while empty.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 将包含表情代码的文本转换为富文本格式
        /// </summary>
        private void SetRichTextBoxContent(string content)
        {
            // Replaces the whole document with one Paragraph. The stored text is parsed by
            // EmojiTextConverter, and its Runs and images are copied in as new elements.
            try
            {
                // 清空现有内容
                ContentRichTextBox.Document.Blocks.Clear();

                // 创建新段落
                var paragraph = new Paragraph();

                if (!string.IsNullOrEmpty(content))
                {
                    // 使用表情转换器来解析表情代码
                    var emojiConverter = new MulWeChat.Presentation.Converters.EmojiTextConverter();
                    // The converter is used directly as a value converter, and its output is read
                    // only when it is a TextBlock; any other result falls back to one plain Run.
                    var textBlock = emojiConverter.Convert(content, typeof(object), null, null) as TextBlock;

                    if (textBlock != null)
                    {
                        // 将转换后的Inline元素添加到段落中
                        foreach (var inline in textBlock.Inlines.ToList())
                        {
                            // Runs and images are rebuilt rather than moved, so the new elements
                            // are placed into this paragraph and not taken out of the converter's
                            // TextBlock. ToList snapshots the source Inlines before the loop.
                            if (inline is Run run)
                            {
                                // 文本Run，每个换行符成为一个 LineBreak
                                var lines = run.Text.Split('\n');
                                for (int i = 0; i < lines.Length; i++)
                                {
                                    if (i > 0)
                                    {
                                        paragraph.Inlines.Add(new LineBreak());
                                    }
                                    paragraph.Inlines.Add(new Run(lines[i]));
                                }
                            }
                            else if (inline is InlineUIContainer container && container.Child is Image image)
                            {
                                // 表情图片
                                var newImage = new Image
                                {
                                    Source = image.Source,
                                    Width = image.Width,
                                    Height = image.Height,
                                    VerticalAlignment = image.VerticalAlignment
                                };
                                // The copied image keeps the same Source. It is recognised as an
                                // emoji again only if that source is a BitmapImage with a numeric
                                // file name.
                                paragraph.Inlines.Add(new InlineUIContainer(newImage));
                            }
                            else
                            {
                                // 其他类型的Inline，直接添加
                                paragraph.Inlines.Add(inline);
                            }
                        }
                    }
                    else
                    {
                        // 转换失败，按原文本处理
                        paragraph.Inlines.Add(new Run(content));
                    }
                }

                // 添加段落到文档
                ContentRichTextBox.Document.Blocks.Add(paragraph);
            }
            catch (Exception ex)
            {
                // 发生错误时，清空并使用纯文本
                ContentRichTextBox.Document.Blocks.Clear();
                // Any failure leaves the raw stored text, emoji codes included, as a single Run.
                var paragraph = new Paragraph(new Run(content ?? ""));
                ContentRichTextBox.Document.Blocks.Add(paragraph);
            }
        }



        private string GetRichTextBoxContent()
        {
            // Serializes the whole document in order. Run text is appended as is, paragraphs and
            // line breaks become "\n", each numeric-named emoji image becomes its code, and other
            // inline kinds add nothing.
            // Copy, cut, validation and confirm all use this.
            try
            {
                var sb = new System.Text.StringBuilder();
                int paragraphCount = 0;

                foreach (Block block in ContentRichTextBox.Document.Blocks)
                {
                    // 显式使用全名避免命名冲突
                    if (block is System.Windows.Documents.Paragraph paragraph)
                    {
                        // 段落之间换行
                        if (paragraphCount++ > 0)
                        {
                            sb.Append('\n');
                        }
                        foreach (Inline inline in paragraph.Inlines)
                        {
                            // 处理文本内容
                            if (inline is Run run)
                            {
                                // For Run "Hi", then image 12.png, then Run "!", the output is
                                // "Hi", the code for index 12, then "!".
                                sb.Append(run.Text);
                            }
                            else if (inline is LineBreak)
                            {
                                sb.Append('\n');
                            }
                            // 处理表情图片
                            else if (inline is InlineUIContainer uiContainer && uiContainer.Child is System.Windows.Controls.Image image)
                            {
                                // 尝试从图片路径获取表情索引
                                if (image.Source is BitmapImage bitmapImage && !string.IsNullOrEmpty(bitmapImage.UriSource.LocalPath))
                                {
                                    var fileName = System.IO.Path.GetFileNameWithoutExtension(bitmapImage.UriSource.LocalPath);
                                    // Images whose file name is not a plain number are skipped and
                                    // contribute nothing.
                                    if (int.TryParse(fileName, out int emojiIndex))
                                    {
                                        // 找到对应的表情代码
                                        var emojiCode = GetEmojiCodeByIndex(emojiIndex);
                                        if (!string.IsNullOrEmpty(emojiCode))
                                        {
                                            sb.Append(emojiCode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // On any exception the whole content serializes as empty, which validation then
                // reports as missing text.
                return "";
            }
        }

        #region 拖放事件处理

        /// <summary>
        /// 拖拽进入事件
        /// </summary>
        private void UnifiedDialog_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; text or other data shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// 拖拽悬停事件
        /// </summary>
        private void UnifiedDialog_DragOver(object sender, DragEventArgs e)
        {
            // Marking DragOver handled stops it from routing further; the cursor effect comes only
            // from DragEnter.
            e.Handled = true;
        }

        /// <summary>
        /// 拖拽放下事件
        /// </summary>
        private void UnifiedDialog_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileDrop data is read as an array of full paths, and folders and every file type
                // are accepted.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);


                // 限制总数不超过9个
                var currentCount = _selectedFiles.Count;
                // Uses the same cap rule as the picker. With 9 already attached, the drop is
                // refused outright.
                var remainingSlots = MaxFileCount - currentCount;

                if (remainingSlots <= 0)
                {
                    ShowError($"最多只能添加{MaxFileCount}个文件");
                    return;
                }

                // As in AddFileButton_Click, the first free-slot count of dropped paths are taken
                // before duplicates are skipped.
                var filesToAdd = files.Take(remainingSlots).ToList();

                foreach (string file in filesToAdd)
                {
                    if (!_selectedFiles.Contains(file))
                    {
                        _selectedFiles.Add(file);
                    }
                }

                // The warning reports how many were kept whenever more were dropped than there
                // were free slots.
                if (files.Length > remainingSlots)
                {
                    ShowError($"只能添加{remainingSlots}个文件，已自动选择前{remainingSlots}个");
                }

                UpdateFileList();
            }
        }
        #endregion

        #region 富文本光标缓存
        /// <summary>
        /// Symbol offset from the document's ContentStart. Element boundaries count as symbols too,
        /// so the value is only meaningful for this document's current structure.
        /// </summary>
        private int _caretOffset = -1; // 文档起始为0，-1表示未缓存

        private void SaveCaret()
        {
            // Guards calls that arrive before the named element exists.
            if (ContentRichTextBox == null) return;
            // Snaps to the next insertion position, because a caret between element tags would
            // give an offset that cannot take text.
            var pointer = ContentRichTextBox.CaretPosition.IsAtInsertionPosition
                ? ContentRichTextBox.CaretPosition
                : ContentRichTextBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
            // Stored as an int, not as a TextPointer, so RestoreCaret rebuilds the pointer from
            // ContentStart each time.
            _caretOffset = ContentRichTextBox.Document.ContentStart
                .GetOffsetToPosition(pointer);
        }

        private TextPointer RestoreCaret()
        {
            // Returns null only when the box is missing; OnEmojiSelected then falls into its catch
            // and appends the code at the end.
            if (ContentRichTextBox == null) return null;
            var doc = ContentRichTextBox.Document;
            var start = doc.ContentStart;

            // After all blocks are cleared, a Paragraph is added so that there is somewhere to
            // insert.
            if (!doc.Blocks.OfType<Paragraph>().Any())
            {
                doc.Blocks.Add(new Paragraph());
            }
            // Before any save, the insert goes at the end of the content.
            if (_caretOffset < 0)
            {
                // 默认定位到文档末尾
                return ContentRichTextBox.Document.ContentEnd;
            }

            // If edits since the save made the document shorter than the offset,
            // GetPositionAtOffset returns null and ContentEnd is used instead.
            var position = start.GetPositionAtOffset(_caretOffset, LogicalDirection.Forward)
                           ?? ContentRichTextBox.Document.ContentEnd;
            // Moves forward to a valid insertion point, so InlineUIContainer and InsertTextInRun
            // get a position that can take content.
            if (!position.IsAtInsertionPosition)
            {
                position = position.GetInsertionPosition(LogicalDirection.Forward);
            }
            return position;
        }
        #endregion
    }

    /// <summary>
    /// 统一对话框类型枚举
    /// </summary>
    public enum UnifiedDialogType
    {
        /// <summary>
        /// The order of these values is not relied on; only equality checks in InitializeDialog and
        /// the three Is…Operation helpers use them.
        /// </summary>
        AddCategory,      // 新增分类
        RenameCategory,   // 重命名分类
        DeleteCategory,   // 删除分类
        AddScript,        // 新增话术
        EditScript,       // 修改话术
        DeleteScript      // 删除话术
    }
}
