/*
 * A throwaway HTTP server on loopback plus a temporary-folder helper, shared by the test classes.
 * The assembly attribute below runs tests one at a time, which matters because tests change PATH
 * and share files under the data folder and beside the assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LawDesktop.Tests {
    /// <summary>A test's own HTTP server on 127.0.0.1: every request goes to Handle.</summary>
    sealed class TestSite : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly string Root;
        public Action<HttpListenerContext> Handle;

        public TestSite(Action<HttpListenerContext> handle) {
            Handle = handle;
            // Listening on port 0 makes the OS pick a free loopback port; the probe is stopped so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop() {
            while (listener.IsListening) {
                HttpListenerContext c;
                // GetContext throws once Dispose stops the listener, which ends the loop and its
                // background thread.
                try { c = listener.GetContext(); } catch { return; }
                // A throwing handler becomes a 500 reply instead of ending the thread, and the
                // response is closed after every request.
                try { Handle(c); } catch { c.Response.StatusCode = 500; }
                try { c.Response.Close(); } catch { }
            }
        }

        public static void Send(HttpListenerContext c, string text, string type = "application/json") {
            byte[] b = Encoding.UTF8.GetBytes(text);
            c.Response.ContentType = type;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }

        /// <summary>Points AppInfo.SiteRoot (server-url.txt beside the assembly) at this site.</summary>
        public void UseAsSiteRoot() { File.WriteAllText(Path.Combine(AppInfo.BaseDir, "server-url.txt"), Root); }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

        /// <summary>
        /// A fresh folder for each call, named from a GUID, which this code never deletes.
        /// </summary>
        public static string NewTempDir() {
            string d = Path.Combine(Path.GetTempPath(), "lawdesk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
