/*
 * Reads the browser's default user-agent string through urlmon and the installed Internet Explorer
 * version from the local-machine registry; each gives null when its value can't be obtained.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace com.sap.nw.nwbc.util.info
{
    public static class BasicSystemInformation
    {
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int ObtainUserAgentString(int dwOption, StringBuilder pcszUAOut, ref int cbSize);

        /// <summary>
        /// The browser's default user agent, whatever the session has set.
        /// </summary>
        public static string GetOriginalUserAgent()
        {
            StringBuilder userAgent = new StringBuilder(1024);
            // Passed by reference as the buffer's size; any non-zero result makes the method
            // return null instead of the buffer.
            int size = userAgent.Capacity;
            return ObtainUserAgentString(0, userAgent, ref size) == 0 ? userAgent.ToString() : null;
        }

        /// <summary>
        /// The installed Internet Explorer's version: svcVersion, else Version.
        /// </summary>
        public static string InstalledInternetExplorer
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    // A missing key leaves key null, so the result is null; svcVersion wins when
                    // present, and a value that is not a string also ends as null.
                    return (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                }
            }
        }
    }
}
