/*
 * Tests Launchie.HTTP's Request and Response against raw loopback listeners from FolderTest. They
 * cover what the request puts on the wire, how the response head is split into headers, and that
 * connection and header-size failures surface as HTTPException.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Launchie.HTTP;
using Xunit;

namespace Launchie.Tests
{
    public class HttpTests : FolderTest
    {
        [Fact]
        public void Get_SendsHeadersAndParsesTheResponse()
        {
            BlockingCollection<string> heads = new BlockingCollection<string>();
            Request request = new Request(Listen("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nX-Note: a: b\r\n\r\nhello", heads) + "/versions.txt");
            request.Headers = new WebHeaderCollection();
            request.Headers.Add("X-Launcher", "test");

            Response response = request.GetResponse();

            string head = heads.Take();
            Assert.StartsWith("GET /versions.txt HTTP/1.1\n", head);
            // The listener sees the header name lowercased and with no space after the colon.
            Assert.Contains("x-launcher:test\n", head);
            Assert.Equal("5", response.Headers["Content-Length"]);
            // A header is split only at its first colon, so the value keeps its own "a: b".
            Assert.Equal("a: b", response.Headers["X-Note"]);
            Assert.Equal("hello", new StreamReader(response.ResponseStream).ReadToEnd());
        }

        [Fact]
        public void Get_Fails_WithHTTPException()
        {
            // Starting and then stopping a listener yields a port with nothing on it, so the
            // connect is refused and the exception's message is the socket error's name.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            HTTPException refused = Assert.Throws<HTTPException>(() => new Request("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/").GetResponse());
            Assert.Equal("ConnectionRefused", refused.Message);

            // DefaultMaximumResponseHeadersLength is counted in kilobytes, hence the * 1024. A
            // single header of that many characters must also fail as HTTPException.
            string longHeader = "X-Long: " + new string('a', HttpWebRequest.DefaultMaximumResponseHeadersLength * 1024) + "\r\n";
            Request request = new Request(Listen("HTTP/1.1 200 OK\r\n" + longHeader + "\r\n", new BlockingCollection<string>()) + "/");
            Assert.Throws<HTTPException>(() => request.GetResponse());
        }
    }
}
