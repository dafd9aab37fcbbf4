/*
 * Turns each HTTP request and response passed to this hook into events on one shared instance. A
 * request or response handler can set Cancel, which makes the matching method return false. For
 * responses not cancelled, the X-UA-Compatible header is checked next. When it is absent,
 * EmulationModeMissing lets a handler supply a mode, which is written into the headers only if
 * EmulationModeInjectionEnabled is on and the mode is not "none". Any set mode, present or
 * supplied, is then reported through EmulationModeSet.
 */
using System;
using System.Net;
using BrowserUtil;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    /// <summary>
    /// Sees every HTTP request and response of the process's browsers.
    /// </summary>
    public class HttpInterceptor : IHttpTransactionHook
    {
        private const string XUaCompatible = "X-UA-Compatible";

        /// <summary>
        /// Created once at type initialization and shared by every caller that goes through
        /// Instance.
        /// </summary>
        public static HttpInterceptor Instance { get; } = new HttpInterceptor();

        public event EventHandler<HttpInterceptorRequestArgs> HttpInterceptorRequest;
        public event EventHandler<HttpInterceptorResponseArgs> HttpInterceptorResponse;
        public event EventHandler<HttpInterceptorEmulationModeSetArgs> HttpInterceptorEmulationModeSet;
        public event EventHandler<HttpInterceptorEmulationModeMissingArgs> HttpInterceptorEmulationModeMissing;

        /// <summary>
        /// Whether a mode decided for a response without one is added to it.
        /// </summary>
        public bool EmulationModeInjectionEnabled { get; set; }

        public bool BeginningTransaction(string url, WebHeaderCollection requestHeaders)
        {
            // Handlers get the headers as a string from WebHeaderCollection.ToString, so they
            // cannot change the request through these args.
            var request = new HttpInterceptorRequestArgs(url, requestHeaders.ToString());
            HttpInterceptorRequest?.Invoke(this, request);
            // With no handler, Cancel stays false and the request proceeds.
            return !request.Cancel;
        }

        public bool OnResponse(string url, WebHeaderCollection responseHeaders)
        {
            var response = new HttpInterceptorResponseArgs(url, responseHeaders.ToString());
            HttpInterceptorResponse?.Invoke(this, response);
            // A cancelled response skips the emulation-mode handling, so neither mode event is
            // raised.
            if (response.Cancel)
                return false;
            // The indexer gives null only for an absent header. A present but empty value is "",
            // which raises no Missing event and, failing IsSet, no Set event either.
            string mode = responseHeaders[XUaCompatible];
            if (mode == null)
            {
                var missing = new HttpInterceptorEmulationModeMissingArgs(url);
                HttpInterceptorEmulationModeMissing?.Invoke(this, missing);
                // Stays null if no handler assigns it, which leads to no events below.
                mode = missing.EmulationMode;
                // Trace: a supplied "none" is not injected, yet it passes IsSet below, so
                // EmulationModeSet still fires with Mode "none".
                if (mode.IsSet() && mode != "none" && EmulationModeInjectionEnabled)
                {
                    // Writes into the caller's collection, so whoever reads responseHeaders after
                    // this returns sees the added header.
                    responseHeaders[XUaCompatible] = mode;
                }
            }
            if (mode.IsSet())
            {
                HttpInterceptorEmulationModeSet?.Invoke(this, new HttpInterceptorEmulationModeSetArgs(url, mode));
            }
            return true;
        }

        public class HttpInterceptorRequestArgs : EventArgs
        {
            public HttpInterceptorRequestArgs(string url, string headers)
            {
                Url = url;
                Headers = headers;
            }

            public string Url { get; }
            public string Headers { get; }
            /// <summary>
            /// Starts false; a handler sets it to make BeginningTransaction return false.
            /// </summary>
            public bool Cancel { get; set; }
        }

        public class HttpInterceptorResponseArgs : EventArgs
        {
            public HttpInterceptorResponseArgs(string url, string response)
            {
                Url = url;
                Response = response;
            }

            public string Url { get; }
            /// <summary>
            /// The response's headers.
            /// </summary>
            public string Response { get; }
            /// <summary>
            /// Starts false; true makes OnResponse return false before any mode handling.
            /// </summary>
            public bool Cancel { get; set; }
        }

        public class HttpInterceptorEmulationModeSetArgs : EventArgs
        {
            public HttpInterceptorEmulationModeSetArgs(string url, string mode)
            {
                Url = url;
                Mode = mode;
            }

            public string Url { get; }
            public string Mode { get; }
        }

        public class HttpInterceptorEmulationModeMissingArgs : EventArgs
        {
            public HttpInterceptorEmulationModeMissingArgs(string url)
            {
                Url = url;
            }

            public string Url { get; }
            /// <summary>
            /// Null until a handler sets it; "none" or an empty value means no header is injected.
            /// </summary>
            public string EmulationMode { get; set; }
        }
    }
}
