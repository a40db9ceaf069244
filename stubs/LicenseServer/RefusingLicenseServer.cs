// Stand-in for the licence server the plug-in's licence client talks to: a local HTTP server that
// refuses every key. Key validation answers "not valid" with the code NOT_FOUND; every other call
// (machines, processes, pings, deletes) answers 404 NOT_FOUND. It never approves anything.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        /// <summary>Requests answered so far.</summary>
        public int Requests => _requests;

        /// <param name="prefix">Listening prefix on this machine, e.g. http://127.0.0.1:8765/.</param>
        public RefusingLicenseServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requests);

                bool validate = ctx.Request.Url.AbsolutePath.EndsWith("/licenses/actions/validate-key", StringComparison.Ordinal);
                string body = validate
                    ? "{\"meta\":{\"valid\":false,\"code\":\"NOT_FOUND\",\"detail\":\"does not exist\"},\"data\":null}"
                    : "{\"errors\":[{\"title\":\"Not found\",\"code\":\"NOT_FOUND\"}]}";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = validate ? 200 : 404;
                ctx.Response.ContentType = "application/vnd.api+json";
                ctx.Response.ContentLength64 = bytes.Length;
                try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (new RefusingLicenseServer(prefix))
            {
                Console.WriteLine("Refusing licence server on " + prefix + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
