/*
 * Fixes a script call's outcome, a success flag and a result object, at construction; both are
 * read-only afterwards.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.browser
{
    public class JavascriptResponse : IJavascriptResponse
    {
        public JavascriptResponse(bool success, object result)
        {
            Success = success;
            Result = result;
        }

        public bool Success { get; }
        public object Result { get; }
    }
}
