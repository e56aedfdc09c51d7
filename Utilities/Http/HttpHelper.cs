using System;

namespace Utilities.Http
{
    public static class HttpHelper
    {
        /// <summary>
        /// The unescaped value of the named parameter in the url's query, e.g. "a@b.c" for "email"
        /// in "hedge://quit/?email=a%40b.c"; empty when the url or the parameter is missing.
        /// </summary>
        public static string GetUrlParameter(string url, string name)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            var queryStart = url.IndexOf('?');
            if (queryStart < 0)
            {
                return string.Empty;
            }

            var query = url.Substring(queryStart + 1);
            var fragmentStart = query.IndexOf('#');
            if (fragmentStart >= 0)
            {
                query = query.Substring(0, fragmentStart);
            }

            foreach (var parameter in query.Split('&'))
            {
                var separator = parameter.IndexOf('=');
                var parameterName = separator < 0 ? parameter : parameter.Substring(0, separator);
                if (string.Equals(Uri.UnescapeDataString(parameterName), name, StringComparison.OrdinalIgnoreCase))
                {
                    return separator < 0 ? string.Empty : Uri.UnescapeDataString(parameter.Substring(separator + 1));
                }
            }
            return string.Empty;
        }
    }
}
