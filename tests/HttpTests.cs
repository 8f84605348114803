/*
 * Exercises the HTTP helpers in HttpRequestUtil and the obsolete XmlHttpRequest wrappers against a
 * LoopbackServer listening on the port of the proxy configured in appSettings. Requests to Local
 * reach that server directly. Requests to Remote fail on the first try and reach the same server
 * only through the proxy, so those requests arrive with the full URL in the request line. Each
 * test starts its own server in a using block, so the port is free again for the next test, and
 * the recorded Requests show how many tries got through and what they carried.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

#pragma warning disable CS0618 // XmlHttpRequest's wrappers are obsolete, and tested all the same

namespace _3dSolarSystemUpdaterN.Tests
{
    public class HttpTests
    {
        // The download server's own name: it does not resolve here, so the first try fails and
        // the retry goes through the proxy in appSettings, where the loopback server answers.
        const string Remote = "http://www.downloads.example/install/version.txt";
        /// <summary>
        /// Points at the same port as the configured proxy, so one server answers both direct and
        /// proxied requests.
        /// </summary>
        static readonly string Local = string.Format("http://localhost:{0}/install/version.txt", LoopbackServer.ProxyPort);

        /// <summary>
        /// The handler ignores the request and always replies with the given status, no extra
        /// headers and the given body.
        /// </summary>
        static LoopbackServer Serve(string status, string body)
        {
            return new LoopbackServer(LoopbackServer.ProxyPort, request => (status, "", body));
        }

        [Fact]
        public void GetRequestReturnsTheBody()
        {
            using (var server = Serve("200 OK", "1.0006\n"))
            {
                Assert.Equal("1.0006\n", HttpRequestUtil.GetRequest(Local));
                Assert.Equal("1.0006\n", XmlHttpRequest.GetRequest(Local));
                // A direct request carries only the path in its request line; compare the absolute
                // URL that proxied retries send.
                Assert.Equal("GET /install/version.txt HTTP/1.1", server.Requests[0].Line);
            }
        }

        [Fact]
        public void GetRequestAnswersAChallengeWithTheUsersCredentials()
        {
            // The handler answers 401 with a Basic challenge until a request carries exactly the
            // expected Authorization header.
            using (var server = new LoopbackServer(LoopbackServer.ProxyPort, request =>
                request.Headers.Contains("Authorization: Basic dXNlcjpzZWNyZXQ=")
                    ? ("200 OK", "", "welcome")
                    : ("401 Unauthorized", "WWW-Authenticate: Basic realm=\"updates\"\r\n", "")))
            {
                Assert.Equal("welcome", HttpRequestUtil.GetRequest(Local, "user", "secret"));
                // Without credentials the challenge is never answered, and the call gives back an
                // empty string rather than throwing.
                Assert.Equal(string.Empty, HttpRequestUtil.GetRequest(Local));
            }
        }

        [Fact]
        public void GetRequestGivesBackTheBodyOfAForbiddenAndDoesNotRetry()
        {
            using (var server = Serve("403 Forbidden", "no access"))
            {
                Assert.Equal("no access", XmlHttpRequest.GetRequest(Local, "", ""));
                // Single proves the 403 was not retried: a second try would have added a second
                // recorded request.
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void GetRequestRetriesAFailureThroughTheConfiguredProxy()
        {
            using (var server = Serve("200 OK", "1.0006\n"))
            {
                Assert.Equal("1.0006\n", HttpRequestUtil.GetRequest(Remote));
                // Single shows that the failed first try never reached this server and that only
                // the proxied retry did.
                Assert.StartsWith("GET " + Remote, server.Requests.Single().Line);
            }
        }

        [Fact]
        public void SendPostsTheContentAndReturnsTheBody()
        {
            using (var server = Serve("200 OK", "<ok/>"))
            {
                Assert.Equal("<ok/>", HttpRequestUtil.Send(Local, "<check/>"));
                Assert.Equal("<ok/>", XmlHttpRequest.send(Local, "<check/>"));
                Assert.Equal("POST /install/version.txt HTTP/1.1", server.Requests[0].Line);
                Assert.Equal("<check/>", server.Requests[0].Body);
                // the body is declared as utf-8, and sent so
                HttpRequestUtil.Send(Local, "<check>Zürich</check>");
                // The server decodes the body one byte per char, so each UTF-8 byte of ü shows up
                // as its own Latin-1 char. Index 2 is this third request, after Send and send.
                Assert.Equal(LoopbackServer.Latin1.GetString(System.Text.Encoding.UTF8.GetBytes("<check>Zürich</check>")), server.Requests[2].Body);
            }
        }

        [Fact]
        public void SendThrowsAPlainExceptionWithTheMessage()
        {
            using (Serve("500 Internal Server Error", "broken"))
            {
                // Throws checks the exact type, so a WebException or any other subclass would fail
                // this test.
                Exception ex = Assert.Throws<Exception>(() => HttpRequestUtil.Send(Local, "<check/>"));
                Assert.Contains("500", ex.Message);
            }
        }

        [Fact]
        public void DownloadsGiveTheBytesAndTheStatus()
        {
            using (Serve("200 OK", "\u00ff\u0000installer"))
            {
                byte[] expected = LoopbackServer.Latin1.GetBytes("\u00ff\u0000installer");
                Assert.Equal(expected, HttpRequestUtil.GetBytesFromUrl(Local));
                Assert.Equal(expected, HttpRequestUtil.GetBytesFromUrl(Local, out HttpStatusCode status));
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(expected, HttpRequestUtil.GetBytesFromUrl2(Local));
            }
        }

        [Fact]
        public void DownloadsOfAChunkedResponseWithNoLength()
        {
            // The server adds no Content-Length to a chunked reply, so the helpers must decode a
            // single chunk of hex size 9, which is the length of "installer", followed by the
            // closing zero chunk.
            using (new LoopbackServer(LoopbackServer.ProxyPort, request => ("200 OK", "Transfer-Encoding: chunked\r\n", "9\r\ninstaller\r\n0\r\n\r\n")))
            {
                byte[] expected = LoopbackServer.Latin1.GetBytes("installer");
                Assert.Equal(expected, HttpRequestUtil.GetBytesFromUrl(Local, out HttpStatusCode status));
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(expected, HttpRequestUtil.GetBytesFromUrl2(Local));
            }
        }

        [Fact]
        public void DownloadsOfAMissingFile()
        {
            using (Serve("404 Not Found", "missing"))
            {
                Assert.Null(HttpRequestUtil.GetBytesFromUrl(Local, out HttpStatusCode status));
                // On a 404 the out form gives null and reports HttpStatusCode.Unused, not
                // NotFound.
                Assert.Equal(HttpStatusCode.Unused, status);
                Assert.Null(HttpRequestUtil.GetBytesFromUrl2(Local));
                // the plain form's retry fails too, and nothing catches that
                Assert.Throws<WebException>(() => HttpRequestUtil.GetBytesFromUrl(Local));
            }
        }

        [Fact]
        public void DownloadsRetryThroughTheConfiguredProxy()
        {
            using (var server = Serve("200 OK", "installer"))
            {
                Assert.Equal(9, HttpRequestUtil.GetBytesFromUrl(Remote).Length);
                Assert.Equal(9, HttpRequestUtil.GetBytesFromUrl2(Remote).Length);
                Assert.All(server.Requests, request => Assert.StartsWith("GET " + Remote, request.Line));
                // Two calls make exactly two recorded requests, so each call reached the server
                // only once, through the proxy.
                Assert.Equal(2, server.Requests.Count);
            }
        }

        [Fact]
        public void DownloadsRetryAProxyAuthenticationFailureThroughTheConfiguredProxy()
        {
            // Kept so the finally block can put the process-wide default proxy back for the tests
            // that follow.
            IWebProxy saved = WebRequest.DefaultWebProxy;
            using (var server = Serve("200 OK", "installer"))
            using (var refusing = new LoopbackServer(0, request => ("407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"proxy\"\r\n", "")))
            {
                try
                {
                    // Port 0 lets the system choose a free port, and refusing.Port reads the one
                    // it got. Every first try now goes to a proxy that always answers 407.
                    WebRequest.DefaultWebProxy = new WebProxy("localhost", refusing.Port);
                    Assert.Equal(9, HttpRequestUtil.GetBytesFromUrl(Remote, out HttpStatusCode status).Length);
                    Assert.Equal(HttpStatusCode.OK, status);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = saved;
                }
                // The refusing proxy saw one request, and the retry through the configured proxy
                // then succeeded with the status shown as OK.
                Assert.Single(refusing.Requests);
                Assert.StartsWith("GET " + Remote, server.Requests.Single().Line);
            }
        }
    }
}
