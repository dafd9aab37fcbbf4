/*
 * These tests check the control's use of Windows services: the User-Agent header it sends for each
 * document mode, registration in the COM running object table in remote context, reading the
 * browser version from the registry, and WinInet cookies. Each request the local server receives
 * is recorded, and Last reads the newest one.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.browser.ie.util;
using Microsoft.Win32;
using Xunit;

namespace IeBrowserCtrlTests
{
    public class WindowsApiTests : IDisposable
    {
        /// <summary>
        /// This is the unmodified agent string that the server expects to see whenever no mode
        /// adaptation applies.
        /// </summary>
        private const string Original = "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko";
        private readonly TestServer _server = new TestServer();

        public WindowsApiTests()
        {
            _server.Pages["/page"] = "<html><body>Page</body></html>";
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// It adapts the agent string for a mode, loads the page, and returns the User-Agent header
        /// of the request that load produced.
        /// </summary>
        private string Agent(IeBrowserCtrl browser, string mode)
        {
            browser.AdaptUserAgent(mode);
            Host.Load(browser, _server.Root + "page");
            return Last.Headers["User-Agent"];
        }

        /// <summary>
        /// It takes the final recorded request by index, so it needs at least one request to exist.
        /// </summary>
        private TestServer.Received Last
        {
            get { return _server.Requests.ToArray()[_server.Requests.Count - 1]; }
        }

        [Fact]
        public void AdaptUserAgentFollowsTheDocumentMode()
        {
            Host.InBrowser(browser =>
            {
                // EmulateIE8 gives a 4.0 compatible agent with MSIE 8.0, and a list such as
                // "IE=9,10" gives the highest listed version, 10.0.
                Assert.Equal("Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 10.0; WOW64; Trident/7.0)", Agent(browser, "EmulateIE8"));
                Assert.Equal("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 10.0; WOW64; Trident/7.0)", Agent(browser, "IE=9,10"));
                Assert.Equal(Original, Agent(browser, "IE=edge"));
                // Spaces, a minor version and a repeated 9 still resolve to MSIE 9.0, while an
                // unrecognised mode leaves the agent unchanged.
                Assert.Equal("Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 10.0; WOW64; Trident/7.0)", Agent(browser, " IE=9.0; 9 "));
                Assert.Equal(Original, Agent(browser, "unknown"));
                // With this flag set, a standards mode such as IE=9 keeps the unmodified agent,
                // but IE=7 is still adapted.
                browser.UseOriginalUserAgentForStandardmodes = true;
                Assert.Equal(Original, Agent(browser, "IE=9"));
                Assert.Equal("Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 10.0; WOW64; Trident/7.0)", Agent(browser, "IE=7"));
                browser.AdaptUserAgent(null);
            });
        }

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateItemMoniker(string lpszDelim, string lpszItem, out IMoniker ppmk);

        /// <summary>
        /// It looks an object up in the running object table, using an item moniker built from the
        /// display name minus its first character, with "!" as the delimiter.
        /// </summary>
        private static object Registered(string displayName)
        {
            GetRunningObjectTable(0, out IRunningObjectTable rot);
            CreateItemMoniker("!", displayName.Substring(1), out IMoniker moniker);
            rot.GetObject(moniker, out object registered);
            return registered;
        }

        [Fact]
        public void RemoteContextRegistersTheBrowserAndItsDocuments()
        {
            Host.InBrowser(browser =>
            {
                browser.IsRunningInRemoteContext = true;
                // Turning on remote context registers the native control under its moniker name.
                // In that state the debug tools are null and user-agent adaptation is ignored.
                Assert.Same(browser.Control, Registered(browser.NativeBrowserMonikerName));
                Assert.Null(browser.DebugTools);
                browser.AdaptUserAgent("EmulateIE8");
                Host.Load(browser, _server.Root + "page");
                Assert.Equal(Original, Last.Headers["User-Agent"]);
                Assert.NotNull(Registered(browser.DocumentMonikerName));
            });
        }

        [Fact]
        public void BrowserVersionIsTheInstalledInternetExplorer()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                key.SetValue("Version", "9.11.19041.0");
                key.DeleteValue("svcVersion", false);
                // Within one browser, BrowserVersion gives Version while svcVersion is missing,
                // and prefers svcVersion once it is written, so the registry is read on each
                // access.
                Host.InBrowser(browser =>
                {
                    Assert.Equal("9.11.19041.0", browser.BrowserVersion);
                    key.SetValue("svcVersion", "11.1.19041.0");
                    Assert.Equal("11.1.19041.0", browser.BrowserVersion);
                    Assert.Equal("Internet Explorer", browser.BrowserEngine);
                });
            }
        }

        [Fact]
        public void CookiesWrittenToWinInetGoWithTheNextRequest()
        {
            var page = new Uri(_server.Root + "page");
            Host.InBrowser(browser =>
            {
                WinInetHelper.SetCookie(page, new Cookie("session", "abc"));
                // This cookie's path is /elsewhere, so it is not sent for /page, and the header
                // holds only the session cookie.
                WinInetHelper.SetCookie(page, new Cookie("other", "1", "/elsewhere"));
                Host.Load(browser, page.AbsoluteUri);
                Assert.Equal("session=abc", Last.Headers["Cookie"]);
                // Writing the cookie again as expired removes it, so the next request carries no
                // Cookie header.
                WinInetHelper.SetCookie(page, new Cookie("session", "abc") { Expired = true });
                Host.Load(browser, page.AbsoluteUri);
                Assert.Null(Last.Headers["Cookie"]);
            });
        }
    }
}
