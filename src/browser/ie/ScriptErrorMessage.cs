/*
 * Turns the flat array from the native script-error event into a name lookup and formats it as one
 * readable line.
 */
using System.Collections.Generic;

namespace com.sap.nw.nwbc.browser.ie
{
    /// <summary>
    /// A script error from OnScriptError's alternating names and values.
    /// </summary>
    public class ScriptErrorMessage
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public ScriptErrorMessage(object[] pVal)
        {
            // Reads (name, value) pairs and skips an odd trailing element; for example, length 5
            // gives pairs at 0 and 2.
            for (int i = 0; i + 1 < pVal.Length; i += 2)
            {
                // A non-string name is stored under "", and a repeated name keeps the later value.
                _values[pVal[i] as string ?? ""] = pVal[i + 1];
            }
        }

        private object this[string name]
        {
            // A missing name gives null, which the concatenation in ToString renders as empty
            // text.
            get { return _values.TryGetValue(name, out object value) ? value : null; }
        }

        public override string ToString()
        {
            return this["errorMessage"] + " (" + this["errorUrl"] + ", line " + this["errorLine"] + ", character " + this["errorCharacter"] + ")";
        }
    }
}
