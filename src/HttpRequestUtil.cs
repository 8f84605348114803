using System;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Reflection;

namespace _3dSolarSystemUpdaterN
{
    /// <summary>
    /// Every retry path builds a new request, because an HttpWebRequest can only be sent once.
    /// </summary>
    public class HttpRequestUtil
    {
        static TraceSwitch myTraceSwitch = new TraceSwitch("HttpRequest", "", TraceLevel.Warning.ToString());
        private static Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Posts the xml content to the given url and returns the response body
        /// when the server answers with 200 OK.
        /// </summary>
        /// <param name="urlString"></param>
        /// <param name="xmlContent"></param>
        /// <returns></returns>
        public static string Send(string urlString, string xmlContent)
        {
            string returnResponse = null;

            HttpWebRequest req = null;
            HttpWebResponse resp = null;

            req = (HttpWebRequest)WebRequest.Create(urlString);
            try
            {
                byte[] outBytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
                req.Method = "POST";
                req.ContentLength = outBytes.Length;
                req.ContentType = "text/xml; encoding='utf-8'";

                using (Stream outStream = req.GetRequestStream())
                {
                    outStream.Write(outBytes, 0, outBytes.Length);
                }
                // Get Response from Web Server
                resp = (HttpWebResponse)req.GetResponse();
                // Any status other than 200 falls through and the method returns null. An empty
                // 200 body returns an empty string.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    //Response status code is 200-OK
                    Stream responseStream = resp.GetResponseStream();
                    using (StreamReader responseReader = new StreamReader(responseStream))
                    {
                        returnResponse = responseReader.ReadToEnd();
                    }
                }
            }
            catch (System.Net.WebException Ex)
            {
                CloseErrorResponse(Ex);
                // Callers receive a plain Exception that carries only the message. The original
                // exception type and its stack trace are not passed on.
                throw new Exception(Ex.Message);
            }
            catch (System.Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                // Close the response object if it was allocated.
                if (resp != null)
                {
                    // Closing the response returns the connection to the pool. It runs on both the
                    // success path and the failure path; an error status's response is closed above.
                    resp.Close();
                }
                resp = null;
                req = null;
            }

            return returnResponse;
        }

        /// <summary>
        /// This function will accept username, password credentials in the call.
        /// If no credentials are sent, the request is made without credentials.
        /// If the initial request fails (other than with 403 Forbidden), the same request is sent again
        /// through the proxy configured in the appSettings (proxyUrl, proxyPortNumber), using the default
        /// credentials, which should be the user's windows account credentials.
        /// </summary>
        /// <param name="documentUri"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetRequest(string documentUri, string username = "", string password = "")
        {
            string returnResult = string.Empty;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Uri uri = null;

            Uri.TryCreate(documentUri, UriKind.Absolute, out uri);

            request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "GET";
            // Credentials are attached only when a user name is given. An empty or null user name
            // sends the request anonymously, even if a password is set.
            request.PreAuthenticate = !string.IsNullOrEmpty(username);

            if (request.PreAuthenticate)
            {
                NetworkCredential nc = new NetworkCredential(username, password);
                request.Credentials = nc;
            }

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException wex)
            {
                var wResponse = (HttpWebResponse)wex.Response;

                // A 403 is not retried. The server's error body becomes the return value, so the
                // caller gets the server's message instead of an empty string.
                if (wResponse != null && (wResponse.StatusCode == HttpStatusCode.Forbidden))
                {
                    try
                    {
                        var dataStream = wResponse.GetResponseStream();
                        var reader = new StreamReader(dataStream);
                        returnResult = reader.ReadToEnd();
                    }
                    catch (Exception readFailure)
                    {
                        log.Log(TraceLevel.Error, "<EXCEPTION type='UNEXPECTED'>\n\n{0}\n\n</EXCEPTION>",
                             readFailure.ToString());
                    }
                    // Logs whatever was read, which is empty if reading the 403 body failed.
                    log.LogIf(myTraceSwitch, TraceLevel.Warning, "<WEBEXCEPTION type='Forbidden' retrying='false' url='{0}'>{1}</WEBEXCEPTION>", uri, returnResult);
                }
                else
                {
                    //we can get the exceptions from these tests
                    //1) use the proxy without the credentials of the user
                    //2) use the proxy with credentials
                    //3) use a remote server that doesn't have credentials
                    //That means the is a good general case, so log the exception
                    log.LogIf(myTraceSwitch, TraceLevel.Warning, "<WEBEXCEPTION type='expected' retrying='true' with='DefaultCredentials'>\n\n{0}\n\n{1}\n\n</WEBEXCEPTION>", uri, wex.ToString());
                    //try again with proxy username, password = window default credentials
                    request = (HttpWebRequest)WebRequest.Create(uri);

                    request.Method = "GET";
                    request.PreAuthenticate = !string.IsNullOrEmpty(username);

                    if (request.PreAuthenticate)
                    {
                        NetworkCredential nc = new NetworkCredential(username, password);
                        request.Credentials = nc;
                    }

                    // The settings are read again on each retry, so configuration changes take
                    // effect without a restart.
                    string proxyUrl = ConfigurationManager.AppSettings["proxyUrl"];
                    string proxyPortString = ConfigurationManager.AppSettings["proxyPortNumber"];
                    int proxyPortNumber = -1;
                    Int32.TryParse(proxyPortString, out proxyPortNumber);

                    IWebProxy targetProxy = new WebProxy(proxyUrl, proxyPortNumber);
                    // DefaultCredentials are the Windows credentials of the account running the
                    // process. They authenticate to the proxy only; the target server still gets
                    // the caller's user name and password, if any.
                    targetProxy.Credentials = CredentialCache.DefaultCredentials;

                    request.Proxy = targetProxy;

                    try
                    {
                        // If the retry fails too, response stays null and the method returns an
                        // empty string.
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    //this exception should not ocurre - since it follows the NON FORBIDDEN Branch (only catch one)
                    catch (Exception retryFailure)
                    {
                        CloseErrorResponse(retryFailure);
                        log.Log(TraceLevel.Error, "<EXCEPTION type='UNEXPECTED'>\n\n{0}\n\n</EXCEPTION>",
                             retryFailure.ToString());
                    }
                }
                CloseErrorResponse(wex);
            }
            catch (Exception unexpected)
            {
                //here likely exceptions include IO and argument exceptions
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<EXCEPTION>\n\n{0}\n\n</EXCEPTION>",
                        unexpected.ToString());
            }

            // Both the first attempt and a successful retry end up here. A 403 never does, because
            // response is still null in that case.
            if (response != null)
            {
                // Info-level output appears only when the HttpRequest trace switch is set to Info
                // or higher.
                log.LogIf(myTraceSwitch, TraceLevel.Info, "<Response statusCode='{0}' />", response.StatusCode);

                var resultStream = response.GetResponseStream();
                var streamReader = new StreamReader(resultStream);
                returnResult = streamReader.ReadToEnd();
                log.LogIf(myTraceSwitch, TraceLevel.Info, "result:\n\n{0}\n", returnResult);

                // Closing the reader and the response frees the connection for later requests.
                streamReader.Close();
                response.Close();
            }
            return returnResult;
        }

        /// <summary>
        /// Use this function if you need to retrieve a Bytes[] array representation of the provided Url.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static byte[] GetBytesFromUrl(string url)
        {
            byte[] bytes = null;

            Uri uri = new Uri(url, UriKind.Absolute);
            // Any exception from the first download triggers the retry, not just proxy errors.
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    bytes = webClient.DownloadData(uri);
                }
                catch
                {
                    //try again through the configured proxy with the default credentials
                    string proxyUrl = ConfigurationManager.AppSettings["proxyUrl"];
                    // int.Parse throws when the setting is missing or not numeric. That exception,
                    // or a failure of the second download, reaches the caller because nothing
                    // catches it here.
                    int proxyPortNumber = int.Parse(ConfigurationManager.AppSettings["proxyPortNumber"].ToString());

                    //need to retry if exception with Proxy Credentials
                    WebProxy wp = new WebProxy(proxyUrl, proxyPortNumber);
                    wp.Credentials = CredentialCache.DefaultCredentials;
                    // Set on the same WebClient, so the retry reuses its headers and settings.
                    webClient.Proxy = wp;
                    bytes = webClient.DownloadData(uri);
                }
            }

            return bytes;
        }

        /// <summary>
        /// This function gets a byte array from the http response when given a url.
        /// If the initial request fails with 407 Proxy Authentication Required, the same request is sent
        /// again through the configured proxy using the default credentials that should be in this
        /// case the users windows account credentials.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        public static byte[] GetBytesFromUrl(string url, out HttpStatusCode statusCode)
        {
            // Zero means no option flags are set, so every failure is logged.
            long requestOptions = 0;
            return GetBytesFromUrl(url, requestOptions, out statusCode);
        }

        /// <summary>
        /// This function gets a byte array from the http response when given a url.
        /// If the initial request fails with 407 Proxy Authentication Required, the same request is sent
        /// again through the configured proxy using the default credentials that should be in this
        /// case the users windows account credentials.
        /// </summary>
        /// <param name="url">url to request data</param>
        /// <param name="requestOptions">bitmap to specific options for the web request</param>
        /// <param name="statusCode">the p out return parameter for http status code of web response</param>
        /// <returns></returns>
        public static byte[] GetBytesFromUrl(string url, long requestOptions, out HttpStatusCode statusCode)
        {
            byte[] bytes = null;
            // Always empty, so PreAuthenticate is false and no NetworkCredential is attached.
            string username = string.Empty;
            string password = string.Empty;

            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Uri uri = null;

            Uri.TryCreate(url, UriKind.Absolute, out uri);
            // Unused stands for "no response received". It stays that way unless a response is
            // actually read.
            statusCode = HttpStatusCode.Unused;

            request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "GET";
            request.PreAuthenticate = !string.IsNullOrEmpty(username);

            if (request.PreAuthenticate)
            {
                NetworkCredential nc = new NetworkCredential(username, password);
                request.Credentials = nc;
            }

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException wex)
            {
                var wResponse = (HttpWebResponse)wex.Response;

                // Only a 407 from a proxy triggers the retry. Any other error status, or a failure
                // with no response, returns null at once.
                if (wResponse != null && wResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    // Bit test: a requestOptions value of 1 or 3 suppresses this log entry, and 0
                    // or 2 keeps it.
                    if ((requestOptions & (int)XmlHttpRequest.RequestOptions.NoExceptionLogging) == 0)
                    {
                        //we can get the exceptions from these tests
                        //1) use the proxy without the credentials of the user
                        //2) use the proxy with credentials
                        //3) use a remote server that doesn't have credentials
                        //That means the is a good general case, so log the exception
                        log.LogIf(myTraceSwitch, TraceLevel.Warning, "<WEBEXCEPTION type='expected' retrying='true' with='DefaultCredentials'>\n\n{0}\n\n{1}\n\n</WEBEXCEPTION>", uri, wex.ToString());
                    }
                    //try again with proxy username, password = window default credentials
                    request = (HttpWebRequest)WebRequest.Create(uri);

                    request.Method = "GET";
                    request.PreAuthenticate = !string.IsNullOrEmpty(username);

                    if (request.PreAuthenticate)
                    {
                        NetworkCredential nc = new NetworkCredential(username, password);
                        request.Credentials = nc;
                    }

                    string proxyUrl = ConfigurationManager.AppSettings["proxyUrl"];
                    string proxyPortString = ConfigurationManager.AppSettings["proxyPortNumber"];
                    int proxyPortNumber = -1;
                    Int32.TryParse(proxyPortString, out proxyPortNumber);

                    IWebProxy targetProxy = new WebProxy(proxyUrl, proxyPortNumber);
                    targetProxy.Credentials = CredentialCache.DefaultCredentials;

                    request.Proxy = targetProxy;

                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (Exception retryFailure)
                    {
                        CloseErrorResponse(retryFailure);
                        // A failed retry leaves response null. The caller then gets null bytes and
                        // statusCode Unused.
                        if ((requestOptions & (int)XmlHttpRequest.RequestOptions.NoExceptionLogging) == 0)
                        {
                            log.Log(TraceLevel.Error, "<EXCEPTION type='UNEXPECTED'>\n\n{0}\n\n</EXCEPTION>",
                                 retryFailure.ToString());
                        }
                    }
                }
                else
                {
                    // Non-407 failures are only logged, and that logging is also controlled by the
                    // flag.
                    if ((requestOptions & (int)XmlHttpRequest.RequestOptions.NoExceptionLogging) == 0)
                    {
                        log.LogIf(myTraceSwitch, TraceLevel.Error, "<WEBEXCEPTION type='UNEXPECTED' retrying='FALSE'>\n{0}\n{1}\n</WEBEXCEPTION>", uri, wex.ToString());
                    }
                }
                CloseErrorResponse(wex);
            }
            catch (Exception unexpected)
            {
                //here likely exceptions include IO and argument exceptions
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<EXCEPTION>\n\n{0}\n\n</EXCEPTION>",
                        unexpected.ToString());
            }

            if (response != null)
            {
                log.LogIf(myTraceSwitch, TraceLevel.Info, "<Response statusCode='{0}' />", response.StatusCode);
                Stream resultStream = response.GetResponseStream();
                using (var reader = new BinaryReader(resultStream))
                {
                    //a int amount is expected, but the response.ContentLength returns a long, and -1
                    //when the server sends no length (a chunked response): then read to the end
                    if (response.ContentLength < 0)
                    {
                        var all = new MemoryStream();
                        resultStream.CopyTo(all);
                        bytes = all.ToArray();
                    }
                    else
                    {
                        bytes = reader.ReadBytes((int)response.ContentLength);
                    }
                }

                // The status code comes from whichever response was read, which is the proxy
                // retry's if one was made.
                statusCode = response.StatusCode;
                response.Close();
            }

            return bytes;
        }

        /// <summary>
        /// Gets a file buffer by a given Uri value and returns that array.  This function is pretty direct, with
        /// a fail over for a proxy attempt as well as using the default credentials.
        /// </summary>
        /// <param name="url"></param>
        /// <returns>byte array</returns>
        public static byte[] GetBytesFromUrl2(string url)
        {
            // Unlike GetBytesFromUrl, the first attempt already goes through the system proxy with
            // Windows credentials. The configured proxy is only the fallback.
            byte[] bytes = null;

            var username = string.Empty;
            var password = string.Empty;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Uri uri = null;

            // Setup failures are logged and the method carries on with the next block.
            try
            {
                Uri.TryCreate(url, UriKind.Absolute, out uri);

                request = (HttpWebRequest)WebRequest.Create(uri);

                request.Method = "GET";
                // Authenticates to the target server as the Windows user running the process.
                request.Credentials = CredentialCache.DefaultNetworkCredentials;

                // The system proxy follows the proxy settings of the current Windows user.
                IWebProxy webProxy = WebRequest.GetSystemWebProxy();
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<proxy1 proxy1='{0}' />", webProxy.ToString());
                if (webProxy != null)
                {
                    request.Proxy = webProxy;
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    log.LogIf(myTraceSwitch, TraceLevel.Error, "<proxy1 Proxy.Credentials='{0}' />", request.Proxy.Credentials.ToString());
                }
            }
            catch (Exception unexpected)
            {
                //here likely exceptions include IO and argument exceptions
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<EXCEPTION>\n\n{0}\n\n{1}\n\n</EXCEPTION>", uri, unexpected.ToString());
            }

            try
            {
                // These trace entries use Error level so they still show with the switch's default
                // level of Warning.
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<GetResponse url='{0}' />", url);
                response = (HttpWebResponse)request.GetResponse();
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<GetResponseResult contentLength='{0}' />", response.ContentLength);
            }
            catch (WebException expected)
            {
                //we can get the exceptions from these tests
                //1) use the proxy without the credentials of the user
                //2) use the proxy with credentials
                //3) use a remote server that doesn't have credentials
                //That means the is a good general case, so log the exception
                log.LogIf(myTraceSwitch, TraceLevel.Warning, "<WEBEXCEPTION type='expected' retrying='true' with='DefaultCredentials'>\n\n{0}\n\n{1}\n\n</WEBEXCEPTION>", uri, expected.ToString());
                CloseErrorResponse(expected);

                //try again with proxy username, password = window default credentials
                request = (HttpWebRequest)WebRequest.Create(uri);

                request.Method = "GET";
                // Both strings are empty here, so the retry sends no server credentials and relies
                // only on proxy authentication.
                request.PreAuthenticate = !string.IsNullOrEmpty(username);

                if (request.PreAuthenticate)
                {
                    NetworkCredential nc = new NetworkCredential(username, password);
                    request.Credentials = nc;
                }

                string proxyUrl = ConfigurationManager.AppSettings["proxyUrl"];
                string proxyPortString = ConfigurationManager.AppSettings["proxyPortNumber"];
                int proxyPortNumber = -1;
                Int32.TryParse(proxyPortString, out proxyPortNumber);

                IWebProxy targetProxy = new WebProxy(proxyUrl, proxyPortNumber);
                targetProxy.Credentials = CredentialCache.DefaultCredentials;

                request.Proxy = targetProxy;

                try
                {
                    // If this attempt also fails, the method returns null.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception retryFailure)
                {
                    CloseErrorResponse(retryFailure);
                    log.Log(TraceLevel.Error, "<EXCEPTION type='UNEXPECTED'>\n\n{0}\n\n</EXCEPTION>",
                         retryFailure.ToString());
                }
            }
            catch (Exception unexpected)
            {
                //here likely exceptions include IO and argument exceptions
                log.LogIf(myTraceSwitch, TraceLevel.Error, "<EXCEPTION>\n\n{0}\n\n</EXCEPTION>",
                        unexpected.ToString());
            }

            // A response from either attempt is read here. Nothing reports the status code to the
            // caller.
            if (response != null)
            {
                log.LogIf(myTraceSwitch, TraceLevel.Info, "<Response statusCode='{0}' />", response.StatusCode);
                Stream resultStream = response.GetResponseStream();
                using (var reader = new BinaryReader(resultStream))
                {
                    //a int amount is expected, but the response.ContentLength returns a long, and -1
                    //when the server sends no length (a chunked response): then read to the end
                    if (response.ContentLength < 0)
                    {
                        var all = new MemoryStream();
                        resultStream.CopyTo(all);
                        bytes = all.ToArray();
                    }
                    else
                    {
                        bytes = reader.ReadBytes((int)response.ContentLength);
                    }
                }

                response.Close();
            }

            return bytes;
        }

        /// <summary>
        /// An error status comes with its own response, which holds its connection until it is closed.
        /// </summary>
        private static void CloseErrorResponse(Exception ex)
        {
            WebException wex = ex as WebException;
            if (wex != null && wex.Response != null)
            {
                wex.Response.Close();
            }
        }
    }
}
