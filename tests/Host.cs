/*
 * Runs every test on one background STA thread whose WPF Dispatcher loop also pumps WinForms
 * messages, and serves pages from a local HTTP listener. The static constructor starts that
 * thread; Run queues a body to it and blocks the calling test thread until the body ends, then
 * rethrows the body's exception or the first unhandled WinForms exception. InBrowser, Browser and
 * Load build on Run, and inside a body Pump nests a dispatcher frame so browser events can arrive
 * while the test waits. TestServer answers from its Pages and Headers maps on its own thread and
 * records each request in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.model.api.runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IeBrowserCtrlTests
{
    /// <summary>
    /// The WPF host's part: one UI thread whose Dispatcher loop pumps WinForms, where every
    /// control is made and used.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Actions queued by Run and taken only on the UI thread, by the timer tick below.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        /// <summary>
        /// Unhandled WinForms exceptions from the UI thread. It is touched only on that thread and
        /// cleared at the start of each Run, so a body reports only its own errors.
        /// </summary>
        private static readonly List<Exception> Errors = new List<Exception>();

        static Host()
        {
            // The thread must be STA to host the browser's COM control. As a background thread it
            // does not keep the test process alive.
            var thread = new Thread(() =>
            {
                Application.ThreadException += (sender, e) => Errors.Add(e.Exception);
                // Created on this thread before Dispatcher.Run, so its ticks fire on this thread's
                // dispatcher.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
                timer.Tick += (sender, e) =>
                {
                    // The stop matters. An action that calls Pump nests a dispatcher frame, and
                    // without the stop this tick would fire inside that frame and start the next
                    // queued action in the middle of the current one.
                    timer.Stop();
                    Application.DoEvents();
                    while (Work.TryTake(out Action action))
                    {
                        action();
                    }
                    timer.Start();
                };
                timer.Start();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs body on the UI thread; fails with its exception or one the UI thread met.
        /// </summary>
        public static void Run(Action body)
        {
            // Written on the UI thread and read on the calling thread only after done is set.
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                Errors.Clear();
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    error = e;
                }
                // An exception thrown by body wins; otherwise the first exception WinForms
                // reported while body ran is used.
                error = error ?? Errors.FirstOrDefault();
                done.Set();
            });
            // Run must not be called from the UI thread itself: the wait would block the tick that
            // runs the action, and the assertion would fail after 60 seconds.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The UI thread did not finish.");
            if (error != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the UI thread's stack trace in
                // the test failure.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs body on the UI thread with a new browser in a window, disposed afterwards.
        /// </summary>
        public static void InBrowser(Action<IeBrowserCtrl> body)
        {
            Run(() =>
            {
                IeBrowserCtrl browser = Browser();
                body(browser);
                browser.Dispose();
            });
        }

        /// <summary>
        /// Pumps the Dispatcher and WinForms until condition holds or the time is up.
        /// </summary>
        public static bool Pump(Func<bool> condition, int milliseconds = 10000)
        {
            // Must run on the UI thread, inside a Run body. The nested frame keeps dispatching, so
            // browser events and their handlers run while the caller waits.
            var frame = new DispatcherFrame();
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            timer.Tick += (sender, e) =>
            {
                Application.DoEvents();
                // The frame ends on the first tick where condition holds or the deadline has
                // passed. Even a condition that is already true waits for one tick of about 10 ms.
                frame.Continue = !condition() && DateTime.Now < end;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            // Returns condition's value after the frame ends, so a timeout returns false. Callers
            // that only want a delay pass a condition that never holds.
            return condition();
        }

        /// <summary>
        /// Navigates and pumps until the top-level page has loaded.
        /// </summary>
        public static void Load(IeBrowserCtrl browser, string url)
        {
            bool loaded = false;
            // Using |= with TopLevel ignores frame loads, so only the top-level document ends the
            // wait.
            EventHandler<IDomContentLoadedEventArgs> handler = (sender, e) => loaded |= e.TopLevel;
            browser.DomContentLoaded += handler;
            browser.Navigate(url);
            Assert.True(Pump(() => loaded), "Not loaded: " + url);
            // Removed so that later loads in the same test do not set this closure's flag.
            browser.DomContentLoaded -= handler;
        }

        /// <summary>
        /// A window with the browser's control docked, closed with the browser.
        /// </summary>
        public static IeBrowserCtrl Browser()
        {
            var browser = new IeBrowserCtrl();
            var form = new Form();
            var control = (Control)browser.Control;
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            // Disposing the browser's control closes the window, which lets InBrowser clean up
            // both with one Dispose call.
            control.Disposed += (sender, e) => form.Close();
            return browser;
        }
    }

    /// <summary>
    /// A web server on 127.0.0.1 that serves Pages and records what it gets.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped so that HttpListener can
            // bind that same port on 127.0.0.1.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Root { get; }
        /// <summary>
        /// Path (without query) to the reply's body; a missing path answers 404.
        /// </summary>
        public ConcurrentDictionary<string, string> Pages { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Path to extra response headers.
        /// </summary>
        public ConcurrentDictionary<string, string[]> Headers { get; } = new ConcurrentDictionary<string, string[]>();
        public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, and that ends this
                    // thread.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                string body = new StreamReader(request.InputStream).ReadToEnd();
                // Recorded before the delay and the page lookup, so slow and 404 requests also
                // appear in Requests, in arrival order.
                Requests.Enqueue(new Received(request.HttpMethod, request.Url.PathAndQuery, request.Headers, body));
                string path = request.Url.AbsolutePath;
                // Requests are served one at a time on this thread, so a slow page also delays any
                // request queued behind it. "/slowest" also starts with "/slow" and waits 6000 ms;
                // every other /slow path waits 1500 ms.
                if (path.StartsWith("/slow"))
                {
                    Thread.Sleep(path == "/slowest" ? 6000 : 1500);
                }
                foreach (string header in Headers.TryGetValue(path, out string[] headers) ? headers : new string[0])
                {
                    // Each entry is a whole "Name: value" line, the form
                    // WebHeaderCollection.Add(string) takes.
                    context.Response.Headers.Add(header);
                }
                // page stays null when the path is missing, so a 404 reply gets the body "not
                // found".
                context.Response.StatusCode = Pages.TryGetValue(path, out string page) ? 200 : 404;
                byte[] bytes = Encoding.UTF8.GetBytes(page ?? "not found");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public class Received
        {
            public Received(string method, string pathAndQuery, System.Collections.Specialized.NameValueCollection headers, string body)
            {
                Method = method;
                PathAndQuery = pathAndQuery;
                // Copied, so the headers stay readable after the response is closed.
                Headers = new System.Collections.Specialized.NameValueCollection(headers);
                Body = body;
            }

            public string Method { get; }
            public string PathAndQuery { get; }
            public System.Collections.Specialized.NameValueCollection Headers { get; }
            public string Body { get; }
        }
    }
}
