using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// The window.external of a page when the host gives none.
    /// </summary>
    [ComVisible(true)]
    public class EmptyWindowExternal
    {
    }
}
