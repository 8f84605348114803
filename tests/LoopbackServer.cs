using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace _3dSolarSystemUpdaterN.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for the tests, one connection at a time. Each request is kept
    /// and handed to the handler, which gives the status, extra header lines and body.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        public class Request
        {
            public string Line;
            public string Headers = string.Empty;
            public string Body;
        }

        public static readonly int ProxyPort = int.Parse(ConfigurationManager.AppSettings["proxyPortNumber"]);
        // one byte a char: the bodies that the tests give are the bytes that are sent
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public readonly List<Request> Requests = new List<Request>();
        readonly TcpListener listener;
        readonly Func<Request, (string Status, string Headers, string Body)> handler;

        public LoopbackServer(int port, Func<Request, (string Status, string Headers, string Body)> handler)
        {
            this.handler = handler;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Latin1);
                        var request = new Request { Line = reader.ReadLine() };
                        for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                        {
                            request.Headers += line + "\n";
                        }
                        Match length = Regex.Match(request.Headers, @"(?im)^Content-Length: *(\d+)");
                        var body = new char[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                        reader.ReadBlock(body, 0, body.Length);
                        request.Body = new string(body);
                        lock (Requests)
                        {
                            Requests.Add(request);
                        }
                        var reply = handler(request);
                        // a chunked reply's body comes chunked from the handler, and has no length
                        string contentLength = reply.Headers.Contains("Transfer-Encoding: chunked") ? "" : "Content-Length: " + reply.Body.Length + "\r\n";
                        byte[] bytes = Latin1.GetBytes(string.Format("HTTP/1.1 {0}\r\n{1}Connection: close\r\n{2}\r\n{3}",
                            reply.Status, contentLength, reply.Headers, reply.Body));
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
