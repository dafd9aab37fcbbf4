// Stand-in for the Internet Explorer host's interop types: the WebBrowser control's event
// classes and handler delegates (AxInterop), its command ids (Interop), mshtml's document
// interfaces, and the process-wide request/response hook that urlmon's protocol-handler
// registration offers. Only what IeBrowserCtrl and the stand-in use.
using System;
using System.Net;

namespace AxBrowserUtil
{
    public class INativeBrowserEvents_BeforeNavigate2Event
    {
        public object pDisp;
        public object uRL;
        public object flags;
        public object targetFrameName;
        public object postData;
        public object headers;
        public bool cancel;
    }

    public class INativeBrowserEvents_DocumentCompleteEvent
    {
        public object pDisp;
        public object uRL;
    }

    public class INativeBrowserEvents_NavigateComplete2Event
    {
        public object pDisp;
        public object uRL;
    }

    public class INativeBrowserEvents_NavigateErrorEvent
    {
        public object pDisp;
        public object uRL;
        public object statusCode;
        public bool cancel;
    }

    public class INativeBrowserEvents_FileDownloadEvent
    {
        public bool activeDocument;
        public bool cancel;
    }

    public class INativeBrowserEvents_NewWindow3Event
    {
        public object ppDisp;
        public bool cancel;
        public uint dwFlags;
        public string bstrUrlContext;
        public string bstrUrl;
    }

    public class INativeBrowserEvents_SetSecureLockIconEvent
    {
        public int secureLockIcon;
    }

    public class INativeBrowserEvents_TitleChangeEvent
    {
        public string text;
    }

    public class INativeBrowserEvents_WindowClosingEvent
    {
        public bool cancel;
    }

    public class INativeBrowserEvents_OnScriptErrorEvent
    {
        /// <summary>
        /// Alternating names and values.
        /// </summary>
        public object[] pVal;
    }

    public class INativeBrowserEvents_CommandStateChangeEvent
    {
        public int command;
        public bool enable;
    }

    public delegate void INativeBrowserEvents_BeforeNavigate2EventHandler(object sender, INativeBrowserEvents_BeforeNavigate2Event e);
    public delegate void INativeBrowserEvents_DocumentCompleteEventHandler(object sender, INativeBrowserEvents_DocumentCompleteEvent e);
    public delegate void INativeBrowserEvents_NavigateComplete2EventHandler(object sender, INativeBrowserEvents_NavigateComplete2Event e);
    public delegate void INativeBrowserEvents_NavigateErrorEventHandler(object sender, INativeBrowserEvents_NavigateErrorEvent e);
    public delegate void INativeBrowserEvents_FileDownloadEventHandler(object sender, INativeBrowserEvents_FileDownloadEvent e);
    public delegate void INativeBrowserEvents_NewWindow3EventHandler(object sender, INativeBrowserEvents_NewWindow3Event e);
    public delegate void INativeBrowserEvents_SetSecureLockIconEventHandler(object sender, INativeBrowserEvents_SetSecureLockIconEvent e);
    public delegate void INativeBrowserEvents_TitleChangeEventHandler(object sender, INativeBrowserEvents_TitleChangeEvent e);
    public delegate void INativeBrowserEvents_WindowClosingEventHandler(object sender, INativeBrowserEvents_WindowClosingEvent e);
    public delegate void INativeBrowserEvents_OnScriptErrorEventHandler(object sender, INativeBrowserEvents_OnScriptErrorEvent e);
    public delegate void INativeBrowserEvents_CommandStateChangeEventHandler(object sender, INativeBrowserEvents_CommandStateChangeEvent e);
}

namespace BrowserUtil
{
    public enum OLECMDID
    {
        OLECMDID_ZOOM = 19
    }

    public enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DONTPROMPTUSER = 2
    }

    /// <summary>
    /// A process-wide hook into every HTTP request of the browser (urlmon's BeginningTransaction
    /// and OnResponse).
    /// </summary>
    public interface IHttpTransactionHook
    {
        /// <summary>
        /// Before the request is sent; false cancels it.
        /// </summary>
        bool BeginningTransaction(string url, WebHeaderCollection requestHeaders);

        /// <summary>
        /// When the response headers arrive; false drops the response. A header added here
        /// counts as if the server had sent it.
        /// </summary>
        bool OnResponse(string url, WebHeaderCollection responseHeaders);
    }

    /// <summary>
    /// Stands for urlmon's protocol-handler registration.
    /// </summary>
    public static class InternetSession
    {
        public static IHttpTransactionHook TransactionHook { get; set; }
    }
}

namespace mshtml
{
    public interface IHTMLElement
    {
    }

    public interface IHTMLElement2
    {
        int scrollHeight { get; }
        int scrollWidth { get; }
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
        string readyState { get; }
    }
}
