/*
 * Forwards the obsolete request calls unchanged to HttpRequestUtil, and its RequestOptions enum
 * supplies the flag that HttpRequestUtil.GetBytesFromUrl tests against its requestOptions argument
 * to skip exception logging.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace _3dSolarSystemUpdaterN
{
    public class XmlHttpRequest
    {
        public const int REQUEST_OPTION_NO_EXCEPTION_LOGGING = (int)RequestOptions.NoExceptionLogging;

        static TraceSwitch myTraceSwitch = new TraceSwitch("HttpRequest", "", TraceLevel.Warning.ToString());
        private static Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Submit HTTP GET Request without credentials.
        /// </summary>
        /// <param name="documentUri"></param>
        /// <returns></returns>
        [Obsolete("Use cydanor.Core:HttpRequestUtil:GetRequest() instead.")]
        public static string GetRequest(string documentUri)
        {
            string username = String.Empty;
            string password = String.Empty;

            // Empty strings make HttpRequestUtil.GetRequest leave PreAuthenticate false, so
            // neither the first request nor the proxy retry attaches credentials.
            return GetRequest(documentUri, username, password);
        }

        [Obsolete("Use cydanor.Core:HttpRequestUtil:GetRequest() instead.")]
        public static string GetRequest(string documentUri, string username = "", string password = "")
        {
            return HttpRequestUtil.GetRequest(documentUri, username, password);
        }

        [Obsolete("Use cydanor.Core:HttpRequestUtil:Send() instead.")]
        public static string send(string urlString, string xmlContent)
        {
            return HttpRequestUtil.Send(urlString, xmlContent);
        }

        public enum RequestOptions : int
        {
            /// <summary>
            /// GetBytesFromUrl tests this bit with a bitwise AND, so requestOptions 1 or 3
            /// suppresses logging while 0 or 2 keeps it.
            /// </summary>
            NoExceptionLogging = 1
        }

    }
}
