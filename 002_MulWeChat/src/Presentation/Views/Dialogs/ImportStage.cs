/*
 * The stages an import of the canned-reply library passes through.
 */
namespace MulWeChat.Presentation.Views.Dialogs
{
    /// <summary>
    /// 导入阶段
    /// </summary>
    public enum ImportStage
    {
        Extracting,
        Processing,
        Saving,
        Completed
    }
}
