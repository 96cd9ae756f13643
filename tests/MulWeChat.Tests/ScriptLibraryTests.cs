/*
 * Tests the script library through the panel view model and the exporter. LoadPanelAsync builds a
 * panel, runs its load command and waits for data, so each test starts from whatever scripts.json
 * holds at that moment. The first two tests set up that file first: one deletes it and one
 * corrupts it, then they check what the panel shows and what it writes back. The export test
 * builds its own library and media in a temporary directory and checks the archive the exporter
 * writes.
 */
using System.IO.Compression;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Presentation.ViewModels.Pages;
using MulWeChat.Presentation.Views.Dialogs;
using Newtonsoft.Json;
using Xunit;

namespace MulWeChat.Tests
{
    /// <summary>
    /// 话术库：缺省数据、scripts.json 往返、导出的压缩包
    /// </summary>
    public class ScriptLibraryTests
    {
        /// <summary>
        /// The panel tests read and write this file, so each test sets up its contents before
        /// loading a panel.
        /// </summary>
        private static string ScriptsPath => AppDataPathManager.GetDataFilePath("scripts.json");

        /// <summary>
        /// Creates a panel with a null dependency, so only loading and category editing are
        /// exercised here.
        /// </summary>
        private static async Task<ScriptPanelViewModel> LoadPanelAsync()
        {
            var viewModel = new ScriptPanelViewModel(null!);
            viewModel.LoadDataCommand.Execute(null);
            // WaitUntilAsync gives up silently after its timeout, so a load that never finishes
            // surfaces as a failed assertion further on.
            await TestEnvironment.WaitUntilAsync(() => viewModel.ScriptData != null && !viewModel.IsLoading);
            return viewModel;
        }

        [Fact]
        public async Task MissingLibraryGivesTheDefaultTreeAndEditsSurviveAReload()
        {
            // With no library on disk, loading has to build the default tree and save it.
            if (File.Exists(ScriptsPath)) File.Delete(ScriptsPath);
            var panel = await LoadPanelAsync();
            // The defaults come in this exact order, and the Ids are compared in sequence.
            Assert.Equal(new[] { "text", "image", "file", "video", "audio" }, panel.ScriptData.ScriptTypes.Select(t => t.Id));
            Assert.True(File.Exists(ScriptsPath));

            // Switching the type first makes the new category belong to "image" rather than the
            // type selected before.
            panel.SwitchTypeCommand.Execute("image");
            Assert.True(panel.AddCategoryWithName("产品图"));
            // The same name with surrounding spaces counts as a duplicate and is rejected.
            Assert.False(panel.AddCategoryWithName(" 产品图 "));

            // A second, independent panel reads the file again, which proves the category was
            // saved and not just held in memory.
            var reloaded = await LoadPanelAsync();
            var imageType = reloaded.ScriptData.ScriptTypes.Single(t => t.Id == "image");
            Assert.Single(imageType.Categories, c => c.Name == "产品图");
        }

        [Fact]
        public async Task UnreadableLibraryIsShownAsDefaultsButNotOverwritten()
        {
            // Unparseable JSON takes the same path as a missing file for what is shown, but a
            // different one for saving.
            File.WriteAllText(ScriptsPath, "{ not json");
            var panel = await LoadPanelAsync();
            Assert.NotEmpty(panel.CurrentCategories);

            Assert.True(panel.AddCategoryWithName("新分类"));
            // After an edit, the file still holds the broken text byte for byte, so user data is
            // never replaced by the defaults.
            Assert.Equal("{ not json", File.ReadAllText(ScriptsPath));
        }

        [Fact]
        public async Task ExportedArchiveHoldsTheLibraryAndItsMediaUnderFiles()
        {
            var mediaDir = Directory.CreateTempSubdirectory("media-").FullName;
            var picture = Path.Combine(mediaDir, "a.png");
            // A second file with the same name in a subfolder forces the exporter to resolve a
            // name clash inside files/.
            var sameNameElsewhere = Path.Combine(Directory.CreateDirectory(Path.Combine(mediaDir, "other")).FullName, "a.png");
            File.WriteAllText(picture, "first");
            File.WriteAllText(sameNameElsewhere, "second");
            var data = new ScriptData
            {
                ScriptTypes = new List<ScriptType>
                {
                    new ScriptType
                    {
                        Id = "image", Name = "图片",
                        Categories = new List<ScriptCategory>
                        {
                            new ScriptCategory
                            {
                                Id = "c1", Name = "默认分类",
                                Items = new List<ScriptItem>
                                {
                                    new ScriptItem { Contents = new List<ScriptContentItem> { new() { Type = "image", Content = picture } } },
                                    new ScriptItem { Contents = new List<ScriptContentItem> { new() { Type = "image", Content = sameNameElsewhere }, new() { Type = "text", Content = "你好" } } }
                                }
                            }
                        }
                    }
                }
            };
            // The library is written next to the media, away from the app's scripts.json, and
            // handed to the exporter by path.
            var libraryPath = Path.Combine(mediaDir, "scripts.json");
            File.WriteAllText(libraryPath, JsonConvert.SerializeObject(data));
            var zipPath = Path.Combine(mediaDir, "export.zip");
            int lastProgress = -1;
            var tracker = new ExportProgressTracker();
            // Only the percent argument is kept, so the last value reported is the one checked.
            tracker.ProgressChanged += (percent, _, _) => lastProgress = percent;

            await ScriptLibraryExporter.ExportAsync(libraryPath, zipPath, tracker);

            using var archive = ZipFile.OpenRead(zipPath);
            var exported = JsonConvert.DeserializeObject<ScriptData>(new StreamReader(archive.GetEntry("scripts.json")!.Open()).ReadToEnd())!;
            var contents = exported.ScriptTypes[0].Categories[0].Items.SelectMany(i => i.Contents).ToList();
            // The first a.png keeps its name, the second becomes a_1.png, and the text item passes
            // through unchanged.
            Assert.Equal(new[] { "files/a.png", "files/a_1.png", "你好" }, contents.Select(c => c.Content));
            // Each renamed entry must hold the bytes of its own source file, not the other one's.
            Assert.Equal("first", new StreamReader(archive.GetEntry("files/a.png")!.Open()).ReadToEnd());
            Assert.Equal("second", new StreamReader(archive.GetEntry("files/a_1.png")!.Open()).ReadToEnd());
            // The last progress report must be 100.
            Assert.Equal(100, lastProgress);
        }
    }
}
