/*
 * Copies a System.Net.Cookie into the WinInet cookie store through InternetSetCookieEx, building
 * the cookie's attribute string by hand. A failed call is logged with its Win32 error code rather
 * than thrown.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser.ie.util
{
    public static class WinInetHelper
    {
        /// <summary>
        /// Passed as the call's flags when cookie.HttpOnly is true; otherwise 0 is passed.
        /// </summary>
        private const int INTERNET_COOKIE_HTTPONLY = 0x2000;

        [DllImport("wininet.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int InternetSetCookieEx(string lpszUrl, string lpszCookieName, string lpszCookieData, int dwFlags, IntPtr dwReserved);

        /// <summary>
        /// Writes the cookie into WinInet for uri; an expired cookie gets a past expiry, so that
        /// WinInet drops it.
        /// </summary>
        public static void SetCookie(Uri uri, Cookie cookie)
        {
            // Path falls back to "/" when unset.
            string data = cookie.Value + "; path=" + (cookie.Path.IsSet() ? cookie.Path : "/");
            if (cookie.Domain.IsSet())
            {
                data += "; domain=" + cookie.Domain;
            }
            if (cookie.Expired)
            {
                // A date one year in the past, in the RFC 1123 "R" form, marks the cookie as
                // already expired.
                data += "; expires=" + DateTime.UtcNow.AddYears(-1).ToString("R");
            }
            else if (cookie.Expires != DateTime.MinValue)
            {
                // An Expires of DateTime.MinValue means no expiry was set, so the cookie gets no
                // expires attribute; any other value is converted to UTC for the GMT form.
                data += "; expires=" + cookie.Expires.ToUniversalTime().ToString("R");
            }
            if (cookie.Secure)
            {
                data += "; secure";
            }
            // The call returns 0 on failure; SetLastError = true on the import is what lets
            // GetLastWin32Error read the cause.
            if (InternetSetCookieEx(uri.AbsoluteUri, cookie.Name, data, cookie.HttpOnly ? INTERNET_COOKIE_HTTPONLY : 0, IntPtr.Zero) == 0)
            {
                Log.Warn("InternetSetCookieEx failed for ", cookie.Name, ": ", Marshal.GetLastWin32Error());
            }
        }
    }
}
