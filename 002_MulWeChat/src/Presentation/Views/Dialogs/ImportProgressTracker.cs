/*
 * Relays import progress to listeners: UpdateProgress wraps the stage, percentage and message in a
 * new ImportProgressEventArgs and raises ProgressChanged synchronously on the caller's thread.
 */
using System;

namespace MulWeChat.Presentation.Views.Dialogs
{
    /// <summary>
    /// 导入进度跟踪器
    /// </summary>
    public class ImportProgressTracker
    {
        public event EventHandler<ImportProgressEventArgs> ProgressChanged;
        
        public void UpdateProgress(ImportStage stage, int percentage, string message)
        {
            // The percentage is passed through unchecked, and with no subscribers the call does
            // nothing.
            ProgressChanged?.Invoke(this, new ImportProgressEventArgs
            {
                Stage = stage,
                Percentage = percentage,
                Message = message
            });
        }
    }

    /// <summary>
    /// 导入进度事件参数
    /// </summary>
    public class ImportProgressEventArgs : EventArgs
    {
        public ImportStage Stage { get; set; }
        public int Percentage { get; set; }
        public string Message { get; set; }
    }
}
