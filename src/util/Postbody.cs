using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// A form-encoded post body; parameters keep their encoding as given.
    /// </summary>
    public class Postbody
    {
        private readonly List<string> _parameters = new List<string>();

        public Postbody(string body)
        {
            Append(body);
        }

        public void Append(string body)
        {
            _parameters.AddRange(body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void Append(UrlQueryString query)
        {
            _parameters.AddRange(query.Parameters);
        }

        public string AsStringQuery
        {
            get { return string.Join("&", _parameters); }
        }

        public override string ToString()
        {
            return AsStringQuery;
        }
    }

    /// <summary>
    /// The parameters of a URL's query, without the leading '?'.
    /// </summary>
    public class UrlQueryString
    {
        public UrlQueryString(string query)
        {
            Parameters = query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal IList<string> Parameters { get; }
    }
}
