/*
 * The other half of HotkeyInputControl: removing its keyboard hook.
 */
using System;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Views.Controls
{
    public partial class HotkeyInputControl
    {
        private void UninstallHook()
        {
            if (_hookId != IntPtr.Zero)
            {
                User32.UnhookWindowsHookEx(_hookId);
                _hookId = IntPtr.Zero;
            }
        }
    }
}
