/*
 * Keeps the native document handed to the IE control's debug tools and wraps it lazily in an
 * IeHtmlDocument. That wrapper collects the script errors reported by the native OnScriptError
 * event. The wrapper is cached until InvalidateDocument; assigning NativeDocument alone does not
 * clear it, so only invalidation makes the next Document read wrap the current native document.
 */
using System.Collections.Generic;
using AxBrowserUtil;
using com.sap.nw.nwbc.browser.ie.controls;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.browser.ie
{
    public class IeWebDebugTools : IWebDebugTools
    {
        private readonly IeBrowserCtrl _browser;
        private IeHtmlDocument _document;

        public IeWebDebugTools(IeBrowserCtrl browser)
        {
            _browser = browser;
        }

        public object NativeDocument { get; set; }

        public object Document
        {
            get
            {
                // Wraps only when nothing is cached and a native document is present; otherwise it
                // returns the cached wrapper or null.
                if (_document == null && NativeDocument != null)
                {
                    _document = new IeHtmlDocument(NativeDocument);
                }
                return _document;
            }
        }

        public void InvalidateDocument()
        {
            // The next Document read builds a new wrapper, whose error list starts empty.
            _document = null;
        }
    }

    /// <summary>
    /// The debug tools' view of a loaded document.
    /// </summary>
    public class IeHtmlDocument
    {
        public IeHtmlDocument(object nativeDocument)
        {
            NativeDocument = nativeDocument;
        }

        public object NativeDocument { get; }
        public List<ScriptErrorMessage> ScriptErrors { get; } = new List<ScriptErrorMessage>();

        public void OnScriptError(object sender, INativeBrowserEvents_OnScriptErrorEvent ev)
        {
            // Each reported error appends one entry, and the list grows until the wrapper is
            // dropped.
            ScriptErrors.Add(new ScriptErrorMessage(ev.pVal));
        }
    }
}
