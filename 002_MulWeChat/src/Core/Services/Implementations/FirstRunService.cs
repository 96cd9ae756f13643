/*
 * Tracks the first launch by whether a flag file exists in the configuration folder: a missing
 * file means a first run, MarkAsRun creates the file and ResetFirstRunStatus deletes it.
 */
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using System;
using System.IO;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 首次运行检测服务实现
    /// </summary>
    public class FirstRunService : IFirstRunService
    {
        private readonly string _firstRunFlagFile;

        public FirstRunService()
        {
            // 🗂️ 使用AppDataPathManager获取配置文件路径
            _firstRunFlagFile = AppDataPathManager.GetConfigurationFilePath("first_run.flag");
        }

        /// <summary>
        /// 检查是否为首次运行
        /// </summary>
        public bool IsFirstRun()
        {
            try
            {
                // If the check throws, the run is reported as not the first, so first-run handling
                // is skipped rather than repeated.
                return !File.Exists(_firstRunFlagFile);
            }
            catch (Exception)
            {
                // 如果无法检查文件，默认为非首次运行
                return false;
            }
        }

        /// <summary>
        /// 标记为已运行
        /// </summary>
        public void MarkAsRun()
        {
            try
            {
                var directory = Path.GetDirectoryName(_firstRunFlagFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // IsFirstRun checks only whether the file exists; this class never reads the
                // timestamp written inside.
                File.WriteAllText(_firstRunFlagFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception)
            {
                // 写入失败不影响程序运行
            }
        }

        /// <summary>
        /// 重置首次运行状态
        /// </summary>
        public void ResetFirstRunStatus()
        {
            try
            {
                if (File.Exists(_firstRunFlagFile))
                {
                    // After deletion, the next IsFirstRun call returns true again.
                    File.Delete(_firstRunFlagFile);
                }
            }
            catch (Exception)
            {
                // 删除失败不影响程序运行
            }
        }
    }
}
