/*
 * Writes the canned-reply library to a zip that ImportDialog reads back: scripts.json at the root,
 * and every media file an item references copied under files/, with the item's content rewritten
 * to "files/{name}". Names that collide get a counter; a referenced file that no longer exists is
 * left as it is. Progress goes through ExportProgressTracker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using MulWeChat.Core.Models;
using Newtonsoft.Json;

namespace MulWeChat.Presentation.Views.Dialogs
{
    /// <summary>
    /// 话术库导出
    /// </summary>
    public static class ScriptLibraryExporter
    {
        private static readonly string[] FileTypes = { "image", "file", "video", "audio" };

        public static Task ExportAsync(string scriptsJsonPath, string zipPath, ExportProgressTracker tracker)
        {
            return Task.Run(() =>
            {
                var data = File.Exists(scriptsJsonPath)
                    ? JsonConvert.DeserializeObject<ScriptData>(File.ReadAllText(scriptsJsonPath)) ?? new ScriptData()
                    : new ScriptData();
                var mediaContents = (data.ScriptTypes ?? new List<ScriptType>())
                    .SelectMany(t => t.Categories ?? new List<ScriptCategory>())
                    .SelectMany(c => c.Items ?? new List<ScriptItem>())
                    .SelectMany(i => i.Contents ?? new List<ScriptContentItem>())
                    .Where(c => FileTypes.Contains(c.Type?.ToLower()) && !string.IsNullOrEmpty(c.Content) && File.Exists(c.Content))
                    .ToList();
                tracker.Initialize(mediaContents.Sum(c => new FileInfo(c.Content).Length), mediaContents.Count);
                tracker.UpdateDataProcessing(1.0, "整理话术数据...");

                if (File.Exists(zipPath)) File.Delete(zipPath);
                using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                var entryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long copiedBytes = 0;
                int copiedFiles = 0;
                foreach (var content in mediaContents)
                {
                    var source = Path.GetFullPath(content.Content);
                    if (!entryNames.TryGetValue(source, out var entryName))
                    {
                        entryName = "files/" + UniqueName(Path.GetFileName(source), usedNames);
                        archive.CreateEntryFromFile(source, entryName);
                        entryNames[source] = entryName;
                        copiedBytes += new FileInfo(source).Length;
                        tracker.UpdateFileCopying(copiedBytes, ++copiedFiles, Path.GetFileName(source));
                    }
                    content.Content = entryName;
                }

                var scriptsEntry = archive.CreateEntry("scripts.json");
                using (var writer = new StreamWriter(scriptsEntry.Open()))
                {
                    writer.Write(JsonConvert.SerializeObject(data, Formatting.Indented));
                }
                tracker.UpdateCompression(1.0, Path.GetFileName(zipPath));
                tracker.Complete();
            });
        }

        private static string UniqueName(string fileName, HashSet<string> usedNames)
        {
            var name = fileName;
            for (int counter = 1; !usedNames.Add(name); counter++)
            {
                name = $"{Path.GetFileNameWithoutExtension(fileName)}_{counter}{Path.GetExtension(fileName)}";
            }
            return name;
        }
    }
}
