/*
 * Plumbing shared by the stand-ins for the outside servers (Click, PayMe, Ixtano): an HttpListener
 * on a free loopback port that hands each request, under the state lock, to the server class.
 */
namespace Stubs.Servers
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public abstract class StandInServer : IDisposable
    {
        private HttpListener _listener;

        /// <summary>Guards the server's state.</summary>
        protected readonly object Sync = new object();

        /// <summary>http://127.0.0.1:{port} without a trailing slash; null until started.</summary>
        public string BaseUrl { get; private set; }

        public void Start()
        {
            if (_listener != null)
                return;

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _listener = listener;
            BaseUrl = $"http://127.0.0.1:{port}";
            new Thread(() => Loop(listener)) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void Stop()
        {
            var listener = Interlocked.Exchange(ref _listener, null);
            try
            {
                listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose() => Stop();

        /// <summary>Answers one request: status code, text and content type.</summary>
        protected abstract (int Status, string Text, string ContentType) Handle(HttpListenerRequest request, string body);

        protected IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (Sync)
                return list.ToList();
        }

        /// <summary>The JSON object of a request body; null when it is not one.</summary>
        protected static JObject Parse(string body)
        {
            try
            {
                return JObject.Parse(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected static (int, string, string) Json(int status, object value) => (status, JsonConvert.SerializeObject(value), "application/json; charset=utf-8");

        protected static (int, string, string) Text(int status, string text) => (status, text, "text/plain; charset=utf-8");

        private void Loop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            (int Status, string Text, string ContentType) answer;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = reader.ReadToEnd();
                lock (Sync)
                    answer = Handle(context.Request, body);
            }
            catch (Exception ex)
            {
                answer = Text(500, ex.Message);
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer.Text ?? string.Empty);
                context.Response.StatusCode = answer.Status;
                context.Response.ContentType = answer.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }
    }
}
