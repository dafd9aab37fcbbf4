/*
 * Exposes thread-window enumeration from user32 and publishes objects in the COM Running Object
 * Table, returning a moniker display name by which another process can look the object up.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace com.sap.nw.nwbc.util.win32
{
    public static class Native
    {
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;

        public delegate bool EnumThreadWindowsCallback(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadWindowsCallback lpfn, IntPtr lParam);

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateItemMoniker(string lpszDelim, string lpszItem, out IMoniker ppmk);

        /// <summary>
        /// Registers the object in the Running Object Table under a unique item moniker and
        /// returns the moniker's display name.
        /// </summary>
        public static string GetMonikerNameForRemotableObject(object remotable)
        {
            // ThrowExceptionForHR turns a failing HRESULT into an exception and ignores success
            // codes, so any failed step ends the method with an exception.
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out IRunningObjectTable rot));
            // A new braces-form GUID as the item name makes each call register under a distinct
            // moniker; "!" is the delimiter set before the item.
            Marshal.ThrowExceptionForHR(CreateItemMoniker("!", Guid.NewGuid().ToString("B"), out IMoniker moniker));
            rot.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, remotable, moniker);
            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out IBindCtx bindCtx));
            // GetDisplayName needs the bind context; null means no moniker to the left.
            moniker.GetDisplayName(bindCtx, null, out string displayName);
            return displayName;
        }
    }
}
