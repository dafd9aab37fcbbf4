namespace com.sap.nw.nwbc.browser.ie
{
    public class IeNavigateData : NavigateData
    {
        /// <summary>
        /// Navigate2's flags, as Internet Explorer passes them.
        /// </summary>
        public object Flags { get; set; }
    }
}
