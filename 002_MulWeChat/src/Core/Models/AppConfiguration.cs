using System;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public class AppConfiguration
    {
        /// <summary>
        /// 微信应用安装路径
        /// </summary>
        public string WeChatAppPath { get; set; } = string.Empty;

        /// <summary>
        /// 微信文件存储路径
        /// </summary>
        public string WeChatFilesPath { get; set; } = string.Empty;

        /// <summary>
        /// 话术使用次数
        /// </summary>
        public int ScriptUsageCount { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
