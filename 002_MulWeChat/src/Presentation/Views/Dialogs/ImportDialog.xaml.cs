/*
 * Imports a zip package of saved replies into the local library through a dialog that moves
 * between initial, error, progress and success panels. Picking a file first validates the archive,
 * then ImportFileAsync extracts it to a fresh temp folder and copies referenced media into the
 * imported-files directory. It rewrites each media content path to its library copy, merges types,
 * categories and items into the existing scripts.json, and saves it. Each stage reports a
 * percentage to the progress tracker: extraction 0–50, processing 50–90, saving 90–100.
 * _isImporting is shared state between the running import and the close buttons, which ask for
 * confirmation while it is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Linq;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Core.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MulWeChat.Presentation.Views.Dialogs
{
    public partial class ImportDialog : UserControl
    {
        /// <summary>
        /// Raised from ShowSuccessPanel, just before the dialog closes, so the host can reload the
        /// library after a successful merge.
        /// </summary>
        public event EventHandler ImportCompleted;
        /// <summary>
        /// Set by the file picker and read by ValidateAndImportFileAsync; it is only replaced when
        /// the picker returns OK.
        /// </summary>
        private string _selectedFilePath;
        /// <summary>
        /// One tracker per dialog; OnProgressChanged receives its ProgressChanged events and draws
        /// them on the progress panel.
        /// </summary>
        private ImportProgressTracker _progressTracker;
        /// <summary>
        /// True from the start of ImportFileAsync until its outer finally, whether the import
        /// succeeds or fails; CloseButton_Click uses it to decide whether to ask before closing.
        /// </summary>
        private bool _isImporting;
        /// <summary>
        /// Set when the user confirms closing during an import; the import stops before it copies
        /// media or saves the library.
        /// </summary>
        private bool _importCancelled;

        /// <summary>
        /// The tracker is created and subscribed here, so every UpdateProgress call made later in
        /// the import can reach OnProgressChanged.
        /// </summary>
        public ImportDialog()
        {
            InitializeComponent();
            _progressTracker = new ImportProgressTracker();
            _progressTracker.ProgressChanged += OnProgressChanged;
        }

        /// <summary>
        /// Shared by the header close button and CancelButton; outside an import it closes at once.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes keeps the dialog open and leaves the import running; Yes
            // cancels the import.
            if (_isImporting)
            {
                var result = MessageBox.Show("导入正在进行中，确定要取消吗？", "确认", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result != MessageBoxResult.Yes)
                    return;
                _importCancelled = true;
            }
            
            CloseDialog();
        }

        /// <summary>
        /// Delegates so the same import-in-progress confirmation applies to both close paths.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseButton_Click(sender, e);
        }

        /// <summary>
        /// The filter limits the picker to *.zip, but ValidateFileFormatAsync still checks the
        /// extension, because the user can type any name.
        /// </summary>
        private void SelectFileButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "选择要导入的文件",
                Filter = "压缩文件 (*.zip)|*.zip",
                FilterIndex = 1,
                RestoreDirectory = true
            };

            // ShowDialog returns a nullable bool, and only true means a file was chosen;
            // cancelling leaves the current panel unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                _selectedFilePath = openFileDialog.FileName;
                // Started without awaiting, so the handler returns at once while validation and
                // import continue on the UI thread; ValidateAndImportFileAsync catches its own
                // exceptions.
                ValidateAndImportFileAsync();
            }
        }

        /// <summary>
        /// Resets the panels first so that, if the user cancels the picker, the dialog shows the
        /// initial state instead of the old error.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            ShowInitialPanel();
            SelectFileButton_Click(sender, e);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        /// <summary>
        /// Runs validation, then the import. A failed format check shows only the error panel,
        /// while an exception thrown outside ImportFileAsync's own handling also shows a message
        /// box.
        /// </summary>
        private async Task ValidateAndImportFileAsync()
        {
            try
            {
                if (!await ValidateFileFormatAsync(_selectedFilePath))
                {
                    ShowErrorPanel();
                    return;
                }

                await ImportFileAsync(_selectedFilePath);
            }
            catch (Exception ex)
            {
                // ImportFileAsync already reports its own failures, so this mainly catches
                // exceptions from the validation step.
                MessageBox.Show($"导入过程中发生错误：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                ShowErrorPanel();
            }
        }

        /// <summary>
        /// Returns true only when the extension is .zip, the archive opens, a root-level
        /// scripts.json entry exists, and it deserializes with a non-null ScriptTypes list. Any
        /// exception, such as a corrupt archive or bad JSON, becomes false instead of propagating.
        /// </summary>
        private async Task<bool> ValidateFileFormatAsync(string filePath)
        {
            try
            {
                // Path.GetExtension keeps the leading dot, so "pack.ZIP" yields ".ZIP", which
                // matches here because of the case-insensitive comparison.
                if (!Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    return false;

                // The archive is opened only for reading and is disposed before ImportFileAsync
                // opens it again for extraction.
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    var hasScripts = archive.Entries.Any(e => 
                        e.FullName.Equals("scripts.json", StringComparison.OrdinalIgnoreCase));
                    var hasFiles = archive.Entries.Any(e => 
                        e.FullName.StartsWith("files/", StringComparison.OrdinalIgnoreCase));

                    if (!hasScripts)
                        return false;

                    // First cannot throw here, because hasScripts has already proven that a
                    // matching entry exists.
                    var scriptsEntry = archive.Entries.First(e => 
                        e.FullName.Equals("scripts.json", StringComparison.OrdinalIgnoreCase));
                    
                    using (var stream = scriptsEntry.Open())
                    using (var reader = new StreamReader(stream))
                    {
                        var jsonContent = await reader.ReadToEndAsync();
                        // Only the top-level shape is checked; the contents of the categories and
                        // items are not validated here.
                        var scriptData = JsonConvert.DeserializeObject<ScriptData>(jsonContent);
                        
                        // A JSON "null" literal gives a null object, and the ?. treats it the same
                        // as a missing ScriptTypes list.
                        if (scriptData?.ScriptTypes == null)
                            return false;
                    }
                }

                return true;
            }
            catch
            {
                // Swallows every failure, so callers cannot tell a corrupt zip from one that is
                // merely missing scripts.json.
                return false;
            }
        }

        /// <summary>
        /// The steps must run in order: extract, read scripts.json, copy media and rewrite its
        /// paths, then merge and save. Saving before the rewrite would store paths that point into
        /// the temp folder, which is deleted at the end.
        /// </summary>
        private async Task ImportFileAsync(string filePath)
        {
            // Set before the progress panel appears, so a close request during any stage asks for
            // confirmation.
            _isImporting = true;
            _importCancelled = false;
            ShowProgressPanel();

            try
            {
                // A GUID-named folder under the system temp path keeps concurrent or repeated
                // imports from sharing files.
                var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDir);

                try
                {
                    _progressTracker.UpdateProgress(ImportStage.Extracting, 0, "正在解压文件...");
                    // Extraction runs on a worker thread; the UI thread resumes here when it
                    // finishes.
                    await ExtractArchiveAsync(filePath, tempDir);
                    if (_importCancelled)
                        return;

                    _progressTracker.UpdateProgress(ImportStage.Processing, 50, "正在处理数据...");
                    var scriptsJsonPath = Path.Combine(tempDir, "scripts.json");
                    var jsonContent = await File.ReadAllTextAsync(scriptsJsonPath);
                    // Same file that validation already checked for a non-null ScriptTypes, now
                    // read from the extracted copy.
                    var scriptData = JsonConvert.DeserializeObject<ScriptData>(jsonContent);

                    var filesDir = Path.Combine(tempDir, "files");
                    // Mutates scriptData in place, replacing each media content value with its
                    // path in the library folder.
                    await ProcessImportedScriptsAsync(scriptData.ScriptTypes, filesDir);

                    if (_importCancelled)
                        return;
                    _progressTracker.UpdateProgress(ImportStage.Saving, 90, "正在保存数据...");
                    // Receives the rewritten objects, so the saved library never refers to
                    // tempDir.
                    await SaveImportedDataAsync(scriptData.ScriptTypes);

                    _progressTracker.UpdateProgress(ImportStage.Completed, 100, "导入完成");
                    // Runs before the inner finally, so the dialog closes while the temp folder is
                    // still being deleted.
                    ShowSuccessPanel();
                }
                finally
                {
                    // Deletes recursively even after a failure, so partial extractions do not pile
                    // up in the temp path.
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
            }
            catch (Exception ex)
            {
                // Covers failures from extraction, JSON reading, file copying and saving; the
                // library file is only written by the last of these.
                MessageBox.Show($"导入失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                ShowErrorPanel();
            }
            finally
            {
                // Reset on every exit path, so the close buttons stop asking for confirmation
                // after a failure.
                _isImporting = false;
            }
        }

        /// <summary>
        /// Extracts entry by entry instead of calling ExtractToDirectory, so each destination can
        /// be checked and progress can be reported per entry.
        /// </summary>
        private async Task ExtractArchiveAsync(string archivePath, string extractPath)
        {
            // The whole loop runs on a worker thread, so UI updates inside it must go through the
            // Dispatcher.
            await Task.Run(() =>
            {
                using (var archive = ZipFile.OpenRead(archivePath))
                {
                    var totalEntries = archive.Entries.Count;
                    var processedEntries = 0;
                    // A trailing separator is appended so a sibling folder is not mistaken for the
                    // root. For example, with root C:\T\abc\, the path C:\T\abc2\x does not match.
                    var extractRoot = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves "..", so an entry such as "../x.txt" ends up
                        // outside extractRoot and is rejected by the next check.
                        var destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                        
                        // Entries that resolve outside the root are skipped without an error but
                        // are still counted toward progress.
                        if (destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // Zip directory entries end in "/" and have no data, so only the
                            // folder is created for them.
                            if (entry.FullName.EndsWith("/"))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                // Passing true allows overwriting, so an archive that lists the
                                // same path twice keeps the last entry.
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }

                        processedEntries++;
                        // Maps extraction onto 0–50%. For example, with 10 entries, after the 3rd
                        // the value is 3/10×50 = 15. An empty archive never enters the loop, so
                        // there is no division by zero.
                        var progress = (int)((double)processedEntries / totalEntries * 50);
                        // Invoke blocks the worker until the UI update is done, so the progress
                        // values arrive in order.
                        Dispatcher.Invoke(() => 
                        {
                            _progressTracker.UpdateProgress(ImportStage.Extracting, progress, $"正在解压: {entry.Name}");
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Uses the same trailing-separator rule as ExtractArchiveAsync, so "files" does not accept
        /// "files2\a.png". The caller must pass fullPath already normalized with GetFullPath.
        /// </summary>
        private static bool IsPathWithinDirectory(string fullPath, string baseDirectory)
        {
            var root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches case-insensitively, so "Image" and "IMAGE" count as media; "text", null and
        /// empty values do not.
        /// </summary>
        private bool IsFileType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;

            var lowerType = contentType.ToLower();
            return lowerType == "image" || lowerType == "file" || lowerType == "video" || lowerType == "audio";
        }
        /// <summary>
        /// Returns the digest as 32 lowercase hex characters (16 bytes with the dashes removed), or
        /// null if the file cannot be opened or read.
        /// </summary>
        private string CalculateFileMD5(string filePath)
        {
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = md5.ComputeHash(stream);
                    // BitConverter gives "AB-CD-…"; removing dashes and lowercasing makes the
                    // hashes comparable as plain strings.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether an existing library file can be reused instead of copying. Missing files
        /// and any I/O exception count as different, which makes callers pick a new name.
        /// </summary>
        private bool AreFilesIdentical(string file1, string file2)
        {
            try
            {
                if (!File.Exists(file1) || !File.Exists(file2))
                    return false;

                var fileInfo1 = new FileInfo(file1);
                var fileInfo2 = new FileInfo(file2);

                // Different lengths rule out equality at once, without reading either file.
                if (fileInfo1.Length != fileInfo2.Length)
                    return false;

                // Two empty files are equal, so no hashing is needed.
                if (fileInfo1.Length == 0)
                    return true;

                // Files under 1 KB are compared byte by byte, which is cheaper than hashing both.
                if (fileInfo1.Length < 1024)
                {
                    var bytes1 = File.ReadAllBytes(file1);
                    var bytes2 = File.ReadAllBytes(file2);
                    return bytes1.SequenceEqual(bytes2);
                }

                // Larger files are compared by streamed MD5, so they are never fully loaded into
                // memory.
                var md5_1 = CalculateFileMD5(file1);
                var md5_2 = CalculateFileMD5(file2);

                // A null hash means one file could not be read, and that counts as different
                // rather than equal.
                return !string.IsNullOrEmpty(md5_1) && !string.IsNullOrEmpty(md5_2) && 
                       md5_1.Equals(md5_2, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks types, categories, items and contents. For each media content whose file exists
        /// inside filesDir, it points Content at a library copy, reusing an identical file or
        /// choosing a free numbered name. Contents whose file is missing or outside filesDir keep
        /// their original value.
        /// </summary>
        private async Task ProcessImportedScriptsAsync(List<ScriptType> scripts, string filesDir)
        {
            // Returning early also keeps totalScripts from being zero in the progress formula
            // below.
            if (scripts == null || !scripts.Any())
                return;

            // Media from every import share this one flat folder, which is why name collisions are
            // resolved below.
            var importedFilesDir = AppDataPathManager.ImportedFilesDirectory;
            Directory.CreateDirectory(importedFilesDir);

            var totalScripts = scripts.Count;
            var processedScripts = 0;

            foreach (var script in scripts)
            {
                if (script.Categories != null)
                {
                    foreach (var category in script.Categories)
                    {
                        if (category.Items != null)
                        {
                            foreach (var item in category.Items)
                            {
                                if (item.Contents != null)
                                {
                                    foreach (var content in item.Contents)
                                    {
                                        // 处理文件类型的内容 (image, file, video, audio)
                                        if (!string.IsNullOrEmpty(content.Content) && IsFileType(content.Type))
                                        {
                                            var fileName = content.Content;
                                            
                                            if (fileName.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Strips the 6-character prefix, so "files/a.png"
                                                // becomes "a.png", which is relative to filesDir.
                                                fileName = fileName.Substring(6);
                                            }
                                            else if (fileName.StartsWith("files\\", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // "files\" is also 6 characters, so the same cut
                                                // works for packages written with backslashes.
                                                fileName = fileName.Substring(6);
                                            }
                                            
                                            // Normalizing before the containment check stops a
                                            // value such as "../../x" from reading outside the
                                            // extracted files folder.
                                            var sourceFilePath = Path.GetFullPath(Path.Combine(filesDir, fileName));
                                            if (IsPathWithinDirectory(sourceFilePath, filesDir) && File.Exists(sourceFilePath))
                                            {
                                                // Only the file name is kept, so "sub/a.png" and
                                                // "a.png" both target a.png in the library folder.
                                                var fileNameOnly = Path.GetFileName(fileName);
                                                var targetFilePath = Path.Combine(importedFilesDir, fileNameOnly);

                                                // With no collision, the code falls through to a
                                                // direct copy under the original name.
                                                if (File.Exists(targetFilePath))
                                                {
                                                    // The same media imported again maps to the same
                                                    // library path; MergeScriptItems later relies on
                                                    // that path to skip the duplicate item.
                                                    if (AreFilesIdentical(sourceFilePath, targetFilePath))
                                                    {
                                                        content.Content = targetFilePath;
                                                        continue;
                                                    }

                                                    // Searches photo_1.jpg, photo_2.jpg and so on. It
                                                    // stops at the first name that is free or that holds
                                                    // an identical file.
                                                    var counter = 1;
                                                    var nameWithoutExt = Path.GetFileNameWithoutExtension(fileNameOnly);
                                                    var extension = Path.GetExtension(fileNameOnly);
                                                    
                                                    do
                                                    {
                                                        targetFilePath = Path.Combine(importedFilesDir, $"{nameWithoutExt}_{counter}{extension}");
                                                        counter++;
                                                    }
                                                    while (File.Exists(targetFilePath) && !AreFilesIdentical(sourceFilePath, targetFilePath));

                                                    // If the loop stopped on an identical file, that
                                                    // file is reused; otherwise targetFilePath is a free
                                                    // name.
                                                    if (File.Exists(targetFilePath) && AreFilesIdentical(sourceFilePath, targetFilePath))
                                                    {
                                                        content.Content = targetFilePath;
                                                        continue;
                                                    }
                                                }
                                                
                                                // At this point the target either does not exist or
                                                // was just chosen as free, so overwrite never
                                                // replaces a different file.
                                                File.Copy(sourceFilePath, targetFilePath, true);
                                                content.Content = targetFilePath;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                processedScripts++;
                // Maps processing onto 50–90%. For example, with 5 types, after the 2nd the value
                // is 50 + (int)(2/5×40) = 66. Progress advances per type, not per file.
                var progress = 50 + (int)((double)processedScripts / totalScripts * 40);
                _progressTracker.UpdateProgress(ImportStage.Processing, progress, $"正在处理: {script.Name}");
            }
        }

        /// <summary>
        /// Runs load, merge and save on a worker thread, then reports 100 under the Saving stage.
        /// </summary>
        private async Task SaveImportedDataAsync(List<ScriptType> scripts)
        {
            try
            {
                // The existing library is read and written in one step, so the merge always works
                // on the latest saved file.
                await Task.Run(() =>
                {
                    var existingScriptData = LoadExistingScriptData();
                    MergeScriptData(existingScriptData, scripts);
                    SaveScriptData(existingScriptData);
                });

                _progressTracker.UpdateProgress(ImportStage.Saving, 100, "导入完成");
            }
            catch (Exception)
            {
                // Rethrows so ImportFileAsync shows its failure message and error panel.
                throw;
            }
        }

        /// <summary>
        /// A missing file or a JSON null gives the default five empty types. A read or parse error
        /// is rethrown, so the import fails instead of saving over the existing library.
        /// </summary>
        private ScriptData LoadExistingScriptData()
        {
            try
            {
                var scriptFilePath = AppDataPathManager.GetDataFilePath("scripts.json");
                
                if (File.Exists(scriptFilePath))
                {
                    var jsonContent = File.ReadAllText(scriptFilePath);
                    // DeserializeObject returns null for "null" or empty JSON, so the ?? supplies
                    // a usable object.
                    return JsonConvert.DeserializeObject<ScriptData>(jsonContent) ?? CreateDefaultScriptData();
                }
                
                return CreateDefaultScriptData();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Ids "text", "image", "file", "video" and "audio" are what MergeScriptData matches
        /// imported types against.
        /// </summary>
        private ScriptData CreateDefaultScriptData()
        {
            return new ScriptData
            {
                ScriptTypes = new List<ScriptType>()
                {
                    new ScriptType { Id = "text", Name = "文本", Categories = new List<ScriptCategory>() },
                    new ScriptType { Id = "image", Name = "图片", Categories = new List<ScriptCategory>() },
                    new ScriptType { Id = "file", Name = "文件", Categories = new List<ScriptCategory>() },
                    new ScriptType { Id = "video", Name = "视频", Categories = new List<ScriptCategory>() },
                    new ScriptType { Id = "audio", Name = "音频", Categories = new List<ScriptCategory>() }
                }
            };
        }

        /// <summary>
        /// Adds imported data to existingData in place; nothing in the existing library is removed
        /// or overwritten.
        /// </summary>
        private void MergeScriptData(ScriptData existingData, List<ScriptType> importedScripts)
        {
            foreach (var importedScript in importedScripts)
            {
                // Types match by exact, case-sensitive Id; an unknown Id becomes a new type
                // appended at the end.
                var existingScriptType = existingData.ScriptTypes.FirstOrDefault(st => st.Id == importedScript.Id);
                
                // The new type gets its own empty Categories list, so MergeCategories can add to
                // it without sharing the imported list.
                if (existingScriptType == null)
                {
                    existingScriptType = new ScriptType
                    {
                        Id = importedScript.Id,
                        Name = importedScript.Name,
                        Icon = importedScript.Icon,
                        Categories = new List<ScriptCategory>()
                    };
                    existingData.ScriptTypes.Add(existingScriptType);
                }

                // A null Categories value on the imported type is handled inside MergeCategories.
                MergeCategories(existingScriptType, importedScript.Categories);
            }
        }

        /// <summary>
        /// Categories match by exact Name. A new name is added with a fresh Id, while an existing
        /// name has its items merged one by one.
        /// </summary>
        private void MergeCategories(ScriptType existingScriptType, List<ScriptCategory> importedCategories)
        {
            if (importedCategories == null) return;

            foreach (var importedCategory in importedCategories)
            {
                // Only Name is compared, so an imported category with the same name but another Id
                // still merges into the existing one.
                var existingCategory = existingScriptType.Categories.FirstOrDefault(c => c.Name == importedCategory.Name);
                
                if (existingCategory == null)
                {
                    // The list is new, but it holds the imported ScriptItem objects themselves, so
                    // the loop below changes their Ids in place.
                    existingCategory = new ScriptCategory
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = importedCategory.Name,
                        Items = new List<ScriptItem>(importedCategory.Items ?? new List<ScriptItem>())
                    };
                    // Fresh Ids keep items from the package from taking Ids already used in the
                    // library.
                    foreach (var item in existingCategory.Items)
                    {
                        item.Id = Guid.NewGuid().ToString();
                    }
                    existingScriptType.Categories.Add(existingCategory);
                }
                else
                {
                    // Only when the category already exists are items checked for duplicates and
                    // title clashes.
                    MergeScriptItems(existingCategory, importedCategory.Items);
                }
            }
        }

        /// <summary>
        /// Used by MergeScriptItems to decide whether an imported script item duplicates an
        /// existing one with the same title. item1's Type picks the comparison rule.
        /// </summary>
        private bool AreScriptItemContentsIdentical(ScriptItem item1, ScriptItem item2)
        {
            // Two items without content lists count as identical, and one null list against one
            // present list does not.
            if (item1?.Contents == null && item2?.Contents == null)
                return true;
            
            if (item1?.Contents == null || item2?.Contents == null)
                return false;

            if (item1.Contents.Count != item2.Contents.Count)
                return false;

            // 对于script类型，比较字符串内容
            if (item1.Type == "script")
            {
                // Sorting both lists by Type, then Content, makes the comparison ignore order. For
                // example, [b, a] and [a, b] match.
                var contents1 = item1.Contents.OrderBy(c => c.Type).ThenBy(c => c.Content).ToList();
                var contents2 = item2.Contents.OrderBy(c => c.Type).ThenBy(c => c.Content).ToList();
                
                for (int i = 0; i < contents1.Count; i++)
                {
                    if (contents1[i].Type != contents2[i].Type || contents1[i].Content != contents2[i].Content)
                        return false;
                }
                
                return true;
            }
            
            // 对于文件类型，比较路径标准化后的结果
            if (item1.Contents.Count == 1 && item2.Contents.Count == 1)
            {
                // Non-script items are comparable only when each holds exactly one content; any
                // other count falls through to false.
                var content1 = item1.Contents[0];
                var content2 = item2.Contents[0];
                
                // 检查类型是否匹配
                if (content1.Type != content2.Type)
                    return false;
                
                // 比较完整路径（大小写敏感）
                var fullPath1 = Path.GetFullPath(content1.Content);
                var fullPath2 = Path.GetFullPath(content2.Content);
                // GetFullPath makes "x\..\a.png" and "a.png" resolve to the same path before the
                // ordinal comparison.
                return fullPath1 == fullPath2;
            }
            
            // Multi-content non-script items are never treated as identical.
            return false;
        }

        /// <summary>
        /// True when any content of any item in the category resolves to the same full path as
        /// filePath. Imported media were already rewritten to library paths, so reimporting the
        /// same file finds its earlier item.
        /// </summary>
        private bool IsFilePathAlreadyExists(ScriptCategory category, string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || category?.Items == null)
                return false;

            // Comparison is ordinal, so paths that differ only in letter case do not count as the
            // same.
            var fullPath = Path.GetFullPath(filePath);
            
            foreach (var item in category.Items)
            {
                if (item.Contents != null)
                {
                    foreach (var content in item.Contents)
                    {
                        if (!string.IsNullOrEmpty(content.Content))
                        {
                            try
                            {
                                // Stored values that are not valid paths, such as plain text,
                                // throw here and are ignored rather than ending the search.
                                var existingFullPath = Path.GetFullPath(content.Content);
                                if (existingFullPath == fullPath)
                                    return true;
                            }
                            catch
                            {
                                // 忽略路径处理异常
                            }
                        }
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Adds each imported item unless it is a duplicate. A script item is a duplicate when its
        /// title and contents both match; any other item is a duplicate when its first content path
        /// already exists in the category. When the title is taken, the item is added under a
        /// numbered title.
        /// </summary>
        private void MergeScriptItems(ScriptCategory existingCategory, List<ScriptItem> importedItems)
        {
            if (importedItems == null) 
            {
                return;
            }

            foreach (var importedItem in importedItems)
            {
                var shouldSkip = false;
                
                if (importedItem.Type == "script")
                {
                    // Matches only the first item with this title; another item with the same
                    // title further down is not compared.
                    var existingItem = existingCategory.Items.FirstOrDefault(i => i.Title == importedItem.Title);
                    if (existingItem != null && AreScriptItemContentsIdentical(existingItem, importedItem))
                    {
                        shouldSkip = true;
                    }
                }
                else if (importedItem.Contents != null && importedItem.Contents.Count > 0)
                {
                    // Only the first content is checked, so a non-script item whose other contents
                    // differ is still skipped.
                    var firstContent = importedItem.Contents[0];
                    if (!string.IsNullOrEmpty(firstContent.Content) && 
                        IsFilePathAlreadyExists(existingCategory, firstContent.Content))
                    {
                        shouldSkip = true;
                    }
                }
                
                if (!shouldSkip)
                {
                    // Looked up again because the non-script path never searched by title, and a
                    // skipped script match must not be renamed.
                    var existingItem = existingCategory.Items.FirstOrDefault(i => i.Title == importedItem.Title);
                    if (existingItem == null)
                    {
                        var newItem = new ScriptItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = importedItem.Title,
                            Type = importedItem.Type,
                            DisplayName = importedItem.DisplayName,
                            Contents = new List<ScriptContentItem>(importedItem.Contents ?? new List<ScriptContentItem>())
                        };
                        existingCategory.Items.Add(newItem);
                    }
                    else
                    {
                        // For example, if "Greeting" and "Greeting_1" exist, the loop settles on
                        // "Greeting_2". Numbering starts at 1 for each imported item.
                        var counter = 1;
                        var originalTitle = importedItem.Title;
                        var newTitle = $"{originalTitle}_{counter}";
                        
                        // Rechecks the whole category each time, including items added earlier in
                        // this same merge.
                        while (existingCategory.Items.Any(i => i.Title == newTitle))
                        {
                            counter++;
                            newTitle = $"{originalTitle}_{counter}";
                        }
                        
                        var newItem = new ScriptItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = newTitle,
                            Type = importedItem.Type,
                            DisplayName = importedItem.DisplayName,
                            Contents = new List<ScriptContentItem>(importedItem.Contents ?? new List<ScriptContentItem>())
                        };
                        existingCategory.Items.Add(newItem);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the library file with the full merged object. The folder is created first
        /// because it may not exist yet on a new install.
        /// </summary>
        private void SaveScriptData(ScriptData scriptData)
        {
            try
            {
                var scriptFilePath = AppDataPathManager.GetDataFilePath("scripts.json");
                var directory = Path.GetDirectoryName(scriptFilePath);
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Indented output keeps the saved library readable.
                var jsonContent = JsonConvert.SerializeObject(scriptData, Formatting.Indented);
                File.WriteAllText(scriptFilePath, jsonContent);
            }
            catch (Exception)
            {
                // Rethrows, so the error reaches SaveImportedDataAsync and then ImportFileAsync.
                throw;
            }
        }

        /// <summary>
        /// Draws each progress event: the bar, the percentage text and the status message. The
        /// spinner hides only on the Completed stage.
        /// </summary>
        private void OnProgressChanged(object sender, ImportProgressEventArgs e)
        {
            // Calls can come from the UI thread or from workers. Invoke runs the update directly
            // when already on the UI thread and marshals it otherwise.
            Dispatcher.Invoke(() =>
            {
                ImportProgressBar.Value = e.Percentage;
                ProgressText.Text = $"{e.Percentage}%";
                StatusText.Text = e.Message;
                
                // 更新加载图标的可见性（完成时隐藏）
                LoadingIcon.Visibility = e.Stage == ImportStage.Completed ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        /// <summary>
        /// Also used by RetryButton_Click. CancelButton's visibility is left as it is.
        /// </summary>
        private void ShowInitialPanel()
        {
            InitialPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;
            
            SelectFileButton.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            ConfirmButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Offers RetryButton in place of SelectFileButton; the error text is fixed whatever the
        /// cause was.
        /// </summary>
        private void ShowErrorPanel()
        {
            InitialPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;
            
            SelectFileButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Visible;
            ConfirmButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides every button in the footer, including Cancel, so the header close button is the
        /// only way out during an import.
        /// </summary>
        private void ShowProgressPanel()
        {
            InitialPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            SuccessPanel.Visibility = Visibility.Collapsed;
            
            SelectFileButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            ConfirmButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the success state, then notifies listeners and closes in the same call.
        /// </summary>
        private void ShowSuccessPanel()
        {
            InitialPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;
            
            SelectFileButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            ConfirmButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            
            // Raised before CloseDialog, so listeners run while the dialog is still attached to
            // its host.
            ImportCompleted?.Invoke(this, EventArgs.Empty);
            
            CloseDialog();
        }
        
        /// <summary>
        /// Executes the DialogHost close command with no parameter and no explicit target, so it
        /// closes whichever dialog host receives the routed command.
        /// </summary>
        private void CloseDialog()
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
        }
    }
}
