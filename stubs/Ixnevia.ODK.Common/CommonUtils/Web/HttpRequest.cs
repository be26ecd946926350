// Replacement of the client's CommonUtils library type HttpRequest: HTTP requests on behalf of a
// page (the client's own library, not in this repository). The work is HttpClient's.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IxneVia.Client.CommonUtils.Web
{
    public static class HttpRequest
    {
        private static readonly HttpClient s_Client = new HttpClient();

        /// <summary>True for an absolute http or https URL whose host is localhost or a loopback address.</summary>
        public static bool IsLocalHostRequest(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            return uri.IsLoopback;
        }

        /// <summary>
        /// Sends the request and answers the response's status and body. The data is sent as the
        /// body for methods other than GET and HEAD. When no response comes (refused, unreachable),
        /// the status is 0 and the body is the error's message.
        /// </summary>
        public static async Task<Tuple<HttpStatusCode, string>> SendAsync(string url, string method,
            KeyValuePair<string, string>[] headers, string data, string userAgent)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url))
            {
                var hasBody = request.Method != HttpMethod.Get && request.Method != HttpMethod.Head;
                if (hasBody)
                {
                    request.Content = new StringContent(data ?? string.Empty, Encoding.UTF8);
                }
                if (!string.IsNullOrEmpty(userAgent))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                }
                foreach (var header in headers ?? new KeyValuePair<string, string>[0])
                {
                    if (request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        continue;
                    }
                    if (request.Content != null)
                    {
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                try
                {
                    using (var response = await s_Client.SendAsync(request).ConfigureAwait(false))
                    {
                        var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Tuple.Create(response.StatusCode, body);
                    }
                }
                catch (HttpRequestException ex)
                {
                    return Tuple.Create((HttpStatusCode)0, ex.InnerException?.Message ?? ex.Message);
                }
            }
        }
    }
}
