/*
 * Reports a file check: the IsValid flag, the names of missing files and an error message.
 */
using System.Collections.Generic;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 文件验证结果
    /// </summary>
    public class FileValidationResult
    {
        /// <summary>
        /// 是否所有文件都存在
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// 缺失的文件列表
        /// </summary>
        public List<string> MissingFiles { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }

        public FileValidationResult()
        {
            // The list starts empty, so it is never null right after construction.
            MissingFiles = new List<string>();
        }
    }
}
