using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The boxes of one Windows Forms thread and the shared temp folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syromex.LiveUpdate.Tests
{
    /// <summary>
    /// Update host of a test: serves its files by path on a free loopback port; given no files, it never answers
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestHost(IDictionary<string, string> files)
        {
            // The port is free when probed, and the listener takes it at once.
            this.Url = "http://127.0.0.1:" + FreePort() + "/";
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            if (files != null)
            {
                // A background thread cannot keep the test process alive while GetContext blocks.
                new Thread(() => this.Serve(files)) { IsBackground = true }.Start();
            }
        }

        public string Url { get; private set; }

        /// <summary>
        /// A loopback port that nothing listens on
        /// </summary>
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port. The probe is stopped so the port is
            // free again for the caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve(IDictionary<string, string> files)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and that ends the loop.
                    return;
                }

                string body;
                if (files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // Unknown paths get 404 with an empty body.
                    context.Response.StatusCode = 404;
                }
                // Close sends the response and ends it, so the client sees the whole body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
