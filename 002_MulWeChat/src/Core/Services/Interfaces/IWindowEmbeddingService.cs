/*
 * Embeds the chat client windows into the host panel and switches between them.
 */
using System;
using System.Collections.Generic;
using MulWeChat.Core.Models;

namespace MulWeChat.Core.Services.Interfaces
{
    /// <summary>
    /// 窗口嵌入服务
    /// </summary>
    public interface IWindowEmbeddingService
    {
        event EventHandler<EmbedEventArgs> EmbedStatusChanged;
        void Initialize(System.Windows.Forms.Panel hostPanel);
        bool EmbedWeChatProcess(int processId, WeChatWindowType windowType = WeChatWindowType.Login);
        void RemoveEmbeddedProcess(int processId);
        void RemoveAllEmbeddedWindows();
        List<int> GetAllEmbeddedProcessIds();
        int GetCurrentVisibleProcessId();
        bool HasEmbeddedWindows();
        void RefreshWindowPosition();
    }

    /// <summary>
    /// 嵌入状态变更事件参数
    /// </summary>
    public class EmbedEventArgs : EventArgs
    {
        public bool IsEmbedded { get; set; }
    }
}
