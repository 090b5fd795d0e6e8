/*
 * Serves a loopback HTTP endpoint for the provider tests. The constructor finds a free port,
 * starts listening and hands the requests to a background thread. That thread records each query
 * and answers with whatever Body holds at that moment, until Dispose closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Solvelin.Ace.GoogleProvider.Tests
{
    // A quote feed on 127.0.0.1 that answers the body a test sets and keeps each request's query.
    public class Feed : IDisposable
    {
        private HttpListener m_Listener = new HttpListener();
        /// <summary>
        /// Volatile so that the serving thread sees a body that a test sets after the feed has
        /// started; the default answers an empty list.
        /// </summary>
        public volatile string Body = "// []";
        public ConcurrentQueue<string> Queries = new ConcurrentQueue<string>();
        public string Url;

        public Feed()
        {
            // Binding port 0 lets the system pick a free port, which is read back before the probe
            // releases it for the HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try {
                while (true) {
                    HttpListenerContext ctx = m_Listener.GetContext();
                    Queries.Enqueue(ctx.Request.Url.Query);
                    ctx.Response.Close(Encoding.UTF8.GetBytes(Body), false);
                }
            } catch (HttpListenerException) {
                // closed
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
