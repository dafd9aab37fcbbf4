/*
 * Checks, against a local TestServer, how the browser lets listeners see and cancel each HTTP
 * request and response. It also checks that cookies from SyncLocalCookies join the request they
 * were looked up for, and that a top-level response's X-UA-Compatible header sets the emulation
 * mode and the User-Agent of the requests that follow. xUnit creates a new instance for each test,
 * so each test gets its own server and disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using Xunit;

namespace IeBrowserCtrlTests
{
    public class InterceptionTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose()
        {
            _server.Dispose();
        }

        private TestServer.Received Request(string path)
        {
            // Takes the last match by prefix, so "/sync/page" also matches "/sync/page?a..." and
            // finds whichever of them came latest.
            return _server.Requests.Last(r => r.PathAndQuery.StartsWith(path));
        }

        [Fact]
        public void ListenersSeeAndCancelRequestsAndResponses()
        {
            _server.Pages["/page"] = "<script src='blocked.js'></script><script src='lib.js'></script>";
            _server.Pages["/lib.js"] = "var loaded = true;";
            _server.Pages["/dropped"] = "dropped";
            Host.InBrowser(browser =>
            {
                var requests = new ConcurrentQueue<string>();
                var responses = new ConcurrentQueue<string>();
                // Records each URL and whether the listener already sees a User-Agent header.
                // Cancelling blocked.js here keeps it from ever reaching the server.
                browser.ResourceDownloadStarting += (s, e) => { requests.Enqueue(e.Url + " " + e.Headers.Contains("User-Agent")); e.Cancel = e.Url.EndsWith("blocked.js"); };
                // Cancelling the response for dropped is expected to fail that navigation exactly
                // once and leave the previous page shown.
                browser.ResourceDownloaded += (s, e) => { responses.Enqueue(e.Url + " " + e.Headers.Contains("Content-Type")); e.Cancel = e.Url.EndsWith("dropped"); };
                int failures = 0;
                browser.NavigationFailed += (s, e) => failures++;
                Host.Load(browser, _server.Root + "page");
                // blocked.js is still announced to the listener before it is cancelled, but it is
                // absent from responses and from the server's log.
                Assert.Equal(new[] { "page", "blocked.js", "lib.js" }.Select(p => _server.Root + p + " True"), requests);
                Assert.Equal(new[] { "page", "lib.js" }.Select(p => _server.Root + p + " True"), responses);
                Assert.DoesNotContain(_server.Requests, r => r.PathAndQuery == "/blocked.js");
                browser.Navigate(_server.Root + "dropped");
                Assert.True(Host.Pump(() => failures == 1));
                Assert.Equal(_server.Root + "page", browser.LocationUrl);
            });
        }

        [Fact]
        public void SyncedCookiesGoWithTheSameRequest()
        {
            _server.Pages["/sync/page"] = "page";
            Host.InBrowser(browser =>
            {
                var looked = new List<string>();
                browser.SyncLocalCookies += url =>
                {
                    looked.Add(url);
                    // The cookie value is the call count. The first and second lookups send
                    // synced=1 and synced=2; the third cookie is expired, so the third request
                    // carries no Cookie header.
                    return new List<Cookie> { new Cookie("synced", looked.Count.ToString(), "/sync") { Expired = looked.Count == 3 } };
                };
                Host.Load(browser, _server.Root + "sync/page");
                Assert.Equal("synced=1", Request("/sync/page").Headers["Cookie"]);
                // The query contains a space. The lookup is expected to get the URL without its
                // query, while the server sees a path starting with "/sync/page?a".
                browser.Navigate(_server.Root + "sync/page?a b");
                Assert.True(Host.Pump(() => looked.Count == 2 && _server.Requests.Count == 2));
                Assert.Equal(_server.Root + "sync/page", looked[1]);
                Assert.Equal("synced=2", Request("/sync/page?a").Headers["Cookie"]);
                Host.Load(browser, _server.Root + "sync/page");
                Assert.Null(Request("/sync/page").Headers["Cookie"]);
            });
        }

        [Fact]
        public void TopLevelResponseSetsTheEmulationModeAndTheAgentOfWhatFollows()
        {
            _server.Pages["/page"] = "<iframe src='frame'></iframe>";
            _server.Headers["/page"] = new[] { "X-UA-Compatible: IE=8" };
            _server.Pages["/frame"] = "frame";
            _server.Headers["/frame"] = new[] { "X-UA-Compatible: IE=edge" };
            Host.InBrowser(browser =>
            {
                browser.IsRunningInRemoteContext = true;
                Host.Load(browser, _server.Root + "page");
                Assert.Equal("IE=8", browser.GetEmulationMode());
                // The request for the page itself goes out before its mode is known. Only the
                // frame's request, made after the IE=8 response, carries an MSIE 8.0 agent.
                Assert.DoesNotContain("MSIE", Request("/page").Headers["User-Agent"]);
                Assert.Contains("MSIE 8.0", Request("/frame").Headers["User-Agent"]);
                browser.AdaptUserAgent(null);
            });
        }

        [Fact]
        public void ResponseWithoutModeGetsTheDefaultOnlyWhenInjectionIsEnabled()
        {
            _server.Pages["/page"] = "page";
            // Uses Run instead of InBrowser so the finally block can reset the injection flag and
            // dispose the browser even when an assertion fails. The flag sits on the process-wide
            // HttpInterceptor.Instance and would otherwise carry over into later tests.
            Host.Run(() =>
            {
                IeBrowserCtrl browser = Host.Browser();
                browser.SetDefaultEmulationMode("IE=9");
                Host.Load(browser, _server.Root + "page");
                Assert.Equal("none", browser.GetEmulationMode());
                HttpInterceptor.Instance.EmulationModeInjectionEnabled = true;
                try
                {
                    Host.Load(browser, _server.Root + "page");
                    Assert.Equal("IE=9", browser.GetEmulationMode());
                    var headers = new WebHeaderCollection();
                    // Called directly: the default mode is added for the URL the browser loaded,
                    // but not for another path on the same server.
                    HttpInterceptor.Instance.OnResponse(_server.Root + "page", headers);
                    Assert.Equal("IE=9", headers["X-UA-Compatible"]);
                    headers = new WebHeaderCollection();
                    HttpInterceptor.Instance.OnResponse(_server.Root + "other", headers);
                    Assert.Null(headers["X-UA-Compatible"]);
                }
                finally
                {
                    HttpInterceptor.Instance.EmulationModeInjectionEnabled = false;
                    browser.Dispose();
                }
            });
        }
    }
}
