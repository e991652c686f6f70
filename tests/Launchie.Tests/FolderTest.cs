using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launchie.Tests
{
    /// <summary>
    /// Runs each test in a fresh temporary folder, the launcher's install folder; the example's site is served on
    /// 127.0.0.1 and stands in, as the proxy, for the internet host that Launchie asks first.
    /// </summary>
    public abstract class FolderTest : IDisposable
    {
        protected static readonly string SiteFolder = Path.Combine(AppContext.BaseDirectory, "site");
        protected static readonly string Site = Serve(SiteFolder);

        private string previous = Environment.CurrentDirectory;

        static FolderTest()
        {
            WebRequest.DefaultWebProxy = new WebProxy(Site, true);
        }

        protected FolderTest()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("launchie").FullName;
        }

        public void Dispose()
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = this.previous;
            Directory.Delete(folder, true);
        }

        // Serves folder with the stand-in update server.
        protected static string Serve(string folder)
        {
            UpdateServer.Server server = new UpdateServer.Server(folder, 0);
            new Thread(server.Run) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + server.Port;
        }

        // A raw listener: gives each request's head to heads and answers it with answer, or never where answer is null.
        protected static string Listen(string answer, BlockingCollection<string> heads)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    try
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        StringBuilder head = new StringBuilder();
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                            head.Append(line).Append('\n');
                        heads.Add(head.ToString());
                        if (answer != null)
                        {
                            client.GetStream().Write(Encoding.ASCII.GetBytes(answer));
                            client.Close();
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
