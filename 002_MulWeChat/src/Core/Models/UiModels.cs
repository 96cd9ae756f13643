/*
 * Small value types of the dialogs and settings: dialog modes, hotkeys and the dark-mode choice.
 */
namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 文件对话框类型
    /// </summary>
    public enum FileDialogType
    {
        AddFile,
        EditFile
    }

    /// <summary>
    /// 分类对话框类型
    /// </summary>
    public enum CategoryDialogType
    {
        Add,
        Rename,
        Delete
    }

    /// <summary>
    /// 深色模式偏好
    /// </summary>
    public enum DarkModePreference
    {
        FollowSystem,
        Light,
        Dark
    }

    /// <summary>
    /// 修饰键
    /// </summary>
    public enum ModifierKey
    {
        Ctrl,
        Alt,
        Shift
    }

    /// <summary>
    /// 快捷键配置
    /// </summary>
    public class HotkeyConfiguration
    {
        public List<ModifierKey> Modifiers { get; set; } = new();
        public byte MainKey { get; set; }
        public string MainKeyName { get; set; } = string.Empty;

        /// <summary>
        /// 显示文本，如 "Ctrl + Alt + A"
        /// </summary>
        public string ToDisplayString()
        {
            return string.Join(" + ", Modifiers.Select(m => m.ToString()).Append(MainKeyName).Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
