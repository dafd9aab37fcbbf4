// Stand-in for the native Internet Explorer control (the WebBrowser ActiveX control): a plain
// WinForms Control that renders nothing. It fetches pages with System.Net and raises the
// control's events in Internet Explorer's order, on the thread that made it. Page scripts run in
// Jint, one engine per document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrowserUtil;
using Jint;
using Jint.Runtime;

namespace AxBrowserUtil
{
    public class AxNativeBrowser : Control
    {
        private const int INET_E_UNKNOWN_PROTOCOL = -2146697203;
        private const int INET_E_DOWNLOAD_FAILURE = -2146697208;
        private const int CSC_NAVIGATEBACK = 2;
        private const uint NWMF_SUGGESTWINDOW = 0x40000;
        private const int URLMON_OPTION_USERAGENT = 0x10000001;

        private readonly SynchronizationContext _thread;
        private readonly BrowserWindow _top;
        private readonly List<string> _history = new List<string>();
        private int _backLoad = -1;
        private int _opticalZoom = 100;
        private object _textSize = 2;
        private object _external;

        public AxNativeBrowser()
        {
            // Control's constructor installs the WinForms context of this thread.
            _thread = SynchronizationContext.Current;
            _top = new BrowserWindow(this, null);
        }

        public event INativeBrowserEvents_BeforeNavigate2EventHandler BeforeNavigate2;
        public event INativeBrowserEvents_DocumentCompleteEventHandler DocumentComplete;
        public event INativeBrowserEvents_FileDownloadEventHandler FileDownload;
        public event INativeBrowserEvents_NavigateComplete2EventHandler NavigateComplete2;
        public event INativeBrowserEvents_NavigateErrorEventHandler NavigateError;
        public event INativeBrowserEvents_NewWindow3EventHandler NewWindow3;
        public event EventHandler OnUserNewWindow;
        public event EventHandler OnUserRefresh;
        public event EventHandler OnUserRefreshCompletely;
        public event INativeBrowserEvents_SetSecureLockIconEventHandler SetSecureLockIcon;
        public event INativeBrowserEvents_TitleChangeEventHandler TitleChange;
        public event INativeBrowserEvents_WindowClosingEventHandler WindowClosing;
        public event INativeBrowserEvents_OnScriptErrorEventHandler OnScriptError;
        public event EventHandler DownloadBegin;
        public event EventHandler DownloadComplete;
        public event EventHandler OnUserZoomChanged;
        public event INativeBrowserEvents_CommandStateChangeEventHandler CommandStateChange;

        /// <summary>
        /// The browser's dispatch object, pDisp of its top-level events.
        /// </summary>
        public object Application { get { return _top; } }
        public object document { get { return _top.Document; } }
        public WebBrowserReadyState ReadyState { get; private set; }
        public bool Busy { get; private set; }
        public string LocationURL { get; private set; }
        public bool IgnoreScriptErrors { get; set; }
        public bool EnableElementEvents { get; set; }
        public bool RegisterAsBrowser { get; set; }

        /// <summary>
        /// Zoom in percent; setting it fails while no page has loaded.
        /// </summary>
        public int OpticalZoom
        {
            get { return _opticalZoom; }
            set
            {
                if (_top.Document == null)
                    throw new COMException("No document to zoom.", INET_E_DOWNLOAD_FAILURE);
                _opticalZoom = value;
            }
        }

        public void Navigate2(ref object URL)
        {
            Navigate(_top, URL as string, null, null, null, null);
        }

        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            string target = TargetFrameName as string;
            BrowserWindow window = string.IsNullOrEmpty(target) ? _top : _top.Find(target);
            if (window == null)
            {
                RequestWindow(URL as string, target, 0);
                return;
            }
            Navigate(window, URL as string, Flags, target, PostData as byte[], Headers as string);
        }

        /// <summary>
        /// Loads the current page again, with no navigation events; level 3 bypasses caches.
        /// </summary>
        public void Refresh2(ref object level)
        {
            string url = _top.Url;
            if (url == null)
                return;
            int load = BeginLoad(_top);
            string headers = level is int completely && completely == 3 ? "Pragma: no-cache\r\n" : null;
            Task.Run(() =>
            {
                Page page = Fetch(url, null, headers);
                _thread.Post(state =>
                {
                    if (load != _top.Load)
                        return;
                    if (page.Error == 0)
                    {
                        _top.Document = NewDocument(url, page.Text);
                    }
                    EndLoad(_top);
                }, null);
            });
        }

        public void GoBack()
        {
            if (_history.Count < 2)
                throw new COMException("No previous page.", INET_E_DOWNLOAD_FAILURE);
            int before = _top.Load;
            Navigate(_top, _history[_history.Count - 2], null, null, null, null);
            if (_top.Load != before)
            {
                _backLoad = _top.Load;
            }
        }

        /// <summary>
        /// Loads in progress raise no further events.
        /// </summary>
        public void Stop()
        {
            _top.Invalidate();
            if (Busy)
            {
                Busy = false;
                ReadyState = WebBrowserReadyState.Complete;
            }
        }

        public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut)
        {
            // Only the zoom command has an effect in this stub, and it only stores or hands back
            // the value; the Internet Explorer control also carries out its other OLECMDID
            // commands, such as printing or refreshing.
            if (cmdID == OLECMDID.OLECMDID_ZOOM)
            {
                if (pvaIn != null)
                {
                    _textSize = pvaIn;
                }
                else
                {
                    pvaOut = _textSize;
                }
            }
        }

        /// <summary>
        /// Calls the page's global function.
        /// </summary>
        public object InvokeScript(string name, object[] args)
        {
            return _top.Document.Script.Invoke(name, args ?? new object[0]).ToObject();
        }

        public void ExecScript(string code)
        {
            Exception error = Execute(_top.Document, code, _top.Url);
            if (error != null)
                throw error;
        }

        /// <summary>
        /// The page script's global object.
        /// </summary>
        public object GetScript()
        {
            return _top.Document?.Script.Global;
        }

        public string GetDocumentText()
        {
            return _top.Document?.Text;
        }

        public void SetDocumentText(string text)
        {
            _top.Document = NewDocument(_top.Url, text);
        }

        /// <summary>
        /// Scripts see the object as window.external.
        /// </summary>
        public void SetExternal(object external)
        {
            _external = external;
            _top.Document?.Script.SetValue("external", external);
        }

        /// <summary>
        /// User input, as Internet Explorer's control reports it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyData)
            {
                case Keys.F5:
                    OnUserRefresh?.Invoke(this, EventArgs.Empty);
                    break;
                case Keys.Control | Keys.F5:
                    OnUserRefreshCompletely?.Invoke(this, EventArgs.Empty);
                    break;
                case Keys.Control | Keys.N:
                    OnUserNewWindow?.Invoke(this, EventArgs.Empty);
                    break;
                case Keys.Control | Keys.Oemplus:
                case Keys.Control | Keys.Add:
                    _opticalZoom += 10;
                    OnUserZoomChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case Keys.Control | Keys.OemMinus:
                case Keys.Control | Keys.Subtract:
                    _opticalZoom -= 10;
                    OnUserZoomChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        internal void Navigate(BrowserWindow window, string url, object flags, string target, byte[] postData, string headers)
        {
            var before = new INativeBrowserEvents_BeforeNavigate2Event
            {
                pDisp = window,
                uRL = url,
                flags = flags,
                targetFrameName = target,
                postData = postData,
                headers = headers
            };
            int previousLoad = window.Load;
            BeforeNavigate2?.Invoke(this, before);
            if (before.cancel)
            {
                // A frame whose navigation nobody replaced no longer holds up its page.
                if (window.Load == previousLoad)
                {
                    window.Release();
                    // A window opened for a script shows its blank page when its first
                    // navigation does not take place.
                    if (window.Opened && window.Document == null)
                    {
                        int blank = BeginLoad(window);
                        _thread.Post(state => Loaded(window, blank, "about:blank", new Page("")), null);
                    }
                }
                return;
            }
            int load = BeginLoad(window);
            Task.Run(() =>
            {
                Page page = Fetch(url, postData, headers);
                _thread.Post(state => Loaded(window, load, url, page), null);
            });
        }

        private int BeginLoad(BrowserWindow window)
        {
            window.Invalidate();
            if (window == _top)
            {
                ReadyState = WebBrowserReadyState.Loading;
                Busy = true;
                DownloadBegin?.Invoke(this, EventArgs.Empty);
            }
            return window.Load;
        }

        private void EndLoad(BrowserWindow window)
        {
            if (window == _top)
            {
                ReadyState = WebBrowserReadyState.Complete;
                Busy = false;
                DownloadComplete?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                window.Release();
            }
        }

        private void Loaded(BrowserWindow window, int load, string url, Page page)
        {
            if (load != window.Load)
                return;
            bool topLevel = window == _top;
            if (page.Error != 0)
            {
                NavigateError?.Invoke(this, new INativeBrowserEvents_NavigateErrorEvent { pDisp = window, uRL = url, statusCode = page.Error });
                EndLoad(window);
                return;
            }
            var download = new INativeBrowserEvents_FileDownloadEvent { activeDocument = !page.Attachment };
            FileDownload?.Invoke(this, download);
            if (page.Attachment || download.cancel)
            {
                EndLoad(window);
                return;
            }
            window.Url = url;
            window.Document = NewDocument(url, page.Text);
            if (topLevel)
            {
                LocationURL = url;
                if (load == _backLoad)
                {
                    _history.RemoveAt(_history.Count - 1);
                }
                else
                {
                    _history.Add(url);
                }
            }
            NavigateComplete2?.Invoke(this, new INativeBrowserEvents_NavigateComplete2Event { pDisp = window, uRL = url });
            if (topLevel)
            {
                bool secure = url.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
                SetSecureLockIcon?.Invoke(this, new INativeBrowserEvents_SetSecureLockIconEvent { secureLockIcon = secure ? 6 : 0 });
                CommandStateChange?.Invoke(this, new INativeBrowserEvents_CommandStateChangeEvent { command = CSC_NAVIGATEBACK, enable = _history.Count > 1 });
                Match title = Regex.Match(page.Text, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                TitleChange?.Invoke(this, new INativeBrowserEvents_TitleChangeEvent { text = title.Success ? title.Groups[1].Value.Trim() : url });
            }
            // Each frame of the page loads as a window of its own; the page completes after them.
            var frames = new List<KeyValuePair<BrowserWindow, string>>();
            // Only iframe tags matched here become frame windows; Internet Explorer also gives
            // each frame element of a frameset a window of its own, with its own navigation
            // events.
            foreach (Match frame in Regex.Matches(page.Text, "<iframe\\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string src = Attribute(frame.Value, "src");
                if (src != null)
                {
                    frames.Add(new KeyValuePair<BrowserWindow, string>(window.AddFrame(Attribute(frame.Value, "name")), new Uri(new Uri(url), src).AbsoluteUri));
                }
            }
            if (topLevel)
            {
                DownloadComplete?.Invoke(this, EventArgs.Empty);
            }
            if (frames.Count == 0)
            {
                Complete(window);
            }
            foreach (var frame in frames)
            {
                Navigate(frame.Key, frame.Value, null, frame.Key.Name, null, null);
            }
        }

        internal void Complete(BrowserWindow window)
        {
            if (window == _top)
            {
                ReadyState = WebBrowserReadyState.Complete;
                Busy = false;
            }
            // This stub runs the page's scripts only after DocumentComplete, in document order;
            // Internet Explorer runs them while it parses the page, before DocumentComplete fires.
            DocumentComplete?.Invoke(this, new INativeBrowserEvents_DocumentCompleteEvent { pDisp = window, uRL = window.Url });
            HtmlDocument document = window.Document;
            foreach (Match script in Regex.Matches(document.Text, "<script\\b([^>]*)>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string src = Attribute(script.Groups[1].Value, "src");
                string source = src == null ? window.Url : new Uri(new Uri(window.Url), src).AbsoluteUri;
                string code = src == null ? script.Groups[2].Value : Fetch(source, null, null).Text;
                if (code != null)
                {
                    Execute(document, code, source);
                }
            }
            window.Release();
        }

        private HtmlDocument NewDocument(string url, string text)
        {
            var script = new Engine();
            script.SetValue("window", script.Global);
            script.SetValue("external", _external);
            script.SetValue("open", new Action<string, string, string>((target, name, features) =>
                RequestWindow(new Uri(new Uri(url), target).AbsoluteUri, name, features != null ? NWMF_SUGGESTWINDOW : 0)));
            script.SetValue("close", new Action(() => WindowClosing?.Invoke(this, new INativeBrowserEvents_WindowClosingEvent())));
            return new HtmlDocument(text, script);
        }

        /// <summary>
        /// Runs code in the document's engine; an error is reported through OnScriptError and
        /// returned.
        /// </summary>
        private Exception Execute(HtmlDocument document, string code, string source)
        {
            try
            {
                document.Script.Execute(code);
                return null;
            }
            catch (Exception e)
            {
                var location = (e as JavaScriptException)?.Location.Start;
                OnScriptError?.Invoke(this, new INativeBrowserEvents_OnScriptErrorEvent
                {
                    pVal = new object[] { "errorLine", location?.Line ?? 0, "errorCharacter", location?.Column ?? 0, "errorCode", 0, "errorMessage", e.Message, "errorUrl", source }
                });
                return e;
            }
        }

        /// <summary>
        /// A script asks for a window: the handler of NewWindow3 may hand in the dispatch object of
        /// another browser, which then navigates to url under the window's name.
        /// </summary>
        private void RequestWindow(string url, string name, uint flags)
        {
            var request = new INativeBrowserEvents_NewWindow3Event { bstrUrl = url, bstrUrlContext = _top.Url, dwFlags = flags };
            NewWindow3?.Invoke(this, request);
            if (!request.cancel && request.ppDisp is BrowserWindow opened)
            {
                opened.Name = name;
                opened.Opened = true;
                opened.Navigate2(url);
            }
        }

        private static string Attribute(string tag, string name)
        {
            Match value = Regex.Match(tag, "\\s" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            return value.Success ? value.Groups[1].Value + value.Groups[2].Value + value.Groups[3].Value : null;
        }

        /// <summary>
        /// about:blank is an empty page, about:TEXT a page of TEXT, res: pages are empty, file:
        /// pages are read; http and https are fetched, through the process-wide hook.
        /// </summary>
        private static Page Fetch(string url, byte[] postData, string headers)
        {
            if (url == null)
                return new Page(INET_E_UNKNOWN_PROTOCOL);
            if (url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                return new Page("");
            if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                return new Page(url.Substring("about:".Length));
            // res: pages load as empty here, unlike Internet Explorer, which reads them from a
            // resource of the named module.
            if (url.StartsWith("res:", StringComparison.OrdinalIgnoreCase))
                return new Page("");
            try
            {
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    return new Page(File.ReadAllText(new Uri(url).LocalPath));
                if (!url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                    return new Page(INET_E_UNKNOWN_PROTOCOL);
                return Request(url, postData, headers);
            }
            catch (Exception)
            {
                return new Page(INET_E_DOWNLOAD_FAILURE);
            }
        }

        private static Page Request(string url, byte[] postData, string headers)
        {
            var requestHeaders = new WebHeaderCollection();
            foreach (string line in (headers ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                requestHeaders.Add(line);
            }
            var agent = new StringBuilder(1024);
            if (requestHeaders["User-Agent"] == null && UrlMkGetSessionOption(URLMON_OPTION_USERAGENT, agent, agent.Capacity, out int agentLength, 0) == 0)
            {
                requestHeaders["User-Agent"] = agent.ToString();
            }
            IHttpTransactionHook hook = InternetSession.TransactionHook;
            if (hook != null && !hook.BeginningTransaction(url, requestHeaders))
                return new Page(INET_E_DOWNLOAD_FAILURE);
            var cookies = new StringBuilder(8192);
            int cookiesLength = cookies.Capacity;
            if (InternetGetCookieEx(url, null, cookies, ref cookiesLength, 0, IntPtr.Zero))
            {
                requestHeaders["Cookie"] = cookies.ToString();
            }
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            foreach (string name in requestHeaders.AllKeys)
            {
                string value = requestHeaders[name];
                switch (name.ToLowerInvariant())
                {
                    case "content-type": request.ContentType = value; break;
                    case "user-agent": request.UserAgent = value; break;
                    case "accept": request.Accept = value; break;
                    case "referer": request.Referer = value; break;
                    case "content-length": break;
                    default: request.Headers[name] = value; break;
                }
            }
            if (postData != null)
            {
                request.Method = "POST";
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(postData, 0, postData.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                var responseHeaders = new WebHeaderCollection();
                foreach (string name in response.Headers.AllKeys)
                {
                    responseHeaders.Add(name, response.Headers[name]);
                }
                if (hook != null && !hook.OnResponse(url, responseHeaders))
                    return new Page(INET_E_DOWNLOAD_FAILURE);
                if ((int)response.StatusCode >= 400)
                    return new Page((int)response.StatusCode);
                // The body is always decoded as UTF-8 here, whatever charset the response
                // declares; Internet Explorer honours the declared charset.
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return new Page(reader.ReadToEnd())
                    {
                        Attachment = (responseHeaders["Content-Disposition"] ?? "").StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
                    };
                }
            }
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, out int pdwBufferLength, int dwReserved);

        [DllImport("wininet.dll", CharSet = CharSet.Ansi)]
        private static extern bool InternetGetCookieEx(string lpszUrl, string lpszCookieName, StringBuilder lpszCookieData, ref int lpdwSize, int dwFlags, IntPtr lpReserved);

        private class Page
        {
            public Page(string text)
            {
                Text = text;
            }

            public Page(int error)
            {
                Error = error;
            }

            public string Text { get; }
            /// <summary>
            /// An HTTP status of 400 or more, or an HRESULT; 0 when the page loaded.
            /// </summary>
            public int Error { get; }
            public bool Attachment { get; set; }
        }
    }

    /// <summary>
    /// The dispatch object of the browser or of one of its frames: pDisp of their events.
    /// </summary>
    public class BrowserWindow
    {
        private readonly AxNativeBrowser _browser;
        private readonly List<BrowserWindow> _frames = new List<BrowserWindow>();
        private BrowserWindow _parent;
        private int _parentLoad;
        private int _pendingFrames;
        private bool _released = true;

        internal BrowserWindow(AxNativeBrowser browser, string name)
        {
            _browser = browser;
            Name = name;
        }

        internal string Name { get; set; }
        internal string Url { get; set; }
        internal HtmlDocument Document { get; set; }
        /// <summary>
        /// Handed to a script's window.open.
        /// </summary>
        internal bool Opened { get; set; }
        /// <summary>
        /// Counts the loads; a load whose number is no longer current raises nothing.
        /// </summary>
        internal int Load { get; private set; }

        public void Navigate2(object url)
        {
            _browser.Navigate(this, url as string, null, Name, null, null);
        }

        internal BrowserWindow Find(string name)
        {
            if (name == Name)
                return this;
            foreach (BrowserWindow frame in _frames)
            {
                BrowserWindow found = frame.Find(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal BrowserWindow AddFrame(string name)
        {
            var frame = new BrowserWindow(_browser, name) { _parent = this, _parentLoad = Load, _released = false };
            _frames.Add(frame);
            _pendingFrames++;
            return frame;
        }

        internal void Invalidate()
        {
            Load++;
            foreach (BrowserWindow frame in _frames)
            {
                frame.Invalidate();
            }
            _frames.Clear();
            _pendingFrames = 0;
        }

        /// <summary>
        /// A frame's first load ended: the page completes once all its frames have.
        /// </summary>
        internal void Release()
        {
            if (_released)
                return;
            _released = true;
            if (_parent.Load == _parentLoad && --_parent._pendingFrames == 0)
            {
                _browser.Complete(_parent);
            }
        }
    }

    /// <summary>
    /// A loaded page as mshtml shows it.
    /// </summary>
    public class HtmlDocument : mshtml.IHTMLDocument2
    {
        internal HtmlDocument(string text, Engine script)
        {
            Text = text;
            Script = script;
        }

        internal string Text { get; }
        internal Engine Script { get; }
        public mshtml.IHTMLElement body { get; } = new HtmlBody();
        /// <summary>
        /// Fixed at complete in this stub, unlike mshtml, where it also reads loading or
        /// interactive while the page loads.
        /// </summary>
        public string readyState { get { return "complete"; } }

        private class HtmlBody : mshtml.IHTMLElement, mshtml.IHTMLElement2
        {
            /// <summary>
            /// Both sizes are fixed at 0 here, unlike mshtml, which reports the size of the body's
            /// content.
            /// </summary>
            public int scrollHeight { get { return 0; } }
            public int scrollWidth { get { return 0; } }
        }
    }
}
