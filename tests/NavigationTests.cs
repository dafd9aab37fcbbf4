/*
 * Checks the browser's top-level navigation through a local TestServer: the order of its events,
 * cancelling before any request is sent, turning an over-long URL into a POST, reading the page's
 * text and tracing scripts. The last test checks NavigateData's header parsing on its own, with no
 * browser involved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.browser.ie.controls;
using Xunit;

namespace IeBrowserCtrlTests
{
    public class NavigationTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void NavigateRaisesTheNavigationEventsAndSetsTitleAndLocation()
        {
            _server.Pages["/page"] = "<html><head><title>First page</title></head><body>Hello</body></html>";
            string url = _server.Root + "page";
            Host.InBrowser(browser =>
            {
                var events = new List<string>();
                browser.NavigationStarting += (s, e) => events.Add("NavigationStarting " + e.Url + " " + e.TopLevel);
                browser.NavigationCompleted += (s, e) => events.Add("NavigationCompleted " + e.Url + " " + e.TopLevel);
                browser.DomContentLoaded += (s, e) => events.Add("DomContentLoaded " + e.Url + " " + e.TopLevel);
                browser.Navigate(url);
                // Events from a load arrive only while Pump dispatches; the joined list explains a
                // timeout.
                Assert.True(Host.Pump(() => events.Count == 3), string.Join("; ", events));
                Assert.Equal(new[] { "NavigationStarting " + url + " True", "NavigationCompleted " + url + " True", "DomContentLoaded " + url + " True" }, events);
                Assert.Equal("First page", browser.DocumentTitle);
                Assert.Equal(url, browser.LocationUrl);
            });
        }

        [Fact]
        public void CancelledNavigationStartingStopsTheNavigation()
        {
            _server.Pages["/page"] = "<html><body>Hello</body></html>";
            Host.InBrowser(browser =>
            {
                bool completed = false;
                browser.NavigationStarting += (s, e) => e.Cancel = true;
                browser.NavigationCompleted += (s, e) => completed = true;
                browser.Navigate(_server.Root + "page");
                // Waits the full second on purpose, so a navigation that was cancelled would have
                // time to complete wrongly. The server must not have seen a request.
                Host.Pump(() => completed, 1000);
                Assert.False(completed);
                Assert.Empty(_server.Requests);
            });
        }

        [Fact]
        public void UrlOverTheLimitIsPostedWithoutItsQueryAndKeepsItsFragment()
        {
            _server.Pages["/form"] = "<html><body>Posted</body></html>";
            // A query of more than 2100 characters pushes the URL over the limit, which sends it
            // down the POST path.
            string query = "a=1&b=" + new string('x', 2100);
            string url = _server.Root + "form?" + query + "#intent";
            Host.InBrowser(browser =>
            {
                string started = null;
                browser.NavigationStarting += (s, e) => started = e.Url;
                browser.Navigate(url);
                Assert.True(Host.Pump(() => browser.LocationUrl != null));
                // NavigationStarting reports the URL with its query removed but its fragment kept.
                Assert.Equal(_server.Root + "form#intent", started);
            });
            // Checked after InBrowser returns, once the UI thread has finished. The query becomes
            // the form-encoded body of a POST to the bare path.
            TestServer.Received request = _server.Requests.Single();
            Assert.Equal("POST", request.Method);
            Assert.Equal("/form", request.PathAndQuery);
            Assert.Equal(query, request.Body);
            Assert.Equal("application/x-www-form-urlencoded", request.Headers["Content-Type"]);
        }

        [Fact]
        public void GetDocumentTextAsyncReturnsThePage()
        {
            string html = "<html><body><p>Some text</p></body></html>";
            _server.Pages["/page"] = html;
            Host.InBrowser(browser =>
            {
                bool loaded = false;
                browser.DomContentLoaded += (s, e) => loaded = true;
                browser.Navigate(_server.Root + "page");
                Assert.True(Host.Pump(() => loaded));
                // Result blocks the UI thread, so this expects the text to be available without
                // further pumping.
                Assert.Equal(html, browser.GetDocumentTextAsync().Result);
            });
        }

        [Fact]
        public void EvaluateScriptTracesEveryParameter()
        {
            var listener = new RecordingTraceListener();
            // Trace.Listeners is process-wide, so the listener is removed in finally even if the
            // body fails.
            Trace.Listeners.Add(listener);
            try
            {
                Host.InBrowser(browser =>
                {
                    browser.EvaluateScript("f", new object[] { "one", "two", "three" });
                });
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Parameters are numbered from 1, and each one follows " ,".
            Assert.Contains(listener.Lines, line => line.Contains("Script=f ,Param1=one ,Param2=two ,Param3=three"));
        }

        [Fact]
        public void NavigateDataParsesAndJoinsHeaders()
        {
            var data = new NavigateData();
            // Lines are split on CRLF. Each line splits at its first colon, with name and value
            // trimmed, so "X-Custom:  value: with colon " gives "value: with colon". The blank
            // line and "broken line", which has no colon, are dropped, and so is the null call.
            data.AddHeaders("Content-Type: text/plain\r\nX-Custom:  value: with colon \r\n\r\nbroken line");
            data.AddHeaders(null);
            // Names match without regard to case. This replaces Content-Type's value but keeps the
            // first spelling of the name, leaving two headers.
            data.AddHeaders("content-type: application/json");
            Assert.Equal(2, data.Headers.Count);
            Assert.Equal("value: with colon", data.Headers["X-Custom"]);
            // HeaderString writes each header as "Name: value" followed by CRLF.
            Assert.Equal("Content-Type: application/json\r\nX-Custom: value: with colon\r\n", data.HeaderString);
        }

        private class RecordingTraceListener : TraceListener
        {
            public List<string> Lines { get; } = new List<string>();

            public override void Write(string message)
            {
                // Locked because trace output can come from any thread.
                lock (Lines) Lines.Add(message);
            }

            public override void WriteLine(string message)
            {
                lock (Lines) Lines.Add(message);
            }
        }
    }
}
