/*
 * These tests check how the browser control and page script work together: the host calls script
 * functions, script reaches the host's external object, and script errors, window.open and
 * window.close come back as host events. Each test registers page bodies on a local TestServer by
 * path, then runs its checks inside Host.InBrowser against a control that loads them. xUnit
 * creates a new class instance for each test, so each test gets its own server, and Dispose shuts
 * that server down afterwards.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.browser.ie;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.model.api.runtime;
using Xunit;

namespace IeBrowserCtrlTests
{
    public class ScriptTests : IDisposable
    {
        /// <summary>
        /// Page bodies must be registered before Host.Load requests them, because the server
        /// answers each path from this dictionary.
        /// </summary>
        private readonly TestServer _server = new TestServer();

        public void Dispose()
        {
            _server.Dispose();
        }


        [Fact]
        public void PageScriptsRunAndTheHostCallsThem()
        {
            // The library reads a global offset that only the inline script on the page defines,
            // so add works only once both scripts have loaded.
            _server.Pages["/lib.js"] = "function add(a, b) { return a + b + offset; }";
            _server.Pages["/page"] = "<script src='lib.js'></script><script>var offset = 1; function fail() { throw new Error('broken'); }</script>";
            Host.InBrowser(browser =>
            {
                Host.Load(browser, _server.Root + "page");
                Assert.NotNull(browser.JavascriptObject);
                // With offset 1, add(2, 3) gives 2 + 3 + 1 = 6, and script numbers come back as
                // doubles, hence 6d.
                Assert.Equal(6d, browser.EvaluateScriptAsync("add", new object[] { 2, 3 }).Result.Result);
                browser.ExecuteScript("offset = 10;");
                // After the global changes to 10, the same call gives 2 + 3 + 10 = 15, so
                // evaluation reads live page state rather than state from load time.
                Assert.Equal(15d, browser.EvaluateScript("add", new object[] { 2, 3 }).Result);
                // A thrown script error is reported as an unsuccessful response that carries the
                // message text, not as a .NET exception.
                IJavascriptResponse failed = browser.EvaluateScript("fail", null);
                Assert.False(failed.Success);
                Assert.Contains("broken", (string)failed.Result);
            });
        }

        [Fact]
        public void InvokeJsObjectMethodCallsByReflection()
        {
            Host.InBrowser(browser =>
            {
                // The first argument is a plain .NET string, and the method is found by name on
                // it, so ToUpperInvariant turns "abc" into "ABC".
                Assert.Equal("ABC", browser.InvokeJsObjectMethod("abc", "ToUpperInvariant", null).Result);
                Assert.False(browser.InvokeJsObjectMethod("abc", "Missing", null).Success);
            });
        }

        [Fact]
        public void ScriptErrorsReachTheHostAndTheDebugTools()
        {
            _server.Pages["/page"] = "<script>\nvar a = 1;\nundefinedFunction();\n</script>";
            Host.InBrowser(browser =>
            {
                var errors = new List<string>();
                browser.JavascriptError += errors.Add;
                Host.Load(browser, _server.Root + "page");
                browser.ExecuteScript("alsoUndefined();");
                // One error comes from page load and one from ExecuteScript; both reach the
                // handler, and the debug document records the same two.
                Assert.Equal(2, errors.Count);
                Assert.Matches("undefinedFunction.*\\(" + _server.Root + "page, line 3, character \\d+\\)", errors[0]);
                Assert.Equal(2, ((IeHtmlDocument)browser.DebugTools.Document).ScriptErrors.Count);
            });
        }

        [Fact]
        public void ScriptsSeeTheHostsExternal()
        {
            _server.Pages["/page"] = "<script>window.external.Ready('from page');</script>";
            Host.InBrowser(browser =>
            {
                var external = new External();
                var available = new List<string>();
                browser.ScriptObjectAvailable += (s, e) => available.Add(e.Url);
                // The external must be set before loading, because the page calls
                // window.external.Ready while it loads.
                browser.SetExternal(external);
                Host.Load(browser, _server.Root + "page");
                // The test expects the external's event, raised with the script's argument, to
                // reappear on the browser's ScriptObjectAvailable.
                Assert.Equal(new[] { "from page" }, available);
                browser.SetExternal(null);
                browser.ExecuteScript("function currentExternal() { return window.external; }");
                // Clearing the external makes script see an EmptyWindowExternal instead of null.
                Assert.IsType<EmptyWindowExternal>(browser.EvaluateScript("currentExternal", null).Result);
            });
        }

        [Fact]
        public void WindowOpenRequestsANewWindow()
        {
            _server.Pages["/page"] = "<script>function openIt(url, features) { window.open(url, 'win', features); }</script>";
            Host.InBrowser(browser =>
            {
                var requests = new List<INewWindowRequestedEventArgs>();
                browser.NewWindowRequested += (s, e) => { requests.Add(e); e.Cancel = e.Url.EndsWith("cancelled"); };
                Host.Load(browser, _server.Root + "page");
                // A relative URL resolves against the page, and the features string makes
                // SuggestWindow true.
                browser.EvaluateScript("openIt", new object[] { "other", "width=100" });
                // This call adds no request, since only two are counted. The next request comes
                // from navigating to a frame name that does not exist.
                browser.EvaluateScript("openIt", new object[] { "javascript:void(0)", null });
                browser.Navigate(new NavigateData { Url = _server.Root + "cancelled", TargetFrameName = "nowhere" });
                Assert.Equal(2, requests.Count);
                Assert.Equal(_server.Root + "other", requests[0].Url);
                Assert.Equal(_server.Root + "page", requests[0].Context);
                Assert.True(requests[0].SuggestWindow);
                Assert.False(requests[1].SuggestWindow);
                // The handler cancels any URL ending in "cancelled", so the second request is the
                // one from Navigate.
                Assert.True(requests[1].Cancel);
            });
        }

        [Fact]
        public void NewWindowsNavigateUnderTheirNameOnce()
        {
            _server.Pages["/second"] = "second";
            _server.Pages["/third"] = "third";
            _server.Pages["/page"] = "<script>function openIt(url) { window.open(url, 'win', null); }</script>";
            Host.InBrowser(browser =>
            {
                var windows = new List<IeBrowserCtrl>();
                var failures = new List<INavigationFailedEventArgs>();
                browser.NewWindowRequested += (s, e) =>
                {
                    // Every request gets a fresh control that points back to its opener. These
                    // controls are disposed at the end of the test.
                    var window = Host.Browser();
                    window.Opener = browser;
                    window.NavigationFailed += (sender, failure) => failures.Add(failure);
                    // For "third" this handler returns true, so windows[2] is expected never to
                    // get a location.
                    window.TryNavigateInExistingFrame += data => data.Url.EndsWith("third");
                    windows.Add(window);
                    e.NewWebBrowserCtrl = window;
                };
                Host.Load(browser, _server.Root + "page");
                browser.EvaluateScript("openIt", new object[] { "second" });
                Assert.True(Host.Pump(() => windows[0].LocationUrl == _server.Root + "second"));
                browser.EvaluateScript("openIt", new object[] { "page" });
                Assert.True(Host.Pump(() => windows[0].LocationUrl == _server.Root + "page"));
                Assert.Same(windows[0], failures[0].Browser);
                browser.EvaluateScript("openIt", new object[] { "third" });
                // Because the condition is never true, the pump runs until its limit, which gives
                // any navigation time to happen.
                Host.Pump(() => false, 500);
                Assert.Null(windows[2].LocationUrl);
                windows.ForEach(window => window.Dispose());
            });
        }

        [Fact]
        public void WindowCloseAsksTheHost()
        {
            _server.Pages["/page"] = "";
            Host.InBrowser(browser =>
            {
                int closing = 0;
                browser.Closing += (s, e) => closing++;
                Host.Load(browser, _server.Root + "page");
                browser.ExecuteScript("window.close();");
                Assert.Equal(1, closing);
            });
        }

        public class External : IWindowExternal
        {
            public event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

            public void Ready(string url)
            {
                ScriptObjectAvailable?.Invoke(this, new WebResourceEventArgs(url, true));
            }
        }
    }
}
