/*
 * Sends a bodiless HTTP/1.1 request over a raw TCP connection and returns a Response built on the
 * same network stream. GetResponse connects, writes the request line, the Host header, any extra
 * headers and a blank line, then lets Response read the reply headers. The TcpClient is kept in a
 * field, so Close is meant to follow GetResponse once the caller is done with ResponseStream.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Net;

namespace Launchie.HTTP
{
    /// <summary>
    /// Represents an HTTP Request
    /// </summary>
    public class Request
    {
        private Uri uri;
        /// <summary>
        /// Set only by GetResponse; Close dereferences it, so calling Close before GetResponse
        /// throws.
        /// </summary>
        private TcpClient socket;
        private string method = "GET";

        public WebHeaderCollection Headers;
        public int Timeout;

        public Request(string uri)
        {
            this.uri = new Uri(uri);
        }

        public Request(Uri uri)
        {
            this.uri = uri;
        }

        public Request(string uri, string method)
        {
            this.uri = new Uri(uri);
            this.method = method;
        }

        public Request(Uri uri, string method)
        {
            this.uri = uri;
            this.method = method;
        }

        public Response GetResponse()
        {
            Response response = null;
            try
            {
                socket = new TcpClient();
                // Timeout, in milliseconds, bounds each read of the reply; 0 and -1 wait forever.
                socket.Client.ReceiveTimeout = Timeout;
                socket.Connect(uri.Host, uri.Port);
                NetworkStream stream = socket.GetStream();
                BinaryWriter bw = new BinaryWriter(stream);

                // The method is upper-cased and only PathAndQuery is sent, so a path "/a" with
                // query "?b=1" gives "GET /a?b=1 HTTP/1.1".
                bw.Write(System.Text.Encoding.ASCII.GetBytes(method.ToUpper() + " " + uri.PathAndQuery + " HTTP/1.1\r\n"));
                bw.Write(System.Text.Encoding.ASCII.GetBytes("Host:" + uri.Host + "\r\n"));
                if (Headers != null)
                {
                    foreach (string header in Headers.AllKeys)
                    {
                        // Names go out lower-cased, with no space after the colon.
                        bw.Write(System.Text.Encoding.ASCII.GetBytes(header.ToLower() + ":" + Headers[header] + "\r\n"));
                    }
                }
                bw.Write(System.Text.Encoding.ASCII.GetBytes("\r\n"));

                response = new Response(stream);
            }
            catch (SocketException exception)
            {
                // Only socket errors are wrapped, keeping just the error code name; other
                // exceptions, including those from Response, pass through unchanged.
                throw new HTTPException(exception.SocketErrorCode.ToString());
            }
            return response;
        }

        public void Close()
        {
            socket.Close();
        }
    }
}
