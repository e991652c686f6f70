// Stand-in for the update server: serves a folder on 127.0.0.1 (GET and HEAD). Requests in proxy form are answered by
// their path, so through http_proxy it also stands in for the internet host that Launchie's offline check asks.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateServer
{
    public class Server
    {
        private string folder;
        private TcpListener listener;

        public Server(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)this.listener.LocalEndpoint).Port;
            }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args[0], int.Parse(args[1]));

            Console.WriteLine("Serving " + server.folder + " on http://127.0.0.1:" + server.Port);
            server.Run();
        }

        // Answers one request a connection.
        public void Run()
        {
            while (true)
            {
                using (TcpClient client = this.listener.AcceptTcpClient())
                {
                    try
                    {
                        this.Answer(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream);
            string requestLine = reader.ReadLine() ?? "";

            // Headers are read and left
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }

            string[] parts = requestLine.Split(' ');
            string path = parts.Length > 1 ? parts[1] : "/";

            // Proxy form: http://host:port/path
            Uri uri;
            if (Uri.TryCreate(path, UriKind.Absolute, out uri))
                path = uri.AbsolutePath;

            string local = Path.Combine(this.folder, Uri.UnescapeDataString(path).TrimStart('/'));

            string status = "200 OK";
            byte[] body;

            if (File.Exists(local))
                body = File.ReadAllBytes(local);
            else if (Directory.Exists(local))
                body = Encoding.UTF8.GetBytes(string.Concat(Directory.GetFileSystemEntries(local).Select(entry => Path.GetFileName(entry) + "\n")));
            else
            {
                status = "404 Not Found";
                body = Encoding.UTF8.GetBytes(status + "\n");
            }

            Console.WriteLine(requestLine + " " + status);

            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);

            if (parts[0] != "HEAD")
                stream.Write(body, 0, body.Length);
        }
    }
}
