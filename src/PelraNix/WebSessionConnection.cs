using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace PelraNix
{
    /// <summary>
    /// A browser-like session with a web site: relative addresses resolve against the base
    /// address, and the cookies the site sets (its session) are sent back on every later request.
    /// Errors come out as the WebException of the request.
    /// </summary>
    public class WebSessionConnection
    {
        private readonly Uri baseUri;
        /// <summary>
        /// One container serves every request from this instance, so a cookie set by any response
        /// is sent with all later requests.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();

        public WebSessionConnection(string baseUrl)
        {
            baseUri = new Uri(baseUrl);
        }

        public string Get(string relativeUrl)
        {
            HttpWebRequest request = CreateRequest(relativeUrl);
            request.Method = "GET";
            return ReadResponse(request);
        }

        public string Post(string relativeUrl, NameValueCollection values)
        {
            StringBuilder body = new StringBuilder();
            foreach (string key in values.AllKeys)
            {
                if (body.Length > 0) body.Append('&');
                // A key that holds several values is sent once, with the values joined by commas.
                // For example, "a" and "b" under "k" are sent as "k=a%2Cb".
                body.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(values[key] ?? ""));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());

            HttpWebRequest request = CreateRequest(relativeUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The length is the UTF-8 byte count, not the character count. It has to be set before
            // GetRequestStream is called.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return ReadResponse(request);
        }

        private HttpWebRequest CreateRequest(string relativeUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, relativeUrl));
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = true;
            // 480 × 1000 = 480000 ms, which is eight minutes.
            request.Timeout = 480 * 1000;
            return request;
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
