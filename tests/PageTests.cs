/*
 * Checks the browser's page-level behaviour against a local TestServer whose page, other and slow
 * paths every test can use. It covers frame loading and aborts, failure codes, history, refresh,
 * stop, title, security level, keys, zoom, downloads, leaving a page, favicons, debug tools and
 * ready state. Each test runs on the UI thread through Host, and events arrive only while
 * Host.Pump or Host.Load dispatches. The slow paths rely on the server's 1500 ms and 6000 ms
 * delays to keep a load in progress long enough to act on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxBrowserUtil;
using BrowserUtil;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.model.api.runtime;
using Xunit;

namespace IeBrowserCtrlTests
{
    public class PageTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public PageTests()
        {
            // xUnit makes a new instance for each test, so each test gets its own server with
            // these pages.
            _server.Pages["/page"] = "<html><head><title>Page</title></head><body>Page</body></html>";
            _server.Pages["/other"] = "<html><body>Other</body></html>";
            _server.Pages["/slow"] = "<html><body>Slow</body></html>";
        }

        public void Dispose()
        {
            _server.Dispose();
        }


        [Fact]
        public void FramesLoadBeforeTheirPageAndACancelledFrameShowsTheAbortMessage()
        {
            _server.Pages["/frames"] = "<iframe src=\"page\" name=\"a\"></iframe><iframe src='other' name='b'></iframe>";
            Host.InBrowser(browser =>
            {
                var loaded = new List<string>();
                browser.NavigationStarting += (s, e) =>
                {
                    if (e.Url.EndsWith("other"))
                    {
                        e.Cancel = true;
                        e.AbortMessage = "Blocked";
                    }
                };
                browser.DomContentLoaded += (s, e) => loaded.Add(e.Url + " " + e.TopLevel);
                Host.Load(browser, _server.Root + "frames");
                // A cancelled frame with an AbortMessage loads "about:" followed by that message.
                // The two frames may finish in either order, so they are sorted, while the top
                // page must come third, after both frames.
                Assert.Equal(new[] { "about:Blocked False", _server.Root + "page False" }, loaded.Take(2).OrderBy(l => l));
                Assert.Equal(_server.Root + "frames True", loaded[2]);
                Assert.DoesNotContain(_server.Requests, r => r.PathAndQuery == "/other");
            });
        }

        [Fact]
        public void FailuresAreReportedWithTheirCode()
        {
            string file = Path.GetTempFileName();
            Host.InBrowser(browser =>
            {
                var failures = new List<string>();
                // ErrorCode is an HTTP status for a server answer and a name for other failures.
                browser.NavigationFailed += (s, e) => failures.Add(e.Url + " " + e.ErrorCode);
                browser.Navigate(_server.Root + "missing");
                Assert.True(Host.Pump(() => failures.Count == 1));
                // An unknown scheme and a file URL are both expected to fail as UNKNOWN_PROTOCOL.
                // GetTempFileName creates the file, so that failure does not come from a missing
                // file.
                browser.Navigate("unknown:thing");
                Assert.True(Host.Pump(() => failures.Count == 2));
                string fileUrl = new Uri(file).AbsoluteUri;
                browser.Navigate(fileUrl);
                Assert.True(Host.Pump(() => failures.Count == 3));
                Assert.Equal(new[] { _server.Root + "missing 404", "unknown:thing UNKNOWN_PROTOCOL", fileUrl + " UNKNOWN_PROTOCOL" }, failures);
            });
        }

        [Fact]
        public void BackReturnsToThePreviousPage()
        {
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "page");
                Assert.False(browser.CanGoBack);
                Host.Load(browser, _server.Root + "other");
                Assert.True(browser.CanGoBack);
                browser.Back();
                // Back is asynchronous, so the pump waits until both the old URL is shown and no
                // earlier history entry remains.
                Assert.True(Host.Pump(() => browser.LocationUrl == _server.Root + "page" && !browser.CanGoBack));
            });
        }

        [Fact]
        public void CompleteRefreshLoadsThePageAgainWithoutNavigationEvents()
        {
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "page");
                int navigations = 0;
                browser.NavigationStarting += (s, e) => navigations++;
                browser.Refresh(true);
                // A second server request shows the refresh went out. The extra 300 ms gives a
                // late NavigationStarting time to arrive before the count is checked.
                Assert.True(Host.Pump(() => _server.Requests.Count == 2));
                Host.Pump(() => false, 300);
                Assert.Equal(0, navigations);
                Assert.Equal("no-cache", _server.Requests.Last().Headers["Pragma"]);
            });
        }

        [Fact]
        public void StopEndsTheLoadInProgress()
        {
            Host.InBrowser(browser =>
            {
                bool completed = false;
                browser.NavigationCompleted += (s, e) => completed = true;
                browser.Navigate(_server.Root + "slow");
                // Called right after Navigate, while the server still holds the 1500 ms reply. The
                // 2500 ms pump runs past that delay, so a completion that survived Stop would be
                // seen.
                browser.Stop();
                Host.Pump(() => completed, 2500);
                Assert.False(completed);
            });
        }

        [Fact]
        public void PageWithoutTitleIsTitledByItsUrl()
        {
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "other");
                Assert.Equal(_server.Root + "other", browser.DocumentTitle);
            });
        }

        [Fact]
        public void HttpPageIsUnsecure()
        {
            Host.InBrowser(browser =>
            {
                // Set to Mixed first so the assertion shows that the load itself sets the level.
                browser.SecurityLevel = SecurityEncryptionLevel.Mixed;
                Host.Load(browser, _server.Root + "page");
                Assert.Equal(SecurityEncryptionLevel.Unsecure, browser.SecurityLevel);
            });
        }

        [Fact]
        public void UserKeysReachTheHost()
        {
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "page");
                var events = new List<string>();
                browser.UserRefresh += (s, e) => events.Add("Refresh " + e.Completely);
                browser.UserNewWindow += (s, e) => events.Add("NewWindow");
                // OnKeyDown is protected on Control, so it is called through reflection to feed
                // keys as if they were typed.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (Keys keys in new[] { Keys.F5, Keys.Control | Keys.F5, Keys.Control | Keys.N, Keys.Control | Keys.Oemplus })
                {
                    keyDown.Invoke(browser.Control, new object[] { new KeyEventArgs(keys) });
                }
                // F5 and Ctrl+F5 raise UserRefresh with Completely false and true, Ctrl+N raises
                // UserNewWindow, and Ctrl+plus raises no event but leaves OpticalZoom at 110.
                Assert.Equal(new[] { "Refresh False", "Refresh True", "NewWindow" }, events);
                Assert.Equal(110, browser.OpticalZoom);
            });
        }

        [Fact]
        public void ZoomSetBeforeAPageIsAppliedWhenItLoads()
        {
            Host.InBrowser(browser =>
            {
                var native = (AxNativeBrowser)browser.Control;
                browser.DpiScaleFactor = 1.5;
                browser.OpticalZoom = 120;
                // Before a page loads, the native control stays at 100. On load it gets
                // OpticalZoom times DpiScaleFactor, 120 times 1.5 = 180.
                Assert.Equal(100, native.OpticalZoom);
                Host.Load(browser, _server.Root + "page");
                Assert.Equal(180, native.OpticalZoom);
                browser.FontSize = FontSize.Largest;
                object input = null, output = null;
                // Reads the text size back through the native zoom command; Largest is expected to
                // report 4.
                native.ExecWB(OLECMDID.OLECMDID_ZOOM, OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref input, ref output);
                Assert.Equal(4, output);
            });
        }

        [Fact]
        public void AttachmentRaisesFileDownloadAndLeavesThePage()
        {
            _server.Pages["/file"] = "data";
            _server.Headers["/file"] = new[] { "Content-Disposition: attachment; filename=data.txt" };
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "page");
                IFileDownloadEventArgs download = null;
                // FileDownload may be raised more than once, so only the first is kept.
                browser.FileDownload += (s, e) => download = download ?? e;
                browser.Navigate(_server.Root + "file");
                Assert.True(Host.Pump(() => download != null));
                Assert.Equal(0, download.Progress);
                Assert.Equal(_server.Root + "file", download.Url);
                // An attachment does not replace the page being shown.
                Assert.Equal(_server.Root + "page", browser.LocationUrl);
            });
        }

        [Fact]
        public void LeavingWaitsForTheDownloadThenNavigatesToBlank()
        {
            Host.InBrowser(browser =>
            {
                bool? before = null, left = null;
                // With nothing loading, the callback runs at once with true.
                browser.TryLeavePage(result => before = result);
                Assert.True(before);
                Host.Load(browser, _server.Root + "page");
                browser.Navigate(_server.Root + "slow");
                Host.Pump(() => false, 300);
                browser.TryLeavePage(result => left = result);
                // While the slow page is still loading, the callback is held back. It is called
                // later with true, after the browser has navigated to about:blank.
                Assert.Null(left);
                Assert.True(Host.Pump(() => left != null));
                Assert.True(left);
                Assert.Equal("about:blank", browser.LocationUrl);
            });
        }

        [Fact]
        public void LeavingADownloadPastFiveSecondsIsForcedOnce()
        {
            _server.Pages["/slowest"] = "<html><body>Slowest</body></html>";
            Host.InBrowser(browser =>
            {
                int calls = 0;
                Host.Load(browser, _server.Root + "page");
                browser.Navigate(_server.Root + "slowest");
                // Lets the 6000 ms request get under way before leaving.
                Host.Pump(() => false, 300);
                browser.TryLeavePage(result => calls++);
                // The callback must come within Pump's 10 s default even though the reply needs 6
                // s. The further 1500 ms checks that it is not called a second time.
                Assert.True(Host.Pump(() => calls > 0));
                Host.Pump(() => false, 1500);
                Assert.Equal(1, calls);
            });
        }

        [Fact]
        public void FaviconIsTheIconLinkElseTheOriginsFavicon()
        {
            _server.Pages["/icon"] = "<html><head><link rel=\"shortcut icon\" href=\"img/i.png\"></head></html>";
            Host.InBrowser(browser =>
            {
                var icons = new List<string>();
                browser.FaviconUrlChanged += (s, e) => { lock (icons) icons.Add(e.Url); };
                Host.Load(browser, _server.Root + "icon");
                Assert.True(Host.Pump(() => icons.Count == 1));
                Host.Load(browser, _server.Root + "other");
                Assert.True(Host.Pump(() => icons.Count == 2));
                // A link icon's href resolves against the page URL; a page without one falls back
                // to favicon.ico at the origin's root.
                Assert.Equal(new[] { _server.Root + "img/i.png", _server.Root + "favicon.ico" }, icons);
            });
        }

        [Fact]
        public void DebugToolsFollowTheDocumentUntilDispose()
        {
            // Uses Run rather than InBrowser so the browser can be disposed inside the body and
            // DebugTools checked afterwards.
            Host.Run(() =>
            {
                IeBrowserCtrl browser = Host.Browser();
                var native = (AxNativeBrowser)browser.Control;
                Host.Load(browser, _server.Root + "page");
                Assert.Same(native.document, browser.DebugTools.NativeDocument);
                browser.Dispose();
                Assert.Null(browser.DebugTools.NativeDocument);
            });
        }

        [Fact]
        public void ReadyStateAndBusyFollowTheLoad()
        {
            Host.InBrowser(browser =>
            {
                browser.Navigate(_server.Root + "slow");
                // The slow page's 1500 ms delay keeps the browser busy and loading long enough to
                // be seen before it turns idle and complete.
                Assert.True(Host.Pump(() => browser.Busy && browser.ReadyState == WebBrowserReadyState.Loading));
                Assert.True(Host.Pump(() => !browser.Busy && browser.ReadyState == WebBrowserReadyState.Complete));
            });
        }
    }
}
