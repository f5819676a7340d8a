/*
 * Provides HTTP GET, binary GET and form POST helpers, with an option to accept invalid server
 * certificates for just those requests, plus a probe that recognizes the product's own pages.
 * Certificate bypass works by adding a callback to the process-wide ServicePointManager validation
 * delegate just before the request and removing it on both the success and exception paths. The
 * callback approves only requests it recognizes: by exact URI for Post, or by a marker value on
 * the request for Get and GetBinary. Certificate errors on any other connection are still
 * rejected. The short overloads forward to the full versions with ignoreSSLErrors false and an
 * empty header array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Collections.Specialized;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;

namespace LansaTia
{
    public static class Network
    {
        public static void EnableModernTls()
        {
            // Each flag is ORed into the process-wide setting in its own try, so a value the
            // runtime rejects leaves the earlier flags set and the later ones are still attempted.
            SecurityProtocolType[] protocols = new SecurityProtocolType[] { SecurityProtocolType.Tls, SecurityProtocolType.Tls11, SecurityProtocolType.Tls12, SecurityProtocolType.Tls13 };
            foreach (SecurityProtocolType protocol in protocols)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | protocol;
                }
                catch (Exception) { }
            }
        }

        public static string Post(string url, NameValueCollection values) 
        {
            return Post(false, url, values, new string[0]); ;
        }
        public static string Post(string url, NameValueCollection values, string[] headers)
        {
            return Post(false, url, values, headers);
        }
        public static string Post(bool ignoreSSLErrors, string url, NameValueCollection values)
        {
            return Post(ignoreSSLErrors, url, values, new string [0]);
        }
        public static string Post(bool ignoreSSLErrors, string url, NameValueCollection values, string [] headers) 
        {
            Uri targetUri;
            // If the URL is not absolute, targetUri stays null, and the callback then applies
            // normal validation to every request.
            Uri.TryCreate(url, UriKind.Absolute, out targetUri);
            RemoteCertificateValidationCallback sslcallback = delegate(object sender2, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                HttpWebRequest senderRequest = sender2 as HttpWebRequest;
                // Approves a certificate regardless of errors only when the sender is a request
                // for exactly this URI; for any other connection it passes only if there are no
                // policy errors.
                if (senderRequest == null || targetUri == null || senderRequest.RequestUri != targetUri)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
                return true;
            };
            if (ignoreSSLErrors)
            {
                // The callback is added to the global delegate, not the client, so it affects
                // every connection in the process until it is removed below.
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    if (headers.Length > 0)
                    {
                        foreach (string s in headers)
                        {
                            // Each header string is added whole, in "Name: value" form.
                            client.Headers.Add(s);
                        }
                    }
                    // UploadValues sends the collection as a form-encoded POST; the reply bytes
                    // are decoded as UTF-8.
                    byte[] responseBytes = client.UploadValues(url, values);
                    string responseString = Encoding.UTF8.GetString(responseBytes);
                    if (ignoreSSLErrors)
                    {
                        // Removal happens on both paths so that callbacks do not pile up on the
                        // global delegate across calls.
                        ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                    }
                    return responseString;
                }
            }
            catch (Exception e)
            {
                if (ignoreSSLErrors)
                {
                    ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                }
                throw e;
            }
        }

        public static string Get(string url) 
        {
            return Get(false, url, new string[0]); 
        }
        public static string Get(string url, string [] headers)
        {
            return Get(false, url, headers); 
        }
        public static string Get(bool ignoreSSLErrors, string url)
        {
            return Get(ignoreSSLErrors, url, new string[0]);
        }
        public static string Get(bool ignoreSSLErrors, string url, string [] headers) 
        {
            RemoteCertificateValidationCallback sslcallback = delegate(object sender2, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // The request is recognized by a MaximumResponseHeadersLength of 257, a value set
                // only when ignoreSSLErrors is true. Requests without that marker, including ones
                // from other code, get normal validation.
                if (!(sender2 is HttpWebRequest) || ((HttpWebRequest)sender2).MaximumResponseHeadersLength != 257)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
                return true;
            };
            if (ignoreSSLErrors)
            {
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = true;
                // The limit is in kilobytes; 257 versus 256 serves only as the marker that the
                // callback checks.
                request.MaximumResponseHeadersLength = ignoreSSLErrors ? 257 : 256;
                if (headers.Length > 0)
                {
                    foreach (string s in headers)
                    {
                        request.Headers.Add(s);
                    }
                }
                WebResponse response = request.GetResponse();
                string responseString = "";

                using (Stream s = response.GetResponseStream())
                {

                    // The body is read with StreamReader's default encoding detection and also
                    // echoed to the console.
                    responseString = (new StreamReader(s)).ReadToEnd();
                    Console.WriteLine(responseString);
                }

                if (ignoreSSLErrors)
                {
                    ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                }
                return responseString;
            }
            catch (Exception e)
            {
                if (ignoreSSLErrors)
                {
                    ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                }
                throw e;
            }
        }

        public static  byte[] GetBinary(string url)
        {
            return GetBinary(false, url, new string[0]);
        }
        public static byte[] GetBinary(string url, string[] headers)
        {
            return GetBinary(false, url, headers);
        }
        public static byte[] GetBinary(bool ignoreSSLErrors, string url)
        {
            return GetBinary(ignoreSSLErrors, url, new string[0]);
        }
        public static byte[] GetBinary(bool ignoreSSLErrors, string url, string[] headers)
        {
            RemoteCertificateValidationCallback sslcallback = delegate(object sender2, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // Same 257 marker check as in Get.
                if (!(sender2 is HttpWebRequest) || ((HttpWebRequest)sender2).MaximumResponseHeadersLength != 257)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
                return true;
            };
            if (ignoreSSLErrors)
            {
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = true;
                request.MaximumResponseHeadersLength = ignoreSSLErrors ? 257 : 256;
                if (headers.Length > 0)
                {
                    foreach (string s in headers)
                    {
                        request.Headers.Add(s);
                    }
                }
                Byte[] content;
                // Copies the body in 4096-byte chunks until Read returns 0. The final zero-length
                // Write does nothing, so the array holds exactly the bytes received.
                var buffer = new byte[4096];
                WebResponse response = request.GetResponse();
                {
                    using (Stream s = response.GetResponseStream())
                    {
                        using (var ms = new MemoryStream())
                        {
                            int read;
                            do
                            {
                                read = s.Read(buffer, 0, buffer.Length);
                                ms.Write(buffer, 0, read);
                            } while (read > 0);

                            content = ms.ToArray();
                        }
                        // Only the byte count is logged, not the content.
                        Console.WriteLine("BINARY DATA OF " + content.Length + " BYTES");
                    }
                    if (ignoreSSLErrors)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                    }
                    return content;
                }
            }
            catch (Exception e)
            {
                if (ignoreSSLErrors)
                {
                    ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, sslcallback);
                }
                throw e;
            }
        }

        public static bool DetectLansaTiaAtURL(string url)
        {
            string ResponseString = "";
            try
            {
                // Certificate errors are ignored so that a local server with a self-signed
                // certificate can still be detected. Any failure leaves the response empty, and
                // the method returns false.
                ResponseString = Network.Get(true, url);
            }
            catch (Exception) { }

            // Returns true if any one of four page markers is present; the logged-out check needs
            // both of its strings.
            if (ResponseString.Contains(@"08975231879-8962153780-7965218NPSIGCHECK9062430-97021687-7904638989-12346"))
            {
                return true;
            }
            if (ResponseString.Contains(@"897766129-81340687789-LOGIN-PAGE-13462790146-88691643908"))
            {
                return true;
            }
            if (ResponseString.Contains("STR_YOU_HAVE_BEEN_LOGGED_OUT") && ResponseString.Contains("frame_needs_recover_from_logout"))
            {
                return true;
            }
            if (ResponseString.Contains("After modifying a system setting refresh this page so it can verify your new configuration."))
            {
                return true;
            }
            return false;
        }

    }
}
