using MulWeChat.Core.Models;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 深色模式选项
    /// </summary>
    public class DarkModeOption
    {
        /// <summary>
        /// 选项值
        /// </summary>
        public DarkModePreference Value { get; set; }

        /// <summary>
        /// 选项显示名称
        /// </summary>
        public string DisplayName { get; set; }
    }
}
