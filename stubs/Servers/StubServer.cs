// Base of the HTTP stand-ins (POS API, iiko Transport): a JSON server on localhost, one request at a time.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs
{
    /// <summary>
    /// An error answer with its HTTP status
    /// </summary>
    public class StubServerError : Exception
    {
        public StubServerError(int status, string message) : base(message) => Status = status;

        public int Status { get; }
    }

    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected StubServer(string url)
        {
            _listener.Prefixes.Add(url.TrimEnd('/') + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Answers a request (its body as text) with the object to send as JSON; throws to answer an error
        /// </summary>
        protected abstract object Handle(HttpListenerRequest request, string body);

        protected virtual object ErrorBody(string message) => new { errorDescription = message };

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var status = 200;
                object answer;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (this)
                {
                    try
                    {
                        answer = Handle(context.Request, body);
                    }
                    catch (Exception e)
                    {
                        status = (e as StubServerError)?.Status ?? 400;
                        answer = ErrorBody(e.Message);
                    }
                }

                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
