/*
 * Exports the canned-reply library: the user picks where to save the zip, and the progress of
 * ScriptLibraryExporter is shown until it is done.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Presentation.Views.Dialogs
{
    /// <summary>
    /// ExportDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ExportDialog : UserControl
    {
        public ExportDialog()
        {
            InitializeComponent();
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = "导出话术",
                Filter = "话术压缩包 (*.zip)|*.zip",
                FileName = $"话术_{DateTime.Now:yyyyMMdd}.zip"
            };
            if (saveDialog.ShowDialog() != true) return;

            var tracker = new ExportProgressTracker();
            tracker.ProgressChanged += (percent, operation, fileName) => Dispatcher.Invoke(() =>
            {
                ExportProgress.Value = percent;
                StatusText.Text = operation;
                DetailText.Text = fileName;
            });

            ExportButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            ExportProgress.Visibility = Visibility.Visible;
            try
            {
                await ScriptLibraryExporter.ExportAsync(AppDataPathManager.GetDataFilePath("scripts.json"), saveDialog.FileName, tracker);
                StatusText.Text = "导出完成";
                DetailText.Text = saveDialog.FileName;
            }
            catch (Exception ex)
            {
                StatusText.Text = $"导出失败: {ex.Message}";
                ExportButton.IsEnabled = true;
            }
            finally
            {
                CancelButton.IsEnabled = true;
            }
        }
    }
}
