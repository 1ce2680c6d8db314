/*
 * Stands in for the cloud over HTTP on the loopback address. The constructor binds a listener to a
 * free port and starts one background loop. That loop takes requests one at a time, records each
 * one and answers with the next scripted status and body. Dispose closes the listener, which ends
 * the loop, and the recorded requests stay readable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TORBETOR.Tests
{
    /// <summary>
    /// A local HTTP endpoint that answers each request with the next scripted status and body and
    /// keeps the method, path and idempotency key of what it was sent, so the sync's handling of
    /// each status code can be tested.
    /// </summary>
    public sealed class ScriptedCloud : IDisposable
    {
        private readonly Queue<(int Status, string Body)> answers;
        private HttpListener listener;

        public ScriptedCloud(params (int Status, string Body)[] script)
        {
            answers = new Queue<(int, string)>(script);
            var random = new Random();
            // Ports are drawn at random from 20000 to 39999 until Start succeeds. A port already
            // in use makes Start throw HttpListenerException, and the failed listener is closed
            // before the next try.
            while (listener == null)
            {
                var port = random.Next(20000, 40000);
                var candidate = new HttpListener();
                candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    candidate.Start();
                    listener = candidate;
                    Url = $"http://127.0.0.1:{port}";
                }
                catch (HttpListenerException)
                {
                    candidate.Close();
                }
            }
            // The loop is not awaited, so the constructor returns as soon as the listener is up.
            Task.Run(Serve);
        }

        public string Url { get; }

        public List<(string Method, string Path, string Key)> Requests { get; } = new List<(string, string, string)>();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener in Dispose makes this call throw, and returning here is
                    // how the loop stops.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (Requests)
                {
                    Requests.Add((context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["X-Idempotency-Key"]));
                }
                // Once the script runs out, every further request gets 500 with no body, so an
                // unexpected extra request shows up as a server error.
                var (status, body) = answers.Count > 0 ? answers.Dequeue() : (500, null);
                context.Response.StatusCode = status;
                // A null body leaves the response empty and without a content type, as with the
                // 204 answers the tests script.
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
