/*
 * Concrete argument objects for the browser control's events, each implementing its interface from
 * the runtime API. Cancellable kinds derive from CancellableEventArgs, whose Cancel flag is how a
 * handler answers the raiser. The web-resource kinds derive from WebResourceEventArgs and share
 * Url and TopLevel. Values come in through constructors and are read-only afterwards, except
 * Cancel, AbortMessage and NewWebBrowserCtrl, which handlers may set for the raiser to read back.
 */
using System;
using System.IO;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.browser
{
    public class CancellableEventArgs : EventArgs, ICancellableEventArgs
    {
        /// <summary>
        /// Starts false; a handler sets it to ask that the action not go ahead.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public class WebResourceEventArgs : EventArgs, IWebResourceEventArgs
    {
        public WebResourceEventArgs(string url, bool topLevel)
        {
            Url = url;
            TopLevel = topLevel;
        }

        public string Url { get; }
        public bool TopLevel { get; }
    }

    public class DomContentLoadedEventArgs : WebResourceEventArgs, IDomContentLoadedEventArgs
    {
        public DomContentLoadedEventArgs(string url, bool topLevel, int scrollHeight, int scrollWidth) : base(url, topLevel)
        {
            ScrollHeight = scrollHeight;
            ScrollWidth = scrollWidth;
        }

        public int ScrollHeight { get; }
        public int ScrollWidth { get; }
    }

    public class FileDownloadEventArgs : CancellableEventArgs, IFileDownloadEventArgs
    {
        public FileDownloadEventArgs(string url, FileInfo file, int progress)
        {
            Url = url;
            File = file;
            Progress = progress;
        }

        public string Url { get; }
        public FileInfo File { get; }
        public int Progress { get; }
    }

    public class NavigationFailedEventArgs : WebResourceEventArgs, INavigationFailedEventArgs
    {
        /// <summary>
        /// Each constructor fills only one of ErrorCode and Browser; the other stays null.
        /// </summary>
        public NavigationFailedEventArgs(string url, bool topLevel, object errorCode) : base(url, topLevel)
        {
            ErrorCode = errorCode;
        }

        public NavigationFailedEventArgs(string url, bool topLevel, IWebBrowserCtrl browser) : base(url, topLevel)
        {
            Browser = browser;
        }

        public object ErrorCode { get; }
        public IWebBrowserCtrl Browser { get; }
    }

    public class NavigationStartingEventArgs : CancellableEventArgs, INavigationStartingEventArgs
    {
        /// <summary>
        /// Url is copied from navigationData at construction, so a later change to
        /// NavigationData.Url does not show in Url; a null navigationData throws
        /// NullReferenceException here.
        /// </summary>
        public NavigationStartingEventArgs(INavigateData navigationData, bool topLevel)
        {
            NavigationData = navigationData;
            Url = navigationData.Url;
            TopLevel = topLevel;
        }

        public string Url { get; }
        public bool TopLevel { get; }
        public string AbortMessage { get; set; }
        public INavigateData NavigationData { get; }
    }

    public class NewWindowRequestedEventArgs : CancellableEventArgs, INewWindowRequestedEventArgs
    {
        /// <summary>
        /// All values are stored as given, with no check on Width or Height.
        /// </summary>
        public NewWindowRequestedEventArgs(string url, bool forceWindow, string context, bool suggestWindow, int width, int height)
        {
            Url = url;
            ForceWindow = forceWindow;
            Context = context;
            SuggestWindow = suggestWindow;
            Width = width;
            Height = height;
        }

        public string Url { get; }
        public bool ForceWindow { get; }
        public string Context { get; }
        public bool SuggestWindow { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Stays null until a handler assigns the control it created.
        /// </summary>
        public IWebBrowserCtrl NewWebBrowserCtrl { get; set; }
    }

    public class RefreshEventArgs : EventArgs, IRefreshEventArgs
    {
        /// <summary>
        /// A plain refresh is one that is not complete, so Completely is false.
        /// </summary>
        public RefreshEventArgs() : this(false)
        {
        }

        public RefreshEventArgs(bool completely)
        {
            Completely = completely;
        }

        public bool Completely { get; }
    }

    public class ResourceDownloadEventArgs : CancellableEventArgs, IResourceDownloadEventArgs
    {
        /// <summary>
        /// Headers is kept as one raw string and is not parsed.
        /// </summary>
        public ResourceDownloadEventArgs(string url, string headers)
        {
            Url = url;
            Headers = headers;
        }

        public string Url { get; }
        public string Headers { get; }
    }
}
