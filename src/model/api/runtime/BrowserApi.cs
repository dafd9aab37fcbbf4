using System;
using System.IO;

namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A browser control as its host and other controls see it.
    /// </summary>
    public interface IWebBrowserCtrl
    {
        void Stop();
        void Navigate(INavigateData navData);
        object Control { get; }
    }

    /// <summary>
    /// A browser control that can run in a remote context, where its native parts are reached
    /// through Running Object Table monikers.
    /// </summary>
    public interface IRemotableWebBrowserCtrl : IWebBrowserCtrl
    {
        bool IsRunningInRemoteContext { get; set; }
        string NativeBrowserMonikerName { get; }
        string DocumentMonikerName { get; }
    }

    /// <summary>
    /// Document modes (X-UA-Compatible) and the user agent that goes with them.
    /// </summary>
    public interface IEmulationModeHandler
    {
        bool UseOriginalUserAgentForStandardmodes { get; set; }
        void AdaptUserAgent(string documentMode);
        string GetEmulationMode();
        void SetDefaultEmulationMode(string mode);
    }

    public interface INavigateData
    {
        string Url { get; set; }
        byte[] PostData { get; set; }
        string HeaderString { get; }
        string TargetFrameName { get; set; }
    }

    public interface IJavascriptResponse
    {
        bool Success { get; }
        /// <summary>
        /// The script's result, or the error message when Success is false.
        /// </summary>
        object Result { get; }
    }

    /// <summary>
    /// The host's window.external object.
    /// </summary>
    public interface IWindowExternal
    {
        event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
    }

    public interface IWebDebugTools
    {
        object NativeDocument { get; set; }
        /// <summary>
        /// The tools' view of NativeDocument, made anew after InvalidateDocument.
        /// </summary>
        object Document { get; }
        void InvalidateDocument();
    }

    public interface ICancellableEventArgs
    {
        bool Cancel { get; set; }
    }

    public interface IWebResourceEventArgs
    {
        string Url { get; }
        bool TopLevel { get; }
    }

    public interface IDomContentLoadedEventArgs : IWebResourceEventArgs
    {
        int ScrollHeight { get; }
        int ScrollWidth { get; }
    }

    public interface IFileDownloadEventArgs : ICancellableEventArgs
    {
        string Url { get; }
        FileInfo File { get; }
        int Progress { get; }
    }

    public interface INavigationFailedEventArgs : IWebResourceEventArgs
    {
        object ErrorCode { get; }
        /// <summary>
        /// The browser that took the navigation over, if any.
        /// </summary>
        IWebBrowserCtrl Browser { get; }
    }

    public interface INavigationStartingEventArgs : IWebResourceEventArgs, ICancellableEventArgs
    {
        /// <summary>
        /// Shown as an about: page in place of a cancelled navigation.
        /// </summary>
        string AbortMessage { get; set; }
        INavigateData NavigationData { get; }
    }

    public interface INewWindowRequestedEventArgs : ICancellableEventArgs
    {
        string Url { get; }
        bool ForceWindow { get; }
        string Context { get; }
        bool SuggestWindow { get; }
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// Set by the host: the control it made for the new window.
        /// </summary>
        IWebBrowserCtrl NewWebBrowserCtrl { get; set; }
    }

    public interface IRefreshEventArgs
    {
        bool Completely { get; }
    }

    public interface IResourceDownloadEventArgs : ICancellableEventArgs
    {
        string Url { get; }
        /// <summary>
        /// The request's or the response's headers.
        /// </summary>
        string Headers { get; }
    }

    public interface IBasicAuthenticationRequestedEventArgs
    {
    }

    public interface ITabOutEventArgs
    {
    }

    public interface ISearchMatchCountEventArgs
    {
    }

    public interface ISearchSelectionChangedEventArgs
    {
    }

    public enum SearchFeatures
    {
    }

    public enum MatchOptions
    {
    }

    /// <summary>
    /// Internet Explorer's text sizes (OLECMDID_ZOOM).
    /// </summary>
    public enum FontSize
    {
        Smallest = 0,
        Smaller = 1,
        Medium = 2,
        Larger = 3,
        Largest = 4
    }

    /// <summary>
    /// Internet Explorer's SecureLockIcon values.
    /// </summary>
    public enum SecurityEncryptionLevel
    {
        Unsecure = 0,
        Mixed = 1,
        SecureUnknownBits = 2,
        Secure40Bit = 3,
        Secure56Bit = 4,
        SecureFortezza = 5,
        Secure128Bit = 6
    }

    public static class RuntimeUtil
    {
        /// <summary>
        /// Cutting a URL at '?' also drops its fragment, the intent ("#..."): when launchUri has
        /// one and requestUrl lacks it, requestUrl gets it back.
        /// </summary>
        public static void AddIntentIfNeeded(ref string requestUrl, ref string launchUri)
        {
            int intentStart = launchUri.IndexOf('#');
            if (intentStart >= 0 && requestUrl.IndexOf('#') < 0)
            {
                requestUrl += launchUri.Substring(intentStart);
            }
        }
    }
}
