using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OctopusScanner.Tests;

/// <summary>
/// Serves the texts in Routes by path on a free port of 127.0.0.1; any other path answers 404.
/// </summary>
sealed class FeedServer : IDisposable
{
    readonly HttpListener listener = new();
    public Dictionary<string, string> Routes { get; } = new();
    public string Url { get; }

    public FeedServer()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            if (Routes.TryGetValue(context.Request.Url!.AbsolutePath, out string text))
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
