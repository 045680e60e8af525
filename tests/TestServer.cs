/*
 * Runs one HTTP listener on the loopback address for all tests, answering each request with the
 * current Handler and recording its path, headers and body for later asserts. Requests are served
 * one after another in a background loop. The assembly attribute below turns off parallel runs for
 * every test class, so tests never race over this server, the static language setting or
 * environment variables.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixmeVex.Updater.Tests
{
    /// <summary>
    /// Stands in for the update server in the tests: one HttpListener on 127.0.0.1, shared by
    /// every test, answering each request with whatever the running test put in Handler.
    /// </summary>
    public sealed class TestServer
    {
        /// <summary>
        /// Created on first use and kept for the whole test run.
        /// </summary>
        public static readonly TestServer Shared = new TestServer();

        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }
        public Func<(int Status, byte[] Body)> Handler { get; set; }
        public string LastPath { get; private set; }
        public NameValueCollection LastHeaders { get; private set; }
        public string LastBody { get; private set; }

        private TestServer()
        {
            // Binding to port 0 lets the operating system choose a free port, which is then
            // released and used in the listener's prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Reply(int status, string body) => Handler = () => (status, Encoding.UTF8.GetBytes(body));

        private async Task ServeAsync()
        {
            while (true)
            {
                // Each request is awaited and fully answered before the next is taken.
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // Path, headers and body are recorded before Handler runs, so the test can
                    // read them once its client call returns. Handler must be set before any
                    // request arrives.
                    LastBody = reader.ReadToEnd();
                }
                LastPath = context.Request.Url.AbsolutePath;
                LastHeaders = context.Request.Headers;
                var (status, body) = Handler();
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
