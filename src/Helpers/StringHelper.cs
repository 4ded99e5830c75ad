/*
 * Turns user-entered server addresses into absolute URIs, adding https when no scheme is written.
 */
using System;

namespace Plugin.App.Helpers
{
    public static class StringHelper
    {
        public static string FormatePath(string host, string path, string defaultScheme = "https")
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("HostName cannot be null or empty", nameof(host));

            if (!host.Contains("://"))
            {
                host = $"{defaultScheme}://{host}";
            }

            var baseUri = new Uri(host.EndsWith("/") ? host : host + "/");
            return new Uri(baseUri, path ?? string.Empty).ToString();
        }
        
        public static bool TryNormalize(string input, out Uri uri, out string host)
        {
            uri = null;
            host = null;

            // Returns false for blank or unparsable input, or for an explicit scheme that yields
            // no host; uri can then still be non-null even though the result is false.
            if (string.IsNullOrWhiteSpace(input)) return false;

            input = input.Trim();

            // Если введено просто api.test (без схемы). With a port and no scheme, api.test:8080
            // parses as a scheme with no host, so it takes the same way.
            if (!Uri.TryCreate(input, UriKind.Absolute, out uri) || (string.IsNullOrEmpty(uri.Host) && !input.Contains("://")))
            {
                // Пробуем добавить https://
                if (!input.Contains("://"))
                {
                    if (!Uri.TryCreate("https://" + input, UriKind.Absolute, out uri))
                        return false;
                }
                else
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(uri.Host)) return false;

            host = uri.Host;
            return true;
        }
    }
}
