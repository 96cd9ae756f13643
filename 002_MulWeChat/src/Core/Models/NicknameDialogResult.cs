/*
 * Holds what a nickname dialog returned: whether it was confirmed, the nickname, and the original
 * nickname, built through the Confirmed and Cancelled factories.
 */
namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 昵称输入对话框结果
    /// </summary>
    public class NicknameDialogResult
    {
        /// <summary>
        /// 是否确认
        /// </summary>
        public bool IsConfirmed { get; set; }

        /// <summary>
        /// 昵称
        /// </summary>
        public string Nickname { get; set; }

        /// <summary>
        /// 原始昵称（不允许修改的部分）
        /// </summary>
        public string OriginalNickname { get; set; }

        /// <summary>
        /// 确认结果
        /// </summary>
        /// <param name="nickname">昵称</param>
        /// <param name="originalNickname">原始昵称</param>
        /// <returns>确认结果</returns>
        public static NicknameDialogResult Confirmed(string nickname, string originalNickname)
        {
            return new NicknameDialogResult
            {
                IsConfirmed = true,
                Nickname = nickname,
                OriginalNickname = originalNickname
            };
        }

        /// <summary>
        /// 取消结果
        /// </summary>
        /// <param name="originalNickname">原始昵称</param>
        /// <returns>取消结果</returns>
        public static NicknameDialogResult Cancelled(string originalNickname)
        {
            // Nickname is set to the original, so a caller that reads Nickname gets the unchanged
            // value after a cancel.
            return new NicknameDialogResult
            {
                IsConfirmed = false,
                Nickname = originalNickname,
                OriginalNickname = originalNickname
            };
        }
    }
}
