/*
 * P/Invoke declarations for posting and sending window messages and for deleting GDI objects.
 * PostMessage queues the message and returns at once, while SendMessage waits until the target
 * window has processed it.
 */
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    using System;
    using System.Runtime.InteropServices;
    using MS.WindowsAPICodePack.Internal;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    internal static class TaskBarNativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        internal static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
