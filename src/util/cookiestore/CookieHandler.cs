/*
 * Installs HttpInterceptor as InternetSession's transaction hook through one shared CookieHandler,
 * whose flag turns later calls into no-ops.
 */
using BrowserUtil;
using com.sap.nw.nwbc.browser_com.implementation.cookies;

namespace com.sap.nw.nwbc.util.cookiestore
{
    public class CookieHandler
    {
        /// <summary>
        /// Set by the first call and never cleared.
        /// </summary>
        private bool _httpInterceptionStarted;

        public static CookieHandler Instance { get; } = new CookieHandler();

        /// <summary>
        /// Registers HttpInterceptor with the browser host's request layer, once.
        /// </summary>
        public void StartHttpInterception()
        {
            if (_httpInterceptionStarted)
                return;
            _httpInterceptionStarted = true;
            InternetSession.TransactionHook = HttpInterceptor.Instance;
        }
    }
}
