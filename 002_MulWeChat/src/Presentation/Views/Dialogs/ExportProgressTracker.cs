/*
 * Folds three export phases into one 0–100 percentage, weighted 10/70/20, and sends every update
 * through ProgressChanged with a status message and file name. Initialize must be called first: it
 * sets the totals and starts the clock. Each Update method adds its phase's share to the fixed
 * total of the phases before it, so the phases are meant to be reported in order. The copying
 * phase stores the byte and file counts that the time estimate reads, and Complete forces 100.
 */
using System;

namespace MulWeChat.Presentation.Views.Dialogs
{
    /// <summary>
    /// 导出进度跟踪器
    /// </summary>
    public class ExportProgressTracker
    {
        private long _totalBytes;
        private long _processedBytes;
        private int _totalFiles;
        private int _processedFiles;
        private DateTime _startTime;
        private string _currentOperation;
        private string _currentFileName;
        
        // 阶段权重
        private const double PHASE_DATA_PROCESSING = 0.1;  // 数据处理 10%
        private const double PHASE_FILE_COPYING = 0.7;     // 文件复制 70%
        /// <summary>
        /// The weights add up to 1.0, so a finished compression phase reaches exactly 100.
        /// </summary>
        private const double PHASE_COMPRESSION = 0.2;      // 压缩 20%
        
        /// <summary>
        /// 进度更新事件
        /// </summary>
        public event Action<int, string, string> ProgressChanged;
        
        /// <summary>
        /// 初始化进度跟踪器
        /// </summary>
        public void Initialize(long totalBytes, int totalFiles)
        {
            // This resets the counters and restarts the clock, so a tracker can be reused and the
            // rate in GetEstimatedTimeRemaining starts from here.
            _totalBytes = totalBytes;
            _totalFiles = totalFiles;
            _processedBytes = 0;
            _processedFiles = 0;
            _startTime = DateTime.Now;
            _currentOperation = "准备导出...";
            _currentFileName = "";
        }
        
        /// <summary>
        /// 更新数据处理进度
        /// </summary>
        public void UpdateDataProcessing(double progress, string operation)
        {
            _currentOperation = operation;
            // Progress is a 0–1 fraction, so 0.5 gives (int)(0.5 * 0.1 * 100) = 5.
            var overallProgress = (int)(progress * PHASE_DATA_PROCESSING * 100);
            
            ReportProgress(overallProgress, operation, "");
        }
        
        /// <summary>
        /// 更新文件复制进度
        /// </summary>
        public void UpdateFileCopying(long copiedBytes, int copiedFiles, string fileName)
        {
            _processedBytes = copiedBytes;
            _processedFiles = copiedFiles;
            _currentFileName = fileName;
            
            // The fraction is by bytes, and by file count only when the byte total is zero.
            var fileProgress = _totalBytes > 0 ? (double)_processedBytes / _totalBytes : (double)_processedFiles / _totalFiles;
            // The copying phase starts at 10, so 50 of 200 bytes gives 10 + 0.25 * 70 = 27.5,
            // truncated to 27.
            var overallProgress = (int)(PHASE_DATA_PROCESSING * 100 + fileProgress * PHASE_FILE_COPYING * 100);
            
            var operation = $"正在复制文件 ({_processedFiles}/{_totalFiles})";
            ReportProgress(overallProgress, operation, fileName);
        }
        
        /// <summary>
        /// 更新压缩进度
        /// </summary>
        public void UpdateCompression(double progress, string fileName = "")
        {
            // This starts at 80, so a progress of 0.5 gives 80 + 10 = 90.
            var overallProgress = (int)(PHASE_DATA_PROCESSING * 100 + PHASE_FILE_COPYING * 100 + progress * PHASE_COMPRESSION * 100);
            
            var operation = string.IsNullOrEmpty(fileName) ? "正在压缩文件..." : $"正在压缩: {fileName}";
            ReportProgress(overallProgress, operation, fileName);
        }
        
        /// <summary>
        /// 完成导出
        /// </summary>
        public void Complete()
        {
            ReportProgress(100, "导出完成", "");
        }
        
        /// <summary>
        /// 报告进度
        /// </summary>
        private void ReportProgress(int percentage, string operation, string fileName)
        {
            _currentOperation = operation;
            _currentFileName = fileName;
            
            ProgressChanged?.Invoke(percentage, operation, fileName);
        }
        
        /// <summary>
        /// 获取预计剩余时间
        /// </summary>
        public string GetEstimatedTimeRemaining()
        {
            // No rate can be computed until some bytes have been copied against a known total.
            if (_processedBytes == 0 || _totalBytes == 0)
                return "计算中...";
                
            var elapsed = DateTime.Now - _startTime;
            var bytesPerSecond = _processedBytes / elapsed.TotalSeconds;
            var remainingBytes = _totalBytes - _processedBytes;
            // For example, 100 bytes in 10 s is 10 B/s, so 1200 remaining bytes take 120 s.
            var remainingSeconds = remainingBytes / bytesPerSecond;
            
            // That 120 s falls in the minutes branch and shows as 约 2 分钟.
            if (remainingSeconds < 60)
                return $"约 {remainingSeconds:F0} 秒";
            else if (remainingSeconds < 3600)
                return $"约 {remainingSeconds / 60:F0} 分钟";
            else
                return $"约 {remainingSeconds / 3600:F1} 小时";
        }
    }
}
