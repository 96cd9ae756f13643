/*
 * Declares the COM interop needed to ask Windows whether a top-level window is on the virtual
 * desktop currently shown. CreateInstance resolves the manager's class id to a COM type and
 * activates it; callers then call IsWindowOnCurrentVirtualDesktop on the result. Because of
 * PreserveSig, that call returns its HRESULT as an int instead of throwing, to be compared with
 * S_OK or E_FAIL. The interface's Guid attribute must equal the IID field, since the runtime uses
 * the attribute when the activated object is cast to the interface.
 */
using System;
using System.Runtime.InteropServices;

namespace MulWeChat.Infrastructure.WinAPI
{
    /// <summary>
    /// 虚拟桌面API声明 - Windows 10/11虚拟桌面功能
    /// </summary>
    public static class VirtualDesktop
    {
        /// <summary>
        /// 虚拟桌面管理器组件ID
        /// </summary>
        private static readonly Guid CLSID_VirtualDesktopManager = new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A");

        /// <summary>
        /// 虚拟桌面管理器接口IID
        /// </summary>
        private static readonly Guid IID_IVirtualDesktopManager = new Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B");

        /// <summary>
        /// 成功返回值
        /// </summary>
        public const int S_OK = 0;
        /// <summary>
        /// 失败返回值
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// 虚拟桌面管理器接口
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
        public interface IVirtualDesktopManager
        {
            /// <summary>
            /// 检查窗口是否在当前虚拟桌面上
            /// </summary>
            /// <param name="topLevelWindow">窗口句柄</param>
            /// <param name="onCurrentDesktop">是否在当前桌面上的输出参数</param>
            /// <returns>操作结果代码</returns>
            [PreserveSig]
            int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        }

        /// <summary>
        /// 创建虚拟桌面管理器实例
        /// </summary>
        /// <returns>虚拟桌面管理器接口实例</returns>
        public static IVirtualDesktopManager CreateInstance()
        {
            // GetTypeFromCLSID returns a type even when the class is not registered. In that case
            // the failure surfaces from Activator.CreateInstance as a COM exception.
            var type = Type.GetTypeFromCLSID(CLSID_VirtualDesktopManager);
            return (IVirtualDesktopManager)Activator.CreateInstance(type);
        }
    }
}
