/*
 * Abstract base that keeps the observable state shared by the browser controls and declares the
 * events and operations a concrete engine supplies. Every state setter goes through Set, which
 * stores the value and raises PropertyChanged only when it differs from the old one. The
 * constructor subscribes the virtual OnPropertyChanged to that same event, so a subclass reacts to
 * changes by overriding it, and Dispose detaches it again. ScanDocumentForFavicon uses the
 * abstract GetDocumentTextAsync to find the page's icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// Base of the browser controls. The state properties notify through PropertyChanged, for the
    /// host's bindings and for OnPropertyChanged of the control itself.
    /// </summary>
    public abstract class SapBrowser : IWebBrowserCtrl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Backing fields for the notifying properties; writing them directly skips
        /// PropertyChanged, so changes go through the property setters.
        /// </summary>
        private bool _busy;
        private WebBrowserReadyState _readyState;
        private string _documentTitle;
        private string _locationUrl;
        private SecurityEncryptionLevel _securityLevel;
        /// <summary>
        /// Starts at 100, so an untouched control reports no zoom; the other fields start at their
        /// type defaults.
        /// </summary>
        private int _opticalZoom = 100;
        private bool _ignoreScriptErrors;
        private bool _enableElementEvents;

        protected SapBrowser()
        {
            // Subscribed before any outside handler can be, so OnPropertyChanged runs ahead of
            // handlers added later, because multicast delegates run in subscription order.
            PropertyChanged += OnPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Busy { get { return _busy; } set { Set(ref _busy, value, nameof(Busy)); } }
        public WebBrowserReadyState ReadyState { get { return _readyState; } set { Set(ref _readyState, value, nameof(ReadyState)); } }
        public string DocumentTitle { get { return _documentTitle; } set { Set(ref _documentTitle, value, nameof(DocumentTitle)); } }
        public string LocationUrl { get { return _locationUrl; } set { Set(ref _locationUrl, value, nameof(LocationUrl)); } }
        public SecurityEncryptionLevel SecurityLevel { get { return _securityLevel; } set { Set(ref _securityLevel, value, nameof(SecurityLevel)); } }
        /// <summary>
        /// Zoom in percent; 100 is 100 %.
        /// </summary>
        public int OpticalZoom { get { return _opticalZoom; } set { Set(ref _opticalZoom, value, nameof(OpticalZoom)); } }
        public bool IgnoreScriptErrors { get { return _ignoreScriptErrors; } set { Set(ref _ignoreScriptErrors, value, nameof(IgnoreScriptErrors)); } }
        public bool EnableElementEvents { get { return _enableElementEvents; } set { Set(ref _enableElementEvents, value, nameof(EnableElementEvents)); } }
        /// <summary>
        /// Set by the host before the first navigation of a control made for a new window.
        /// </summary>
        public IWebBrowserCtrl Opener { get; set; }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // Uses the type's default equality, so an equal value changes nothing. On a new
            // control, setting OpticalZoom to 100 raises no event, while 125 stores the value and
            // raises PropertyChanged with "OpticalZoom". For strings, equal text, or null
            // replacing null, raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // Raised after the field is stored, so handlers that read the property see the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Empty by default; an override runs for every notified change of this instance.
        /// </summary>
        public virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
        }

        public virtual void Dispose()
        {
            // Removes only the control's own handler; handlers added by others stay attached, and
            // an override that skips this base leaves OnPropertyChanged subscribed.
            PropertyChanged -= OnPropertyChanged;
        }

        /// <summary>
        /// The page's icon link (rel "icon" or "shortcut icon") made absolute against url; without
        /// one, /favicon.ico at url's origin.
        /// </summary>
        protected async Task<string> ScanDocumentForFavicon(string url)
        {
            string text = await GetDocumentTextAsync();
            // Null document text is scanned as empty and falls through to the default icon. Each
            // link tag, up to its first '>', is checked without regard to case in document order,
            // and the first qualifying one wins.
            foreach (Match link in Regex.Matches(text ?? "", "<link\\b[^>]*>", RegexOptions.IgnoreCase))
            {
                // rel is trimmed and lower-cased, so "Shortcut Icon" matches, but other values
                // such as "icon shortcut" or "apple-touch-icon" do not.
                string rel = Attribute(link.Value, "rel")?.Trim().ToLowerInvariant();
                string href = Attribute(link.Value, "href");
                if ((rel == "icon" || rel == "shortcut icon") && href.IsSet())
                {
                    return new Uri(new Uri(url), href).AbsoluteUri;
                }
            }
            return new Uri(new Uri(url), "/favicon.ico").AbsoluteUri;
        }

        private static string Attribute(string tag, string name)
        {
            // The name must follow whitespace, so "data-rel" does not count as rel; the value may
            // be double-quoted, single-quoted, or bare up to whitespace or '>'.
            Match value = Regex.Match(tag, "\\s" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            // Only one of the three groups takes part in a match and the others are empty, so
            // joining them yields that value. An empty quoted value gives "", a missing attribute
            // gives null; for example, <link rel='icon' href=fav.png> gives "icon" and "fav.png".
            return value.Success ? value.Groups[1].Value + value.Groups[2].Value + value.Groups[3].Value : null;
        }

        /// <summary>
        /// These events and the members below are left to each engine's subclass; this base raises
        /// none of them.
        /// </summary>
        public abstract event EventHandler<ICancellableEventArgs> Closing;
        public abstract event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;
        public abstract event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;
        public abstract event EventHandler<IFileDownloadEventArgs> FileDownload;
        public abstract event EventHandler<EventArgs> InstanceCrashed;
        public abstract event EventHandler<IWebResourceEventArgs> NavigationCompleted;
        public abstract event EventHandler<INavigationFailedEventArgs> NavigationFailed;
        public abstract event EventHandler<INavigationStartingEventArgs> NavigationStarting;
        public abstract event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;
        public abstract event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
        public abstract event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public abstract event EventHandler<EventArgs> UserNewWindow;
        public abstract event EventHandler<IRefreshEventArgs> UserRefresh;
        public abstract event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;
        public abstract event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
        public abstract event EventHandler<ITabOutEventArgs> UserTabOut;
        public abstract event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
        public abstract event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;

        public abstract void SetRegisteredShortCuts(List<KeyGesture> shortcutsGestures);
        public abstract Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters);
        public abstract IJavascriptResponse EvaluateScript(string name, object[] parameters);
        public abstract void ExecuteScript(string script);
        public abstract IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);
        public abstract IWebDebugTools DebugTools { get; }
        public abstract Task<string> GetDocumentTextAsync();
        public abstract object JavascriptObject { get; }
        public abstract void Navigate(INavigateData navData);
        public abstract void Navigate(string urlString);
        public abstract void Refresh(bool completely);
        public abstract void Back();
        public abstract FontSize FontSize { set; }
        public abstract void SetExternal(object windowExternal);
        public abstract void Stop();
        public abstract void TryLeavePage(Action<bool> completedCallback);
        public abstract double DpiScaleFactor { get; set; }
        public abstract bool DisplaySearchBar { get; }
        public abstract List<SearchFeatures> SearchFeatures { get; }
        public abstract void Find(string searchText, List<MatchOptions> matchOptions, bool forward);
        public abstract void StopFinding();
        public abstract object Control { get; }
        public abstract object ActiveX { get; }
        public abstract bool DisplayDeveloperTools { get; set; }
        public abstract bool CanGoBack { get; }
        public abstract string BrowserEngine { get; }
        public abstract string BrowserVersion { get; }
    }
}
