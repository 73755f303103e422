// Stand-in for the Supabase trial service, for the tests only: the real service can't be had
// here. Like a licence server's stand-in it always refuses: POST /rest/v1/rpc/start_trial answers
// a first start in 1970 (a trial long over), and anything else gets 404.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace customMenu.Tests
{
    /// <summary>試用サービスの代役（常に期限切れを返す）</summary>
    public sealed class TrialService : IDisposable
    {
        private readonly HttpListener listener = new();

        public TrialService()
        {
            // A free port is taken from the OS, then handed to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            _ = ServeAsync();
        }

        public string BaseUrl { get; }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // Dispose stopped the listener.
                }

                var response = context.Response;
                if (context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == "/rest/v1/rpc/start_trial")
                {
                    var body = Encoding.UTF8.GetBytes("\"1970-01-01T00:00:00Z\"");
                    response.ContentType = "application/json";
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
