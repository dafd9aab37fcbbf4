using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.browser
{
    public class NavigateData : INavigateData
    {
        public string Url { get; set; }
        public byte[] PostData { get; set; }
        public string TargetFrameName { get; set; }
        /// <summary>
        /// Header name to value; names compare as HTTP names do, without case.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// "Name: value" lines, as HeaderString gives them; null adds none.
        /// </summary>
        public string HeaderString
        {
            get { return string.Concat(Headers.Select(header => header.Key + ": " + header.Value + "\r\n")); }
        }

        public void AddHeaders(string headers)
        {
            if (headers == null)
                return;
            foreach (string line in headers.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
        }
    }
}
