/*
 * The other half of AppContainer: the low-level keyboard hook that turns the system minimize
 * shortcut (Win+Down) pressed in this program into MinimizeApplication, since a real minimize
 * breaks an embedded 4.0 client window; its removal; and keeping an embedded 3.9 main window
 * maximized inside the panel.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Views
{
    public partial class AppContainer
    {
        /// <summary>
        /// Virtual-key codes compared against the key reported by the hook and polled through
        /// GetAsyncKeyState: Down arrow, left Windows key and right Windows key.
        /// </summary>
        private const int VK_DOWN = 0x28;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;

        /// <summary>
        /// A negative nCode must go straight to CallNextHookEx without being handled. For key-down
        /// messages, lParam points to the low-level keyboard structure whose first field is the
        /// virtual-key code, which is what ReadInt32 reads.
        /// </summary>
        private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam == (IntPtr)User32.WM_KEYDOWN || wParam == (IntPtr)User32.WM_SYSKEYDOWN))
            {
                int vkCode = Marshal.ReadInt32(lParam);
                // The hook reports only the Down key, so the Windows modifier is polled directly:
                // the 0x8000 bit of GetAsyncKeyState is set while a key is held. Either Windows
                // key counts.
                bool winPressed = (User32.GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 || (User32.GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
                // Win+Down is taken over only when a window of this process is in the foreground,
                // so the shortcut keeps its normal effect in other programs.
                if (vkCode == VK_DOWN && winPressed && IsOwnWindowInForeground())
                {
                    // MinimizeApplication is queued on the UI thread rather than run here, so the
                    // hook returns at once. Returning a nonzero value swallows the key, which
                    // stops Windows from applying its own minimize.
                    Dispatcher.BeginInvoke(new Action(MinimizeApplication));
                    return (IntPtr)1;
                }
            }
            return User32.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
        }

        private static bool IsOwnWindowInForeground()
        {
            User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), out uint processId);
            return processId == (uint)Environment.ProcessId;
        }

        private void UninstallKeyboardHook()
        {
            if (keyboardHook != IntPtr.Zero)
            {
                User32.UnhookWindowsHookEx(keyboardHook);
                keyboardHook = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Looks up the instance for the process whose window is currently visible and leaves early
        /// when there is none, when it is not a main window, or when its handle is zero. ShowWindow
        /// is called only when IsZoomed reports the window is not already maximized, so repeated
        /// calls do nothing.
        /// </summary>
        private void EnsureWeChatWindowMaximized()
        {
            var instance = weChatInstanceManagerService.FindWeChatInstance(windowEmbeddingService.GetCurrentVisibleProcessId());
            if (instance == null || instance.WindowType != WeChatWindowType.Main || instance.WindowHandle == IntPtr.Zero)
            {
                return;
            }
            if (!User32.IsZoomed(instance.WindowHandle))
            {
                User32.ShowWindow(instance.WindowHandle, User32.SW_MAXIMIZE);
            }
        }
    }
}
