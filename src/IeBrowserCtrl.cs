/*
 * Wraps a native ActiveX web browser control (AxNativeBrowser) and turns its COM events into the
 * navigation, download, window and script events of the base browser class. A static HTTP
 * interceptor is started once per process and sends its request, response and document-mode
 * callbacks to whichever instance was made active last, where they drive cookie syncing, resource
 * events and user-agent changes. Each instance first listens only for its first BeforeNavigate2.
 * That handler, sometimes after a detour through about:blank for pop-ups, calls
 * RegisterEventHandlers, which subscribes the remaining native events and joins a shared 300 ms
 * timer. The timer's UpdateReadystate poll keeps ReadyState and Busy current and finishes deferred
 * work: page-leave handshakes, scheduled navigations and detecting when a file download is done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using AxBrowserUtil;
using com.sap.nw.nwbc.browser.ie.util;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.browser.ie.controls
{
    /// <summary>
    /// In a remote context the native browser and its document are made reachable through moniker
    /// names, and document-mode reports from the interceptor rewrite the session user agent.
    /// </summary>
    public class IeBrowserCtrl : SapBrowser, IRemotableWebBrowserCtrl, IEmulationModeHandler
    {
        /// <summary>
        /// Shared timer which periodically polls the ready state of the browser controls.
        /// </summary>
        private class DatabindingTimer
        {
            #region Class members
            /// <summary>
            ///  The DispatcherTimer instance.
            /// </summary>
            private readonly DispatcherTimer _timer = new DispatcherTimer(DispatcherPriority.DataBind)
            { Interval = TimeSpan.FromMilliseconds(300) };

            /// <summary>
            /// Lazily created singleton shared by all IeBrowserCtrl instances, so one timer polls
            /// every registered control.
            /// </summary>
            private static DatabindingTimer _instance;

            /// <summary>
            /// Number of Tick subscriptions currently attached; the timer runs while this is above
            /// zero.
            /// </summary>
            private int _listenerCounter;
            #endregion

            #region Class properties
            /// <summary>
            /// Getter of DatabindingTimer instance property.
            /// </summary>
            internal static DatabindingTimer Instance
            {
                get
                {
                    // Created on first access; later calls return the same instance.
                    if (_instance == null)
                    {
                        _instance = new DatabindingTimer();
                    }

                    return _instance;
                }
            }

            #endregion

            /// <summary>
            /// Add & Remove method of DatabindingTimer instance property.
            /// </summary>
            internal event EventHandler Tick
            {
                // Subscribing counts the listener and starts the timer if it is idle, so the first
                // RegisterEventHandlers call starts polling every 300 ms.
                add
                {
                    _timer.Tick += value;

                    _listenerCounter++;

                    if (!_timer.IsEnabled)
                    {
                        _timer.Start();
                    }
                }
                // Unsubscribing decrements the count and stops the timer when it reaches zero.
                // Each remove must pair with an earlier add, which UnregisterEventHandlers ensures
                // by returning early unless _registerComplete is set.
                remove
                {
                    _timer.Tick -= value;

                    _listenerCounter--;

                    if (_timer.IsEnabled && _listenerCounter == 0)
                    {
                        _timer.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Flags of the NewWindow3 event.
        /// </summary>
        private enum NewWindow3Flags
        {
            /// <summary>
            /// Bit values tested against the dwFlags of NewWindow3 through IsFlagSet; OnNewWindow3
            /// reads Forcewindow and Suggestwindow.
            /// </summary>
            Unloading = 0x1,
            Userinited = 0x2,
            First = 0x4,
            Overridekey = 0x8,
            Showhelp = 0x10,
            Htmldialog = 0x20,
            Fromdialogchild = 0x40,
            Userrequested = 0x80,
            Userallowed = 0x100,
            Forcewindow = 0x10000,
            Forcetab = 0x20000,
            Suggestwindow = 0x40000,
            Suggesttab = 0x80000,
            Inactivetab = 0x100000
        }

        /// <summary>
        /// The hosted native control; navigation, script calls and event subscriptions go through
        /// it, and Control and ActiveX both return it.
        /// </summary>
        private readonly AxNativeBrowser _axBrowserCtrl;
        private IeWebDebugTools _debugTools;
        private List<KeyGesture> _registeredShortCuts;
        /// <summary>
        /// Script object fetched from the native control after each non-blank NavigateComplete2;
        /// null before that or when fetching fails.
        /// </summary>
        private object _javascriptObject;
        private bool _isRunningInRemoteContext;
        /// <summary>
        /// Moniker name captured when IsRunningInRemoteContext switches to true.
        /// </summary>
        private string _nativeBrowserMonikerName;
        /// <summary>
        /// Moniker name of the current document, refreshed by MakeJavascriptObjectAvailable only in
        /// remote context.
        /// </summary>
        private string _documentMonikerName;
        private IWindowExternal _external;
        /// <summary>
        /// window.external object stored by SetExternal; it is handed to the native control at the
        /// next top-level BeforeNavigate2 and then cleared.
        /// </summary>
        private object _pendingExternal;
        private string _originalUserAgent;
        /// <summary>
        /// Callback stored by TryLeavePage. It receives true when the page was left or nothing
        /// needed leaving, and false from the busy-leaving case in UpdateReadystate.
        /// </summary>
        private Action<bool> _leftCallback;
        /// <summary>
        /// Set by LeavePageRegularly before it navigates to about:blank. OnBeforeNavigate2 ignores
        /// navigations while it is set, and OnNavigateComplete2 clears it and reports true.
        /// </summary>
        private bool _leaving;
        /// <summary>
        /// Records that the native control was seen busy during a leave; only then can
        /// UpdateReadystate report false.
        /// </summary>
        private bool _busyLeaving;
        /// <summary>
        /// Time a leave was requested during a file download. UpdateReadystate forces the leave
        /// after 5 seconds; OnDownloadComplete leaves normally if the download ends first.
        /// </summary>
        private DateTime? _leavingWhileBusyRequested;
        /// <summary>
        /// True after RegisterEventHandlers; UnregisterEventHandlers and TryLeavePage check it.
        /// </summary>
        private bool _registerComplete;
        private bool _canGoBack;
        /// <summary>
        /// Id of the thread that owns the save dialog windows, or 0 while none has been found.
        /// </summary>
        private int _dialogThreadId;
        /// <summary>
        /// Target frame name this instance registered in _namedFrames; Dispose removes the entry
        /// only if it still points at this instance.
        /// </summary>
        private string _frameName;
        /// <summary>
        /// Navigation held back during the pop-up detour; OnSecondDocumentComplete performs it and
        /// clears it.
        /// </summary>
        private NavigateData _postPonedNavigation;
        /// <summary>
        /// Navigation that a NavigationStarting listener redirected; UpdateReadystate starts it
        /// once the document is Complete.
        /// </summary>
        private NavigateData _scheduledNavigation;
        /// <summary>
        /// Follows every accepted navigation, frames included, and is the URL reported in
        /// FileDownload events.
        /// </summary>
        private string _currentUrl;
        /// <summary>
        /// Follows only top-level navigations; the static interceptor handlers compare request URLs
        /// with it.
        /// </summary>
        private string _currentTopLevelUrl;
        /// <summary>
        /// Start time of the last accepted navigation; FindDialogThread considers only threads
        /// started after it.
        /// </summary>
        private DateTime? _navigationStarted;
        /// <summary>
        /// Set when a FileDownload listener accepts a download; UpdateReadystate clears it when it
        /// reports completion.
        /// </summary>
        private DateTime? _fileDownLoadStarted;
        private bool _downloading;
        /// <summary>
        /// Set while a native zoom change has not been applied yet; OnDocumentComplete retries it.
        /// </summary>
        private bool _browserZoomChangePending;
        /// <summary>
        /// Document mode last reported by the interceptor for the current top-level URL.
        /// </summary>
        private string _emulationMode;
        /// <summary>
        /// Mode supplied to the interceptor when a response declares none; set through
        /// SetDefaultEmulationMode.
        /// </summary>
        private string _defaultEmulationMode;
        /// <summary>
        /// Multiplier between the logical OpticalZoom and the zoom applied to the native control; 1
        /// means no scaling.
        /// </summary>
        private double _dpiScaleFactor = 1d;

        private static bool _httpInterceptionStarted = false;
        /// <summary>
        /// Instance that was most recently constructed, refreshed, or handed a BeforeNavigate2; the
        /// static interceptor handlers act on this instance alone.
        /// </summary>
        private static IeBrowserCtrl _activeBrowserControl = null;
        /// <summary>
        /// Process-wide map from target frame name to the browser that first claimed it, so a
        /// second window with the same name reuses the first.
        /// </summary>
        private static Dictionary<string, IWebBrowserCtrl> _namedFrames = new Dictionary<string, IWebBrowserCtrl>();

        /// <summary>
        /// Only the one-shot OnFirstBeforeNavigate2 is attached here. The remaining native handlers
        /// are registered after the first navigation, so a pop-up can be redirected before normal
        /// processing starts.
        /// </summary>
        public IeBrowserCtrl()
        {
            _axBrowserCtrl = new AxNativeBrowser();
            _axBrowserCtrl.BeforeNavigate2 += OnFirstBeforeNavigate2;
            // Has an effect only on the first call: only the first constructed control subscribes
            // the static interceptor handlers.
            StartHttpInterception();
            _activeBrowserControl = this;
        }

        /// <summary>
        /// The static flag makes repeated calls do nothing, so the four handlers are attached to
        /// the interceptor singleton once per process.
        /// </summary>
        public static void StartHttpInterception()
        {
            if (!_httpInterceptionStarted)
            {
                _httpInterceptionStarted = true;
                CookieHandler.Instance.StartHttpInterception();
                browser_com.implementation.cookies.HttpInterceptor.Instance.HttpInterceptorRequest += HttpInterceptorRequest;
                browser_com.implementation.cookies.HttpInterceptor.Instance.HttpInterceptorResponse += HttpInterceptorResponse;
                browser_com.implementation.cookies.HttpInterceptor.Instance.HttpInterceptorEmulationModeSet += HttpInterceptorEmulationModeSet;
                browser_com.implementation.cookies.HttpInterceptor.Instance.HttpInterceptorEmulationModeMissing += HttpInterceptorEmulationModeMissing;
            }
        }

        /// <summary>
        /// Supplies a document mode when a response carries none. It sets "none" if mode injection
        /// is disabled; otherwise it sets the active control's default mode, but only in remote
        /// context or for its current top-level URL. In all other cases e.EmulationMode is left
        /// untouched.
        /// </summary>
        private static void HttpInterceptorEmulationModeMissing(object sender, browser_com.implementation.cookies.HttpInterceptor.HttpInterceptorEmulationModeMissingArgs e)
        {
            if (_activeBrowserControl != null)
            {
                using (new Footprint<Ambits.Browser>(null, ", CurrentTopLevelUrl=", _activeBrowserControl?._currentTopLevelUrl, ", Url=", e.Url))
                {
                    if (!browser_com.implementation.cookies.HttpInterceptor.Instance.EmulationModeInjectionEnabled)
                    {
                        e.EmulationMode = "none";
                        return;
                    }
                    if (_activeBrowserControl._defaultEmulationMode != null)
                    {
                        if (_activeBrowserControl.IsRunningInRemoteContext || _activeBrowserControl._currentTopLevelUrl == e.Url)
                        {
                            e.EmulationMode = _activeBrowserControl._defaultEmulationMode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a document mode reported for the active control's current top-level URL and
        /// ignores the mode for subresources and frames. In remote context, any mode other than
        /// "none" also rewrites the session user agent through AdaptUserAgent.
        /// </summary>
        private static void HttpInterceptorEmulationModeSet(object sender, browser_com.implementation.cookies.HttpInterceptor.HttpInterceptorEmulationModeSetArgs e)
        {
            if (_activeBrowserControl != null)
            {
                using (new Footprint<Ambits.Browser>(null, ", CurrentTopLevelUrl=", _activeBrowserControl?._currentTopLevelUrl, ", Url=", e.Url, ", Mode=", e.Mode))
                {
                    if (_activeBrowserControl._currentTopLevelUrl == e.Url)
                    {
                        _activeBrowserControl._emulationMode = e.Mode;
                        if (_activeBrowserControl.IsRunningInRemoteContext && e.Mode != "none")
                        {
                            _activeBrowserControl.AdaptUserAgent(e.Mode);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs for each intercepted request. ResourceDownloadStarting listeners can cancel the
        /// request first. Then, if a SyncLocalCookies provider is attached, each cookie it returns
        /// for the URL is written into the WinInet cookie store.
        /// </summary>
        private static void HttpInterceptorRequest(object sender, browser_com.implementation.cookies.HttpInterceptor.HttpInterceptorRequestArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", e.Url, ", Headers=", e.Headers))
            {
                if (_activeBrowserControl != null)
                {
                    if (_activeBrowserControl.ResourceDownloadStarting != null)
                    {
                        ResourceDownloadEventArgs ev = new ResourceDownloadEventArgs(e.Url, e.Headers);
                        _activeBrowserControl.ResourceDownloadStarting?.Invoke(sender, ev);
                        e.Cancel = ev.Cancel;
                    }
                    if (_activeBrowserControl.SyncLocalCookies != null)
                    {
                        string url = e.Url;
                        if (!Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
                        {
                            Log.Verbose("Url '" + url + "' is not wellformed. Evaluating url without query.");
                            int queryStart = url.IndexOf('?');
                            if (queryStart > 0)
                            {
                                url = url.Substring(0, queryStart);
                            }
                            if (!Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
                            {
                                // if it is still not wellformed, then it is cannot be an absolute uri - so skip the uri checking
                                try
                                {
                                    Uri urlChecker = new Uri(url);
                                }
                                catch (UriFormatException)
                                {
                                    Log.Warn("Url '" + e.Url + "' is not wellformed, even without query. Skipping cookie sync for url!");
                                    return;
                                }
                            }
                        }
                        Uri uri = new Uri(url);
                        // An empty scheme or any scheme starting with http (http and https)
                        // qualifies; other schemes get no cookies.
                        if (!uri.Scheme.IsSet() || uri.Scheme.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // only search for cookies for http and https
                            List<Cookie> cookies = _activeBrowserControl.SyncLocalCookies(url);
                            // A null list means the provider has nothing for this URL. Otherwise
                            // each cookie is written, whatever its Expired state, which is only
                            // logged.
                            if (cookies != null)
                            {
                                foreach (Cookie c in cookies)
                                {
                                    Log.Verbose("Setting WinInet cookie for Url=" + url + ", Name=" + c.Name + ", Path=" + c.Path + ", Expired=" + c.Expired.ToString());
                                    WinInetHelper.SetCookie(uri, c);
                                }
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets ResourceDownloaded listeners inspect the response and cancel it through the shared
        /// Cancel flag.
        /// </summary>
        private static void HttpInterceptorResponse(object sender, browser_com.implementation.cookies.HttpInterceptor.HttpInterceptorResponseArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", e.Url))
            {
                if (_activeBrowserControl?.ResourceDownloaded != null)
                {
                    ResourceDownloadEventArgs ev = new ResourceDownloadEventArgs(e.Url, e.Response);
                    _activeBrowserControl.ResourceDownloaded?.Invoke(sender, ev);
                    e.Cancel = ev.Cancel;
                }
            }
        }

        #region Events

        public override event EventHandler<ICancellableEventArgs> Closing;
        public override event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

        /// <summary>
        /// Copies the gestures into a new list, so later changes to the caller's list are not seen
        /// here; a null argument makes AddRange throw.
        /// </summary>
        public override void SetRegisteredShortCuts(List<KeyGesture> shortcutsGestures)
        {
            _registeredShortCuts = new List<KeyGesture>();
            _registeredShortCuts.AddRange(shortcutsGestures);
        }

        public override event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;
        public override event EventHandler<IFileDownloadEventArgs> FileDownload;
        public override event EventHandler<System.EventArgs> InstanceCrashed;
        public override event System.EventHandler<IWebResourceEventArgs> NavigationCompleted;
        public override event System.EventHandler<INavigationFailedEventArgs> NavigationFailed;
        public override event System.EventHandler<INavigationStartingEventArgs> NavigationStarting;
        public override event System.EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;
        public override event System.EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
        public override event System.EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public override event System.EventHandler<System.EventArgs> UserNewWindow;
        public override event System.EventHandler<IRefreshEventArgs> UserRefresh;
        public override event System.EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;
        public override event System.EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
        public override event EventHandler<ITabOutEventArgs> UserTabOut;
        /// <summary>
        /// Provider that HttpInterceptorRequest asks for the cookies to set before a request goes
        /// out.
        /// </summary>
        public event Func<string, List<Cookie>> SyncLocalCookies;
        /// <summary>
        /// Asked by OnFirstBeforeNavigate2 whether an existing frame took over a navigation to a
        /// named target; a true result cancels the navigation here.
        /// </summary>
        public event Func<INavigateData, bool> TryNavigateInExistingFrame;
        /// <summary>
        /// Raised with the formatted ScriptErrorMessage text for each native script error.
        /// </summary>
        public event Action<string> JavascriptError;

        #endregion

        #region Interface implementations

        /// <summary>
        /// Builds the Footprint argument array: a leading null, the label and name, then a label
        /// and value per parameter. For example, label "Script", name "f" and two parameters give 7
        /// entries: null, " ,Script=", "f", " ,Param1=", p0, " ,Param2=", p1. A null parameter
        /// array yields only the first 3.
        /// </summary>
        private object[] GetScriptFootprintParams(string label, string name, object[] parameters)
        {
            object[] footprintParams = new object[(parameters != null ? parameters.Length : 0) * 2 + 3];
            footprintParams[0] = null;
            footprintParams[1] = " ," + label + "=";
            footprintParams[2] = name;
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    footprintParams[2 * i + 3] = " ,Param" + (i + 1) + "=";
                    footprintParams[2 * i + 4] = parameters[i];
                }
            }
            return footprintParams;
        }
        /// <summary>
        /// Runs EvaluateScript on the thread pool through Task.Run; the footprint scope closes when
        /// the task is returned, not when the script finishes.
        /// </summary>
        public override Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters)
        {
            using (new Footprint<Ambits.Browser>(GetScriptFootprintParams("Script", name, parameters)))
            {
                return Task.Run(() => EvaluateScript(name, parameters));
            }
        }

        /// <summary>
        /// Calls a named global script function through the native control. Any exception becomes a
        /// failed JavascriptResponse carrying the exception message; otherwise the return value is
        /// wrapped as a success.
        /// </summary>
        public override IJavascriptResponse EvaluateScript(string name, object[] parameters)
        {
            using (new Footprint<Ambits.Browser>(GetScriptFootprintParams("Script", name, parameters)))
            {
                object result;
                try
                {
                    result = _axBrowserCtrl.InvokeScript(name, parameters);
                }
                catch (Exception e)
                {
                    return new JavascriptResponse(false, e.Message);
                }
                return new JavascriptResponse(true, result);
            }
        }

        /// <summary>
        /// Executes script text without returning a value; failures are logged, not rethrown.
        /// </summary>
        public override void ExecuteScript(string script)
        {
            using (new Footprint<Ambits.Browser>(null, ", Script=", script))
            {
                try
                {
                    _axBrowserCtrl.ExecScript(script);
                }
                catch (Exception e)
                {
                    Log<Ambits.Browser>.LogException(e, "IeBrowserCtrl.ExecuteScript()");
                }
            }
        }

        /// <summary>
        /// Calls methodName on a script object through late-bound reflection (InvokeMember), and
        /// exceptions become a failed response with their message. jsObject must be non-null,
        /// because its type is read for the footprint before the try block.
        /// </summary>
        public override IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
        {
            using (new Footprint<Ambits.Browser>(GetScriptFootprintParams("Method Call", jsObject.GetType().Name + "." + methodName, methodParams)))
            {
                try
                {
                    return new JavascriptResponse(true,
                        jsObject.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, jsObject, methodParams));
                }
                catch (Exception e)
                {
                    return new JavascriptResponse(false, e.Message);
                }
            }
        }

        /// <summary>
        /// Created lazily on first access and only outside a remote context; in remote context this
        /// stays null, so callers must check for null.
        /// </summary>
        public override IWebDebugTools DebugTools
        {
            get
            {
                if (_debugTools == null && !IsRunningInRemoteContext)
                {
                    _debugTools = new IeWebDebugTools(this);
                }
                return _debugTools;
            }
        }

        /// <summary>
        /// The native handlers and the shared timer subscription are removed before the native
        /// control is disposed. The named-frame entry is removed only while it still maps to this
        /// instance, so another browser's claim on the same name stays intact.
        /// </summary>
        public override void Dispose()
        {
            using (new Footprint<Ambits.Browser>())
            {
                base.Dispose();
                UnregisterEventHandlers();
                _axBrowserCtrl.Dispose();
                if (_frameName != null && _namedFrames.ContainsKey(_frameName) && _namedFrames[_frameName] == this)
                {
                    _namedFrames.Remove(_frameName);
                }
                if (DebugTools != null)
                {
                    DebugTools.NativeDocument = null;
                    DebugTools.InvalidateDocument();
                }
            }
        }

        /// <summary>
        /// Reads the document text synchronously on the calling thread and wraps the result in a
        /// task; if reading fails, the task yields an empty string.
        /// </summary>
        public override Task<string> GetDocumentTextAsync()
        {
            using (new Footprint<Ambits.Browser>())
            {
                var documentText = "";
                try
                {
                    documentText = _axBrowserCtrl.GetDocumentText();
                }
                catch (Exception e)
                {
                    Log<Ambits.Browser>.LogException(e, "IeBrowserCtrl.GetDocumentTextAsync()");
                }
                return Task.Run(() => documentText);
            }
        }

        public override object JavascriptObject
        {
            get
            {
                return _javascriptObject;
            }
        }

        /// <summary>
        /// Switching to true captures the native browser's moniker name for remote access;
        /// switching back keeps the last captured name.
        /// </summary>
        public bool IsRunningInRemoteContext
        {
            get
            {
                return _isRunningInRemoteContext;
            }
            set
            {
                if (value != _isRunningInRemoteContext)
                {
                    _isRunningInRemoteContext = value;
                    if (_isRunningInRemoteContext)
                    {
                        _nativeBrowserMonikerName = Native.GetMonikerNameForRemotableObject(_axBrowserCtrl);
                    }
                }
            }
        }

        /// <summary>
        /// When set, AdaptUserAgent keeps the original user agent for document modes 9 and above
        /// instead of rewriting it.
        /// </summary>
        public bool UseOriginalUserAgentForStandardmodes { get; set; }

        public string NativeBrowserMonikerName { get { return _nativeBrowserMonikerName; } }
        public string DocumentMonikerName { get { return _documentMonikerName; } }

        public override void Navigate(INavigateData navData)
        {
            Postbody postBody = new Postbody("");
            if (navData.PostData != null && navData.PostData.Length > 0)
            {
                postBody.Append(Encoding.UTF8.GetString(navData.PostData));
            }
            using (new Footprint<Ambits.Browser>(null, ", Url=", navData.Url, ", PostBody=", postBody?.ToString(), ", Headers=", navData.HeaderString, ", TargetFrameName=", navData.TargetFrameName))
            {
                object oURL = navData.Url;
                object oPostData = navData.PostData;
                object oHeaderString = navData.HeaderString;
                object oTargetFrameName = navData.TargetFrameName;
                // UrlQueryString.IE_QUERY_STRING_LIMIT
                if (navData.Url.Length > 2048)
                {
                    // new Uri throws for a URL it cannot parse, and that exception propagates to
                    // the caller.
                    Uri url = new Uri(navData.Url);
                    string requestUrl = url.AbsoluteUri;
                    int queryStart = requestUrl.IndexOf('?');
                    if (queryStart >= 0)
                    {
                        requestUrl = requestUrl.Substring(0, queryStart);
                    }
                    UrlQueryString urlQueryString = new UrlQueryString(url.Query);
                    postBody.Append(urlQueryString);
                    string launchUri = url.AbsoluteUri;
                    // AddIntentIfNeeded may rewrite requestUrl through its ref parameter before
                    // requestUrl becomes the navigation target.
                    RuntimeUtil.AddIntentIfNeeded(ref requestUrl, ref launchUri);
                    // the target page of launchUri will be evaluated by server scripting, so we need to use java encoded components!!
                    oURL = requestUrl;
                    oPostData = Encoding.UTF8.GetBytes(postBody.AsStringQuery);
                    // A scratch NavigateData parses the caller's header string, so Content-Type
                    // can be added or overwritten before the headers are serialised again.
                    NavigateData adjustedPostHeaders = new NavigateData();
                    adjustedPostHeaders.AddHeaders(navData.HeaderString);
                    if (!adjustedPostHeaders.Headers.ContainsKey("Content-Type"))
                    {
                        adjustedPostHeaders.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    }
                    else
                    {
                        adjustedPostHeaders.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                    }
                    oHeaderString = adjustedPostHeaders.HeaderString;
                    Log<Ambits.Browser>.Verbose("Url length exceeds limit of 2048 chars. We need to shorten URL and translate to POST request:" +
                        " Url=", requestUrl, ", PostBody=", postBody, ", Headers=", adjustedPostHeaders.HeaderString, ", TargetFrameName=", navData.TargetFrameName);
                }
                object oFlags = (navData as IeNavigateData)?.Flags;
                _axBrowserCtrl.Navigate2(ref oURL, ref oFlags, ref oTargetFrameName, ref oPostData, ref oHeaderString);
            }
        }

        /// <summary>
        /// A null URL is ignored. URLs of up to 2048 characters go straight to Navigate2; longer
        /// ones are wrapped in an IeNavigateData so the POST conversion in the other overload
        /// applies.
        /// </summary>
        public override void Navigate(string urlString)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url", urlString))
            {
                if (urlString == null)
                    return;
                // UrlQueryString.IE_QUERY_STRING_LIMIT
                if (urlString.Length <= 2048)
                {
                    object oURL = urlString;
                    _axBrowserCtrl.Navigate2(ref oURL);
                }
                else
                {
                    IeNavigateData navData =
                        new IeNavigateData()
                        {
                            Url = urlString
                        };
                    Navigate(navData);
                }
            }
        }

        /// <summary>
        /// Makes this the active control for interceptor callbacks, then refreshes; completely
        /// selects the Refresh2 flag value 3, otherwise 0.
        /// </summary>
        public override void Refresh(bool completely)
        {
            using (new Footprint<Ambits.Browser>())
            {
                _activeBrowserControl = this;
                object completelyFlag = completely ? 3 : 0;
                _axBrowserCtrl.Refresh2(ref completelyFlag);
            }
        }

        /// <summary>
        /// Delegates to the native history; CanGoBack tells whether there is a page to go back to.
        /// </summary>
        public override void Back()
        {
            using (new Footprint<Ambits.Browser>())
            {
                _axBrowserCtrl?.GoBack();
            }
        }

        /// <summary>
        /// Enables access to <code>external.URI_PREFIX...</code>
        /// </summary>
        internal IWindowExternal WindowExternal
        {
            get
            {
                return _external;
            }
        }

        public Type DebugToolsType
        {
            get
            {
                return typeof(IeWebDebugTools);
            }
        }

        /// <summary>
        /// Applies the size through the OLE zoom command without prompting the user; the property
        /// has no getter and keeps no local copy.
        /// </summary>
        public override FontSize FontSize
        {
            set
            {
                object oSize = (int)value;
                object oOut = null;
                _axBrowserCtrl?.ExecWB(BrowserUtil.OLECMDID.OLECMDID_ZOOM, BrowserUtil.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref oSize, ref oOut);
            }
        }

        /// <summary>
        /// A non-null object is only stored as pending and is applied at the next top-level
        /// BeforeNavigate2. Null is applied at once as an EmptyWindowExternal; if that call finds
        /// the COM object invalid, the method returns before _external is updated.
        /// </summary>
        public override void SetExternal(object windowExternal)
        {
            using (new Footprint<Ambits.Browser>())
            {
                _pendingExternal = windowExternal;
                if (null == windowExternal)
                {
                    try
                    {
                        _axBrowserCtrl.SetExternal(new EmptyWindowExternal());
                        Log<Ambits.Browser>.Verbose("Called AxNativeBrowser.SetExternal(new EmptyWindowExternal()).");
                    }
                    catch (InvalidComObjectException)
                    {
                        // ignore intentionally, since this may happen if it is called while RDP or BCE disconnection
                        return;
                    }
                }
                // When the object implements IWindowExternal and the control runs locally, its
                // ScriptObjectAvailable event is forwarded with this control as the sender.
                _external = windowExternal as IWindowExternal;
                if (_external != null && !IsRunningInRemoteContext)
                {
                    _external.ScriptObjectAvailable +=
                        (sender, args) => ScriptObjectAvailable?.Invoke(this, args);
                }
            }
        }

        /// <summary>
        /// Fetched once from system information and cached; every user-agent rewrite starts from
        /// this value.
        /// </summary>
        private string OriginalUserAgent
        {
            get
            {
                if (_originalUserAgent == null)
                {
                    _originalUserAgent = BasicSystemInformation.GetOriginalUserAgent();
                }

                return _originalUserAgent;
            }
        }

        private string _currentUserAgent;

        /// <summary>
        /// The getter falls back to the original agent until a value has been applied. The setter
        /// ignores unset values and values equal to the current agent, applies new ones to the
        /// urlmon session through UrlMkSetSessionOption, and keeps the old value when that call
        /// returns a negative status.
        /// </summary>
        private string CurrentUserAgent
        {
            get
            {
                if (_currentUserAgent == null)
                {
                    _currentUserAgent = OriginalUserAgent;
                }
                return _currentUserAgent;
            }
            set
            {
                if (value.IsSet())
                {
                    if (_currentUserAgent == value)
                    {
                        Log.Verbose("Skip setting of identical user agent.");
                        return;
                    }
                    const int URLMON_OPTION_USERAGENT = 0x10000001;
                    int ret = UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, value, value.Length, 0);
                    if (ret < 0)
                    {
                        Log<Ambits.Browser>.Error("Could not set user agent: status= ", ret, ", agentToSet= ", value);
                        return;
                    }
                    _currentUserAgent = value;
                }
            }
        }

        /// <summary>
        /// Derives a user agent that matches a requested document mode from the original agent and
        /// applies it through CurrentUserAgent; an unset mode restores the original agent. The
        /// versions after "EmulateIE" (checked first) or "IE=" are split at commas and semicolons.
        /// "edge" counts as 11, entries that fail to parse count as 0, and the highest wins:
        /// "IE=EmulateIE7" gives 7 and "IE=9,10" gives 10.
        /// </summary>
        public void AdaptUserAgent(string documentMode)
        {
            using (new Footprint<Ambits.Browser>(null, ", documentMode=" + documentMode))
            {
                string agentToSet = OriginalUserAgent;

                if (documentMode.IsSet())
                {
                    documentMode = documentMode.Trim();
                    // EmulateIE8: Mozilla/5.0 (compatible; MSIE 8.0; ...)
                    // EmulateIE11: Mozilla/5.0 (compatible; MSIE 11.0; ...)
                    // IE=edge: Mozilla/5.0 (...; rv:11.0) like Gecko
                    int ieVersionStart;
                    const string EmulateIEPrefix = "EmulateIE";
                    const string IEVersionPrefix = "IE=";
                    if ((ieVersionStart = documentMode.IndexOf(EmulateIEPrefix, StringComparison.InvariantCultureIgnoreCase)) >= 0)
                    {
                        ieVersionStart += EmulateIEPrefix.Length;
                    }
                    else if ((ieVersionStart = documentMode.IndexOf(IEVersionPrefix, StringComparison.InvariantCultureIgnoreCase)) >= 0)
                    {
                        ieVersionStart += IEVersionPrefix.Length;
                    }
                    // If both searches fail, ieVersionStart stays -1 and the original agent is
                    // applied.
                    if (ieVersionStart >= 0)
                    {
                        string ieVersions = documentMode.Substring(ieVersionStart);
                        string[] versions = ieVersions.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        int highestVersion = 0;
                        foreach (var version in versions)
                        {
                            int intVer = 0;
                            if (version.Trim().Equals("edge", StringComparison.InvariantCultureIgnoreCase))
                            {
                                intVer = 11;
                            }
                            else
                            {
                                int.TryParse(version, out intVer);
                            }
                            if (intVer > highestVersion)
                            {
                                highestVersion = intVer;
                            }
                        }
                        if (highestVersion > 0)
                        {
                            // Modes 8 and below get a Mozilla/4.0 prefix; modes below 11 are
                            // rewritten into the compatible MSIE form.
                            if (highestVersion <= 8)
                            {
                                agentToSet = agentToSet.Replace("Mozilla/5.0", "Mozilla/4.0", StringComparison.InvariantCultureIgnoreCase);
                            }
                            // Example for 7 with "Mozilla/5.0 (Windows NT 10.0; Trident/7.0;
                            // rv:11.0) like Gecko": the prefix becomes Mozilla/4.0 and "(" becomes
                            // "(compatible; MSIE 7.0; ". The "; rv:11.0" segment is cut and
                            // everything after the last ")" is dropped, giving "Mozilla/4.0
                            // (compatible; MSIE 7.0; Windows NT 10.0; Trident/7.0)".
                            if (highestVersion < 11)
                            {
                                if (!agentToSet.ToLowerInvariant().Contains("compatible"))
                                {
                                    // Replace acts on every "(" in the agent, not only the first
                                    // one.
                                    agentToSet = agentToSet.Replace("(", "(compatible; ", StringComparison.InvariantCultureIgnoreCase);
                                }
                                if (!agentToSet.ToLowerInvariant().Contains("msie"))
                                {
                                    agentToSet = agentToSet.Replace("compatible;", "compatible; MSIE " + highestVersion + ".0;", StringComparison.InvariantCultureIgnoreCase);
                                }
                                else
                                {
                                    // An existing MSIE token is rewritten in place: with version
                                    // 7, "MSIE 10.0; X" becomes "MSIE 7.0; X".
                                    int msiePos = agentToSet.IndexOf("MSIE", StringComparison.InvariantCultureIgnoreCase);
                                    int firstDelimAfterMsie = agentToSet.IndexOf(';', msiePos);
                                    if (firstDelimAfterMsie > msiePos)
                                    {
                                        // replace version by correct version
                                        agentToSet = agentToSet.Substring(0, msiePos + "MSIE".Length) + " " + highestVersion + ".0;" + agentToSet.Substring(firstDelimAfterMsie + 1);
                                    }
                                }
                                // Remove rv: for IE < 11
                                int rvPos = agentToSet.IndexOf("rv:", StringComparison.InvariantCultureIgnoreCase);
                                // The cut runs from the ';' before "rv:" up to the next ';' or
                                // ')', which is kept, so the closing parenthesis survives.
                                if (rvPos > 0)
                                {
                                    int cutStart = rvPos;
                                    int cutEnd = rvPos;
                                    while (agentToSet[cutStart] != ';')
                                    {
                                        --cutStart;
                                    }
                                    while (agentToSet[cutEnd] != ';' && agentToSet[cutEnd] != ')')
                                    {
                                        ++cutEnd;
                                    }
                                    agentToSet = agentToSet.Substring(0, cutStart) + agentToSet.Substring(cutEnd);
                                }
                                // Remove Gecko for IE < 11
                                int geckoPos = agentToSet.IndexOf("gecko", StringComparison.InvariantCultureIgnoreCase);
                                // Everything after the last ')' is dropped, which removes the
                                // trailing "like Gecko".
                                if (geckoPos > 0)
                                {
                                    agentToSet = agentToSet.Substring(0, agentToSet.LastIndexOf(')') + 1);
                                }
                            }
                            // Normalises the spacing left over from inserted or removed segments.
                            agentToSet = agentToSet.Replace("( ", "(").Replace(";  ", "; ");
                            // With UseOriginalUserAgentForStandardmodes set, modes 9 and above
                            // discard the rewritten agent and use the original one.
                            if (highestVersion >= 9 && UseOriginalUserAgentForStandardmodes)
                            {
                                agentToSet = OriginalUserAgent;
                                Log.Verbose("Setting original user agent '", OriginalUserAgent, "' for documents requested standards mode (IE", highestVersion, ")");
                            }
                            else
                            {
                                Log.Verbose("Replaced original user agent '", OriginalUserAgent, "' by '", agentToSet, "' to meet requested document mode of IE", highestVersion);
                            }
                        }
                    }
                }
                // Applied in every case; the setter skips the call when the value equals the
                // current agent.
                CurrentUserAgent = agentToSet;
            }
        }

        public override void Stop()
        {
            using (new Footprint<Ambits.Browser>())
            {
                _axBrowserCtrl.Stop();
            }
        }
        /// <summary>
        /// Leaves the current page by navigating to about:blank and reports the outcome through
        /// completedCallback. Before handler registration, or when the top-level URL is unknown or
        /// a res: page, there is nothing to leave and true is reported at once. During a file
        /// download the leave is only recorded; OnDownloadComplete or the 5-second limit in
        /// UpdateReadystate carries it out.
        /// </summary>
        public override void TryLeavePage(Action<bool> completedCallback)
        {
            using (new Footprint<Ambits.Browser>())
            {
                if (!_registerComplete || (_currentTopLevelUrl?.StartsWith("res:") ?? true))
                {
                    completedCallback?.Invoke(true);
                    return;
                }
                _leftCallback = completedCallback;
                if (_downloading)
                {
                    // postpone leaving the page, while performing a file download
                    _leavingWhileBusyRequested = DateTime.Now;
                }
                else
                {
                    LeavePageRegularly();
                }
            }
        }
        /// <summary>
        /// Stops loading, sets _leaving and navigates to about:blank; OnNavigateComplete2 then
        /// reports true. _leavingWhileBusyRequested is cleared first so UpdateReadystate does not
        /// force a second leave. If any step throws, the callback gets true at once.
        /// </summary>
        private void LeavePageRegularly()
        {
            using (new Footprint<Ambits.Browser>())
            {
                try
                {
                    _leavingWhileBusyRequested = null;
                    Stop();
                    _leaving = true;
                    _busyLeaving = false;
                    Navigate("about:blank");
                }
                catch (Exception)
                {
                    _leftCallback?.Invoke(true);
                }
            }
        }
        /// <summary>
        /// Replaces the page with a notice text and reports true without waiting for any
        /// navigation; errors while doing so are swallowed so the callback still runs.
        /// </summary>
        private void LeavePageForcefully()
        {
            using (new Footprint<Ambits.Browser>())
            {
                try
                {
                    _leavingWhileBusyRequested = null;
                    Busy = false;
                    _axBrowserCtrl.SetDocumentText("Leaving page timed out. Closing tab forcefully.");
                }
                catch (Exception)
                {
                }
                _leftCallback?.Invoke(true);
            }
        }

        /// <summary>
        /// Only the zoom-related properties are handled here; both recompute the native zoom from
        /// OpticalZoom and DpiScaleFactor.
        /// </summary>
        public override void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            using (new Footprint<Ambits.Browser>(null, ", Property=", args.PropertyName))
            {
                switch (args.PropertyName)
                {
                    case "OpticalZoom":
                    case "DpiScaleFactor":
                        UpdateBrowserZoom();
                        break;
                }
            }
        }

        /**
         * One-time registration of native control handlers.
         * Invoked on OnPageLoaded after first BeforeNavigate2.
         * This is after creation of new tabs or browser windows w/ opener!
         */
        private void RegisterEventHandlers()
        {
            using (new Footprint<Ambits.Browser>())
            {
                _axBrowserCtrl.BeforeNavigate2 += OnBeforeNavigate2;
                _axBrowserCtrl.DocumentComplete += OnDocumentComplete;
                _axBrowserCtrl.FileDownload += OnFileDownload;
                _axBrowserCtrl.NavigateComplete2 += OnNavigateComplete2;
                _axBrowserCtrl.NavigateError += OnNavigateError;
                _axBrowserCtrl.NewWindow3 += OnNewWindow3;
                _axBrowserCtrl.OnUserNewWindow += OnUserNewWindow;
                _axBrowserCtrl.OnUserRefresh += OnUserRefresh;
                _axBrowserCtrl.OnUserRefreshCompletely += OnUserRefreshCompletely;
                _axBrowserCtrl.SetSecureLockIcon += OnSetSecureLockIcon;
                _axBrowserCtrl.TitleChange += OnTitleChange;
                _axBrowserCtrl.WindowClosing += OnWindowClosing;
                _axBrowserCtrl.OnScriptError += OnScriptError;
                _axBrowserCtrl.DownloadBegin += OnDownloadBegin;
                _axBrowserCtrl.DownloadComplete += OnDownloadComplete;
                _axBrowserCtrl.OnUserZoomChanged += OnUserZoomChanged;
                _axBrowserCtrl.CommandStateChange += OnCommandStateChange;
                // Joining the shared timer starts the periodic UpdateReadystate polling for this
                // control.
                DatabindingTimer.Instance.Tick += UpdateReadystate;

                // RegisterAsBrowser makes the native control take part in target-name resolution
                // between browser windows; _registerComplete then enables unregistration and
                // TryLeavePage.
                _axBrowserCtrl.RegisterAsBrowser = true;
                _registerComplete = true;
            }
        }

        /// <summary>
        /// Keeps _canGoBack in step with the native back-command state; other commands are ignored.
        /// </summary>
        private void OnCommandStateChange(object sender, INativeBrowserEvents_CommandStateChangeEvent e)
        {
            // 2 = CSC_NAVIGATEBACK
            if (e.command == 2)
            {
                _canGoBack = e.enable;
            }
        }

        /// <summary>
        /// Counterpart of RegisterEventHandlers. It does nothing if registration never happened,
        /// which keeps the shared timer's listener count balanced.
        /// </summary>
        private void UnregisterEventHandlers()
        {
            using (new Footprint<Ambits.Browser>())
            {
                if (!_registerComplete)
                    return;

                _axBrowserCtrl.BeforeNavigate2 -= OnBeforeNavigate2;
                _axBrowserCtrl.DocumentComplete -= OnDocumentComplete;
                _axBrowserCtrl.FileDownload -= OnFileDownload;
                _axBrowserCtrl.NavigateComplete2 -= OnNavigateComplete2;
                _axBrowserCtrl.NavigateError -= OnNavigateError;
                _axBrowserCtrl.NewWindow3 -= OnNewWindow3;
                _axBrowserCtrl.OnUserNewWindow -= OnUserNewWindow;
                _axBrowserCtrl.OnUserRefresh -= OnUserRefresh;
                _axBrowserCtrl.OnUserRefreshCompletely -= OnUserRefreshCompletely;
                _axBrowserCtrl.SetSecureLockIcon -= OnSetSecureLockIcon;
                _axBrowserCtrl.TitleChange -= OnTitleChange;
                _axBrowserCtrl.WindowClosing -= OnWindowClosing;
                _axBrowserCtrl.OnScriptError -= OnScriptError;
                _axBrowserCtrl.DownloadBegin -= OnDownloadBegin;
                _axBrowserCtrl.DownloadComplete -= OnDownloadComplete;
                _axBrowserCtrl.OnUserZoomChanged -= OnUserZoomChanged;
                _axBrowserCtrl.CommandStateChange -= OnCommandStateChange;

                DatabindingTimer.Instance.Tick -= UpdateReadystate;
            }
        }

        /// <summary>
        /// The event's dispatch object equals the control's Application object only for the main
        /// window; frames report their own dispatch objects.
        /// </summary>
        private bool IsTopLevel(object pDisp)
        {
            return ReferenceEquals(pDisp, _axBrowserCtrl.Application);
        }

        /// <summary>
        /// Called by the shared 300 ms timer and at the start of most native event handlers. It
        /// copies the native ready state and sets Busy while the state is Loading or Loaded. It
        /// then moves deferred work forward: forced leaves, the leave handshake, scheduled
        /// navigations and download completion. Any exception reports true to a pending leave
        /// callback.
        /// </summary>
        private void UpdateReadystate(object sender = null, EventArgs ev = null)
        {
            try
            {
                WebBrowserReadyState oldReadystate = ReadyState;
                ReadyState = _axBrowserCtrl.ReadyState;
                if (oldReadystate != ReadyState)
                {
                    Log<Ambits.Browser>.Verbose("ReadyState changed from ", oldReadystate, " to ", ReadyState, ".");
                }
                Busy = ReadyState == WebBrowserReadyState.Loading || ReadyState == WebBrowserReadyState.Loaded;
                if (_leavingWhileBusyRequested != null)
                {
                    // A leave requested during a download is forced once 5 seconds have passed;
                    // with 300 ms ticks this happens on the first tick at or after the limit.
                    var since = DateTime.Now - _leavingWhileBusyRequested;
                    if (since?.TotalSeconds >= 5)
                    {
                        LeavePageForcefully();
                    }
                }
                // Leave handshake: while the native control is busy, _busyLeaving is set. Once the
                // control is no longer busy but the ready state is still Loading, the leave is
                // reported as false.
                if (_leaving)
                {
                    if (_axBrowserCtrl.Busy)
                    {
                        _busyLeaving = true;
                    }
                    else if (_busyLeaving &&
                        ReadyState == WebBrowserReadyState.Loading)
                    {
                        _leaving = false;
                        _leftCallback?.Invoke(false);
                    }
                }
                // A scheduled navigation starts only once the current document is Complete. It is
                // posted to the dispatcher, so it runs after this tick rather than inside it.
                if (_scheduledNavigation != null && ReadyState == WebBrowserReadyState.Complete)
                {
                    NavigateData navData = _scheduledNavigation;
                    _scheduledNavigation = null;
                    Dispatcher.CurrentDispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        Log<Ambits.Browser>.Verbose("Starting scheduled navigation to '" + navData.Url + "'.");
                        Navigate(navData);
                    }));
                }
                if (FileDownload != null)
                {
                    // While _downloading is set, the start time keeps being renewed, so the
                    // 3-second wait counts from the end of the transfer. After that a dialog
                    // thread is searched for. FileDownload is raised with progress 100 if none
                    // appears within 3 seconds, or once a found thread has no windows left.
                    if (_fileDownLoadStarted != null)
                    {
                        if (_downloading)
                        {
                            // during downloading operation (donwnloading to server temp folder) we don't tmake any progress
                            _fileDownLoadStarted = DateTime.Now;
                        }
                        else
                        {
                            bool fileDownLoadCompleted = false;
                            if (_dialogThreadId == 0)
                            {
                                _dialogThreadId = FindDialogThread();
                                if (_dialogThreadId == 0 &&
                                    DateTime.Now - _fileDownLoadStarted > TimeSpan.FromMilliseconds(3000))
                                {
                                    fileDownLoadCompleted = true;
                                }
                            }
                            else
                            {
                                if (GetThreadWindowCount(_dialogThreadId) == 0)
                                {
                                    Log.Verbose("File dialogs have been closed.");
                                    _dialogThreadId = 0;
                                    fileDownLoadCompleted = true;
                                }
                            }
                            if (fileDownLoadCompleted)
                            {
                                _fileDownLoadStarted = null;
                                FileDownload.Invoke(this, new FileDownloadEventArgs(_currentUrl, null, 100));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                _leftCallback?.Invoke(true);
            }
        }

        /// <summary>
        /// Scans this process's threads for one that started after the last navigation and owns
        /// more than two windows, and takes it as the save dialog's thread. Returns 0 if no thread
        /// matches or no navigation has started.
        /// </summary>
        private int FindDialogThread()
        {
            Process ownProcess = Process.GetCurrentProcess();
            foreach (ProcessThread thread in ownProcess.Threads)
            {
                if (_navigationStarted != null && thread.StartTime > _navigationStarted)
                {
                    int windowCount = GetThreadWindowCount(thread.Id);
                    if (windowCount > 2)
                    {
                        Log.Verbose("Amodal save dialog thread: Id: "
                            + thread.Id.ToString("X")
                            + " Window Count: " + windowCount + " Started: " + thread.StartTime);
                        return thread.Id;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Counts the windows a thread owns through EnumThreadWindows; thread ids of 0 or less
        /// count as 0 windows.
        /// </summary>
        private int GetThreadWindowCount(int threadId)
        {
            int numThreadWindows = 0;
            if (threadId > 0)
            {
                Native.EnumThreadWindows((uint)threadId,
                    delegate (IntPtr hwnd, IntPtr lParam)
                    {
                        numThreadWindows++;
                        return true;
                    }, IntPtr.Zero);
            }
            return numThreadWindows;
        }

        /// <summary>
        /// One-shot handler for the first navigation. A control without an opener registers its
        /// handlers and processes the event normally. A control with an opener (a new tab or
        /// window) first resolves named targets. An external handler or an existing browser in
        /// _namedFrames can take the navigation, and then it is cancelled here; otherwise this
        /// control claims the name.
        /// </summary>
        private void OnFirstBeforeNavigate2(object sender,
            INativeBrowserEvents_BeforeNavigate2Event ev)
        {
            // Becoming active here lets interceptor callbacks for this first request reach this
            // control.
            _activeBrowserControl = this;
            // Detached at once, so it runs only once per control.
            _axBrowserCtrl.BeforeNavigate2 -= OnFirstBeforeNavigate2;
            if (Opener != null) // is new tab or new window
            {
                var navData = new IeNavigateData()
                {
                    Url = ev.uRL as string,
                    Flags = ev.flags,
                    TargetFrameName = ev.targetFrameName as string,
                    PostData = (byte[])ev.postData
                };
                navData.AddHeaders(ev.headers as string);
                if (navData.TargetFrameName != null)
                {
                    // A null result, when no handler is attached, counts as not handled.
                    var optional = TryNavigateInExistingFrame?.Invoke(navData);
                    if (optional.HasValue && optional.Value)
                    {
                        ev.cancel = true;
                        return;
                    }
                    // The existing browser is stopped and given the navigation. NavigationFailed
                    // is raised carrying that browser, and the navigation in this control is
                    // cancelled.
                    if (_namedFrames.ContainsKey(navData.TargetFrameName))
                    {
                        var browser = _namedFrames[navData.TargetFrameName];
                        browser.Stop();
                        browser.Navigate(navData);
                        NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(navData.Url, IsTopLevel(ev.pDisp), browser));
                        ev.cancel = true;
                        return;
                    }
                    _frameName = navData.TargetFrameName;
                    // Add would throw on a duplicate name, but the ContainsKey check above already
                    // returns in that case.
                    _namedFrames.Add(_frameName, this);
                }
                // For a real URL in local context, processing stops here. The postponed navigation
                // completes through OnFirstDocumentComplete and OnSecondDocumentComplete, and the
                // handlers are registered in OnSecondBeforeNavigate2.
                if (!"about:blank".Equals(navData.Url, StringComparison.InvariantCultureIgnoreCase) && !IsRunningInRemoteContext)
                {
                    // This is the extremely rare case (since .Net 4.0 Gecko can be ignored but flutter 
                    // in bindesk can trigger it) that we must ignore the first navigation (popup):
                    // IE unintentionally opens a second empty browser control upon requested navigation of 
                    // a pop-up window (a new, empty(!) browser control appears in first TabItem before the navigation 
                    // target lands as a second TabItem).
                    // To circumvent, we must change the navigation target at first navigation in the window-
                    // opening event (pop-up). In this case the new page is first loaded by DocumentComplete
                    // w/o custom session data, so we must navigate again after the second DocumentComplete.
                    ev.cancel = true;
                    _postPonedNavigation = navData;
                    _axBrowserCtrl.DocumentComplete += OnFirstDocumentComplete;
                    return;
                }
            }
            // Registering before delegating means OnBeforeNavigate2 runs with all handlers and the
            // timer in place.
            RegisterEventHandlers();
            OnBeforeNavigate2(sender, ev);
        }
        /**
         * Handler for the special case, where IE erroneously opens a second tab where
         * this must not happen (i.e., for new windows).
         */
        private void OnFirstDocumentComplete(object sender,
            INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            _axBrowserCtrl.DocumentComplete -= OnFirstDocumentComplete;
            // The handlers are swapped before navigating, so the completion of about:blank is the
            // one OnSecondDocumentComplete receives.
            _axBrowserCtrl.DocumentComplete += OnSecondDocumentComplete;
            // navigate to blank page to clear erroneously opened browser window
            Navigate("about:blank");
        }
        /**
         * Handler for the special case, where IE erroneously opens a second tab where
         * this must not happen (i.e., for new windows).
         * Now perform the postponed navigation.
         */
        private void OnSecondDocumentComplete(object sender,
            INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            _axBrowserCtrl.DocumentComplete -= OnSecondDocumentComplete;
            // OnSecondBeforeNavigate2 is hooked before Navigate so it catches the BeforeNavigate2
            // raised by this very navigation.
            _axBrowserCtrl.BeforeNavigate2 += OnSecondBeforeNavigate2;
            Navigate(_postPonedNavigation);
            // Cleared after use, because the stored data has already been handed to Navigate.
            _postPonedNavigation = null;
        }

        /// <summary>
        /// Ends the pop-up detour: registers all handlers once and processes the postponed
        /// navigation like any other.
        /// </summary>
        private void OnSecondBeforeNavigate2(object sender, INativeBrowserEvents_BeforeNavigate2Event ev)
        {
            _axBrowserCtrl.BeforeNavigate2 -= OnSecondBeforeNavigate2;
            RegisterEventHandlers();
            OnBeforeNavigate2(sender, ev);
        }

        /// <summary>
        /// Central pre-navigation hook. It makes this control active, refreshes the ready state and
        /// ignores navigations during a leave. It builds IeNavigateData from the event and lets
        /// NavigationStarting listeners cancel it, optionally with an abort message or a changed
        /// URL to schedule. An accepted navigation updates the current URLs and stamps
        /// _navigationStarted; a top-level one also resets the remote user agent and applies a
        /// pending window.external.
        /// </summary>
        private void OnBeforeNavigate2(object sender,
            INativeBrowserEvents_BeforeNavigate2Event ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", ev.uRL as string, ", TargetFrameName=", ev.targetFrameName as string, ", Leaving=", _leaving))
            {
                _activeBrowserControl = this;
                UpdateReadystate();
                if (_leaving)
                    return;
                var url = ev.uRL as string;
                bool topLevel = IsTopLevel(ev.pDisp);
                var navData = new IeNavigateData()
                {
                    Url = url,
                    Flags = ev.flags,
                    TargetFrameName = ev.targetFrameName as string,
                    PostData = (byte[])ev.postData
                };
                navData.AddHeaders(ev.headers as string);
                NavigationStartingEventArgs startingArgs = new NavigationStartingEventArgs(navData, topLevel);
                if (NavigationStarting != null)
                {
                    NavigationStarting(this, startingArgs);
                    ev.cancel = startingArgs.Cancel;
                    if (startingArgs.Cancel)
                    {
                        Log.Verbose("Navigation to '" + url + "' cancelled!");
                        if (startingArgs.AbortMessage.IsSet())
                        {
                            // The abort message is shown as an about: URL; for example, the
                            // message "denied" becomes "about:denied".
                            string abortUrl = "about:" + startingArgs.AbortMessage;
                            if (topLevel)
                            {
                                // The top-level redirect is posted to the dispatcher, so it runs
                                // after this cancelled event has returned.
                                Dispatcher.CurrentDispatcher.BeginInvoke(new MethodInvoker(() => { Stop(); Navigate(abortUrl); }));
                            }
                            else
                            {
                                // A frame is redirected on its own dispatch object through
                                // late-bound Navigate2, which leaves the top-level page untouched.
                                ev.pDisp.GetType().InvokeMember("Navigate2",
                                    BindingFlags.InvokeMethod, null, ev.pDisp, new object[] { abortUrl });
                            }
                        }
                        else if (url != startingArgs.NavigationData.Url)
                        {
                            // When a listener changed the URL but gave no abort message, navData
                            // is kept for UpdateReadystate to start once the document is Complete.
                            Log.Verbose("Scheduling Navigation to '" + startingArgs.NavigationData.Url + "'.");
                            _scheduledNavigation = navData;
                        }
                    }
                }
                if (!startingArgs.Cancel)
                {
                    _currentUrl = navData.Url;
                    if (topLevel)
                    {
                        if (IsRunningInRemoteContext)
                        {
                            // In remote context each top-level navigation starts from the original
                            // agent; a later EmulationModeSet may rewrite it again.
                            AdaptUserAgent(null);
                        }
                        _currentTopLevelUrl = _currentUrl;
                        if (_pendingExternal != null)
                        {
                            // The pending external is applied only now, at a top-level navigation,
                            // and then dropped.
                            _axBrowserCtrl.SetExternal(_pendingExternal);
                            Log<Ambits.Browser>.Verbose("Called AxNativeBrowser.SetExternal() with non-null param.");
                            _pendingExternal = null;
                        }
                    }
                    _navigationStarted = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Runs for the main document and for each frame. Empty or unsupported URLs raise
        /// NavigationFailed with UNKNOWN_PROTOCOL and detach the debug document. Otherwise, unless
        /// the event arrives while the body is still loading, it raises DomContentLoaded with the
        /// body's scroll size (0 when there is no body). It also starts a favicon scan for
        /// top-level pages and retries any pending zoom change. The debug tools then get the
        /// current document.
        /// </summary>
        private void OnDocumentComplete(object sender,
            INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            bool topLevel = IsTopLevel(ev.pDisp);
            var url = ev.uRL as string;
            using (new Footprint<Ambits.Browser>(null, ", Url=", url, ", TopLevel=", topLevel))
            {
                UpdateReadystate();
                if (topLevel && "about:blank".Equals(url, StringComparison.InvariantCultureIgnoreCase))
                {
                    // OnTitleChange ignores the title "about:blank", so for a blank top-level page
                    // the URL is set as the title here.
                    DocumentTitle = url;
                }
                if (!IsProtocolSupported(url, topLevel))
                {
                    if (url != null)
                    {
                        NavigationFailed?.Invoke(this,
                            new NavigationFailedEventArgs(url, topLevel, "UNKNOWN_PROTOCOL"));
                    }
                    if (DebugTools != null)
                    {
                        DebugTools.NativeDocument = null;
                        DebugTools.InvalidateDocument();
                    }
                    return;
                }
                // IHTMLDocument2 is always available after DocumentComplete
                // even if DocumentElement is not available yet...
                mshtml.IHTMLDocument2 document = _axBrowserCtrl.document as mshtml.IHTMLDocument2;
                if (document != null)
                {
                    if (document.body == null && document.readyState.Equals("loading", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // skip this premature event
                        Log<Ambits.Browser>.Verbose("DocumentComplete event was fired while body is still loading. Will not propagate event to listeners.");
                    }
                    else
                    {
                        int scrollHeight = (document.body as mshtml.IHTMLElement2)?.scrollHeight ?? 0;
                        int scrollWidth = (document.body as mshtml.IHTMLElement2)?.scrollWidth ?? 0;
                        DomContentLoaded?.Invoke(this, new DomContentLoadedEventArgs(url, topLevel, scrollHeight, scrollWidth));
                        if (topLevel && FaviconUrlChanged != null)
                        {
                            // The favicon is looked up asynchronously, and FaviconUrlChanged
                            // listeners are invoked from the task continuation.
                            ScanDocumentForFavicon(url).ContinueWith(favIconUrlTask =>
                            {
                                string favIconUrl = favIconUrlTask.Result;
                                FaviconUrlChanged?.Invoke(this, new WebResourceEventArgs(favIconUrl, true));
                            });
                        }
                        if (_browserZoomChangePending)
                        {
                            UpdateBrowserZoom();
                        }
                    }
                }

                if (DebugTools != null)
                {
                    DebugTools.NativeDocument = _axBrowserCtrl.document;
                    DebugTools.InvalidateDocument();
                }
            }
        }

        /**
         * Creates a javascript object, which provides some accelerator methods for web applications
         * (suc has window.external._exec(..)).
         * Returns true, if object is available (after reconnect upon RDP reconnect, OLE objects may become invalid).
         */
        private bool MakeJavascriptObjectAvailable()
        {
            using (new Footprint<Ambits.Browser>())
            {
                try
                {
                    _javascriptObject = _axBrowserCtrl.GetScript();
                }
                catch (Exception)
                {
                    // ignore: RDP session may be disconnected
                }
                // In remote context the current document's moniker name is refreshed as well;
                // failures there are only logged.
                if (IsRunningInRemoteContext)
                {
                    try
                    {
                        // get document as com object:
                        if (_axBrowserCtrl.document != null)
                        {
                            _documentMonikerName = Native.GetMonikerNameForRemotableObject(_axBrowserCtrl.document);
                        }
                    }
                    catch(Exception e)
                    {
                        Log.LogException(e, "MakeJavascriptObjectAvailable");
                    }
                }
                return _javascriptObject != null;
            }
        }

        /// <summary>
        /// Skips events for active documents (pages being displayed) and events with no
        /// FileDownload listener. Listeners get progress 0 and may cancel. An accepted download
        /// stamps _fileDownLoadStarted, which UpdateReadystate uses to detect completion.
        /// </summary>
        private void OnFileDownload(object sender,
            INativeBrowserEvents_FileDownloadEvent ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", ActiveDocument=", ev.activeDocument))
            {
                UpdateReadystate();
                if (FileDownload == null || ev.activeDocument)
                    return;
                FileDownloadEventArgs dlArgs = new FileDownloadEventArgs(_currentUrl, null, 0);
                FileDownload(this, dlArgs);
                if (dlArgs.Cancel)
                {
                    ev.cancel = true;
                }
                else
                {
                    _fileDownLoadStarted = DateTime.Now;
                }
            }
        }
        private bool IsProtocolSupported(string url, bool topLevel)
        {
            if (!url.IsSet())
                return false;
            if (!topLevel)
                return true;
            return url.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase) ||
                    url.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase) ||
                    url.StartsWith("res:", StringComparison.InvariantCultureIgnoreCase) ||
                    url.StartsWith("about:", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A pending leave is completed first, reporting true. Otherwise it updates LocationUrl and
        /// ignores unsupported URLs after a ready-state refresh. For other URLs it fetches the
        /// script object again on non-blank pages and raises NavigationCompleted.
        /// </summary>
        private void OnNavigateComplete2(object sender,
            INativeBrowserEvents_NavigateComplete2Event ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", ev.uRL as string))
            {
                if (_leaving)
                {
                    _leaving = false;
                    Busy = false;
                    _leftCallback?.Invoke(true);
                    return;
                }
                LocationUrl = _axBrowserCtrl.LocationURL;
                var url = ev.uRL as string;
                bool topLevel = IsTopLevel(ev.pDisp);
                if (!IsProtocolSupported(url, topLevel))
                {
                    UpdateReadystate();
                    return;
                }
                // IE 11 kills any javascript object of current window even when navigating to
                // a new location in the same window: we must request a new instance.
                if (!url.Equals("about:blank", StringComparison.InvariantCultureIgnoreCase))
                {
                    MakeJavascriptObjectAvailable();
                }
                UpdateReadystate();
                NavigationCompleted?.Invoke(this, new WebResourceEventArgs(url, topLevel));
            }
        }

        /// <summary>
        /// Raises NavigationFailed with the label UNKNOWN_PROTOCOL for the one status value
        /// compared here, and with the raw status code for any other value.
        /// </summary>
        private void OnNavigateError(object sender,
            INativeBrowserEvents_NavigateErrorEvent ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", ev.uRL.ToString()))
            {
                UpdateReadystate();
                object code = ((int)ev.statusCode == -2146697203) ? "UNKNOWN_PROTOCOL" : ev.statusCode;
                NavigationFailed?.Invoke(this,
                    new NavigationFailedEventArgs(ev.uRL.ToString(), IsTopLevel(ev.pDisp), code));
            }
        }

        /// <summary>
        /// Starts the transfer phase; meanwhile UpdateReadystate keeps renewing the download start
        /// time and TryLeavePage defers leaving.
        /// </summary>
        private void OnDownloadBegin(object sender, System.EventArgs ev)
        {
            using (new Footprint<Ambits.Browser>())
            {
                _downloading = true;
            }
        }
        /// <summary>
        /// Ends the transfer phase and carries out a leave that was deferred during it. It also
        /// refreshes LocationUrl and copies IgnoreScriptErrors and EnableElementEvents onto the
        /// native control where they differ.
        /// </summary>
        private void OnDownloadComplete(object sender, System.EventArgs ev)
        {
            using (new Footprint<Ambits.Browser>())
            {
                _downloading = false;
                if (_leavingWhileBusyRequested != null)
                {
                    LeavePageRegularly();
                }
                LocationUrl = _axBrowserCtrl.LocationURL;
                if (IgnoreScriptErrors != _axBrowserCtrl.IgnoreScriptErrors)
                {
                    _axBrowserCtrl.IgnoreScriptErrors = IgnoreScriptErrors;
                }
                if (EnableElementEvents != _axBrowserCtrl.EnableElementEvents)
                {
                    _axBrowserCtrl.EnableElementEvents = EnableElementEvents;
                }
            }
        }

        /// <summary>
        /// Sets the native zoom to OpticalZoom times DpiScaleFactor, truncated to int: 100 at
        /// factor 1.5 becomes 150, and 125 at 1.25 becomes 156. The pending flag is cleared only on
        /// success, so OnDocumentComplete retries after a failure.
        /// </summary>
        private void UpdateBrowserZoom()
        {
            _browserZoomChangePending = true;
            try
            {
                _axBrowserCtrl.OpticalZoom = (int)(OpticalZoom * DpiScaleFactor);
                _browserZoomChangePending = false;
            }
            catch (Exception)
            {
                // document may be not available while loading it (this is an include, displayed in a frame):
                // try it again after next OnDocumentComplete event...
            }
        }

        /// <summary>
        /// Lets NewWindowRequested listeners handle a pop-up request; without listeners, or for
        /// javascript:void(0) URLs, the request is ignored. The args carry the URL, its context and
        /// whether the flags force or suggest a window, and a listener may cancel. If a listener
        /// supplies a new browser control, that control's Application object is returned through
        /// ppDisp, so the opener gets the new window.
        /// </summary>
        private void OnNewWindow3(object sender,
            INativeBrowserEvents_NewWindow3Event ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", ev.bstrUrl, ", Context=", ev.bstrUrlContext, ", Flags=", ev.dwFlags))
            {
                UpdateReadystate();
                // attention: new tabs w/ target "_blank" are fired:
                // 1st: as new tab w/o opener
                // 2nd: as new tab w/ opener
                // thus: injected JS-Objects must be registered at constructor
                if (NewWindowRequested == null)
                    return;
                if (ev.bstrUrl.IsSet() && ev.bstrUrl.StartsWith("javascript:void(0)"))
                    return;
                NewWindowRequestedEventArgs args = new NewWindowRequestedEventArgs(ev.bstrUrl,
                    ev.dwFlags.IsFlagSet(NewWindow3Flags.Forcewindow), ev.bstrUrlContext,
                    ev.dwFlags.IsFlagSet(NewWindow3Flags.Suggestwindow), 0, 0);
                NewWindowRequested(this, args);
                ev.cancel = args.Cancel;
                // JScript's window.open() is expecting a com object:
                // now assign native browser from new IeWebBrowserCtrl,
                // which reflects the new browser instance as handled by IWebBrowserCtrlManager:
                if (args.NewWebBrowserCtrl != null)
                {
                    try
                    {
                        if (args.NewWebBrowserCtrl is IWebBrowserCtrl)
                        {
                            // An IWebBrowserCtrl has its control cast to AxNativeBrowser directly;
                            // any other control type has its Application property read through
                            // reflection. Failures are logged and leave ppDisp unchanged.
                            ev.ppDisp = (args.NewWebBrowserCtrl.Control as AxBrowserUtil.AxNativeBrowser).Application;
                        }
                        else
                        {
                            Type comType = args.NewWebBrowserCtrl.Control.GetType();
                            ev.ppDisp = comType.InvokeMember("Application", BindingFlags.GetProperty,
                                null, args.NewWebBrowserCtrl.Control, new object[0]);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "NewWindowRequested: Get Application object of new window");
                    }
                }
            }
        }

        /// <summary>
        /// Passes the error to the debug document and raises JavascriptError with the formatted
        /// message. It then logs the error attributes as an error, or as verbose when
        /// IgnoreScriptErrors is set. The loop alternates separators so consecutive entries read as
        /// pairs: ["line", 5, "msg", "x"] is logged as "line=5, msg=x, ".
        /// </summary>
        private void OnScriptError(object sender,
            INativeBrowserEvents_OnScriptErrorEvent ev)
        {
            (DebugTools?.Document as IeHtmlDocument)?.OnScriptError(sender, ev);
            JavascriptError?.Invoke(new ScriptErrorMessage(ev.pVal).ToString());
            using (new Footprint<Ambits.Browser>())
            {
                StringBuilder attributes = new StringBuilder();
                bool firstAttr = false;
                foreach (object attr in ev.pVal)
                {
                    attributes.Append(attr);
                    attributes.Append(firstAttr ? ", " : "=");
                    firstAttr = !firstAttr;
                }
                if (!IgnoreScriptErrors)
                {
                    Log<Ambits.Browser>.Error("ScriptError: ", attributes);
                }
                else
                {
                    Log<Ambits.Browser>.Verbose("ScriptError: ", attributes);
                }
            }
        }

        private void OnSetSecureLockIcon(object sender,
            INativeBrowserEvents_SetSecureLockIconEvent ev)
        {
            using (new Footprint<Ambits.Browser>())
            {
                UpdateReadystate();
                // Only values defined in SecurityEncryptionLevel are adopted; an unknown icon code
                // leaves SecurityLevel as it was.
                if (Enum.IsDefined(typeof(SecurityEncryptionLevel), ev.secureLockIcon))
                {
                    SecurityLevel = (SecurityEncryptionLevel)ev.secureLockIcon;
                }
            }
        }

        private void OnTitleChange(object sender,
            INativeBrowserEvents_TitleChangeEvent ev)
        {
            using (new Footprint<Ambits.Browser>(null, ", Title=", ev.text))
            {
                UpdateReadystate();
                // The title "about:blank" is ignored, so a blank page does not overwrite an
                // existing title.
                if (!"about:blank".Equals(ev.text))
                {
                    DocumentTitle = ev.text;
                }
            }
        }

        /// <summary>
        /// Reverses the scaling of UpdateBrowserZoom: a native zoom of 150 at factor 1.5 becomes
        /// OpticalZoom 100.
        /// </summary>
        private void OnUserZoomChanged(object sender, EventArgs eventArgs)
        {
            using (new Footprint<Ambits.Browser>())
            {
                OpticalZoom = (int)(_axBrowserCtrl.OpticalZoom / DpiScaleFactor);
            }
        }

        /// <summary>
        /// Both refresh handlers raise UserRefresh; the complete-refresh handler below passes true.
        /// </summary>
        private void OnUserRefresh(object sender, EventArgs args)
        {
            using (new Footprint<Ambits.Browser>())
            {
                UpdateReadystate();
                UserRefresh?.Invoke(this, new RefreshEventArgs());
            }
        }

        private void OnUserRefreshCompletely(object sender, EventArgs args)
        {
            using (new Footprint<Ambits.Browser>())
            {
                UpdateReadystate();
                UserRefresh?.Invoke(this, new RefreshEventArgs(true));
            }
        }

        /// <summary>
        /// Forwards the native user request for a new window as UserNewWindow after refreshing the
        /// ready state.
        /// </summary>
        private void OnUserNewWindow(object sender, EventArgs args)
        {
            using (new Footprint<Ambits.Browser>())
            {
                UpdateReadystate();
                UserNewWindow?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Closing listeners may cancel the native window close; with no listener the close goes
        /// ahead.
        /// </summary>
        private void OnWindowClosing(object sender,
            INativeBrowserEvents_WindowClosingEvent ev)
        {
            using (new Footprint<Ambits.Browser>())
            {
                UpdateReadystate();
                if (Closing == null)
                    return;
                CancellableEventArgs closeArgs = new CancellableEventArgs();
                Closing(this, closeArgs);
                ev.cancel = closeArgs.Cancel;
            }
        }

        /// <summary>
        /// Setting a different value raises the DpiScaleFactor change, which reapplies the native
        /// zoom; setting an equal value does nothing.
        /// </summary>
        public override double DpiScaleFactor
        {
            get
            {
                return _dpiScaleFactor;
            }
            set
            {
                if (_dpiScaleFactor == value)
                {
                    return;
                }
                _dpiScaleFactor = value;
                OnPropertyChanged(this, new PropertyChangedEventArgs("DpiScaleFactor"));
            }
        }

        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override bool DisplaySearchBar
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override List<SearchFeatures> SearchFeatures
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override void Find(string searchText, List<MatchOptions> matchOptions, bool forward)
        {
        }

        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override void StopFinding()
        {
        }
        /// <summary>
        /// Mode last reported by the interceptor for the current top-level URL; null until a mode
        /// has been reported.
        /// </summary>
        public string GetEmulationMode()
        {
            return _emulationMode;
        }

        /// <summary>
        /// Mode that the interceptor handler supplies when a response declares none.
        /// </summary>
        public void SetDefaultEmulationMode(string mode)
        {
            _defaultEmulationMode = mode;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Control and ActiveX both return the same native control instance.
        /// </summary>
        public override object Control
        {
            get { return _axBrowserCtrl; }
        }
        public override object ActiveX
        {
            get { return _axBrowserCtrl; }
        }

        public override bool DisplayDeveloperTools { get; set; }

        /// <summary>
        /// Reflects the last back-command state from CommandStateChange; false until the first such
        /// event.
        /// </summary>
        public override bool CanGoBack
        {
            get { return _canGoBack; }
        }

        #endregion

        public override string BrowserEngine
        {
            get { return "Internet Explorer"; }
        }
        /// <summary>
        /// Taken from system information rather than queried from the control.
        /// </summary>
        public override string BrowserVersion
        {
            get
            {
                return BasicSystemInformation.InstalledInternetExplorer;
            }
        }
        #region Events
        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override event System.EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
        /// <summary>
        /// Not supported by IeBrowserCtrl, because IE provides its own UI.
        /// </summary>
        public override event System.EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Used only by the CurrentUserAgent setter; the string is marshalled as ANSI and its
        /// character count is passed as the buffer length.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);
        #endregion
    }
}
