// STAND-IN: the licence server can't be had here. This local replacement answers every
// POST /api/activate with a refusal (HTTP 403 and a JSON message); it never activates a key.
using System.Net;
using System.Text;

namespace LicenseServer;

public static class LicenseServerStub
{
    public const string Refusal = "Key recusada pelo servidor de licencas local (stand-in): nenhuma key e ativada aqui.";

    /// <summary>Starts listening on http://localhost:port/ and serves until the listener is closed.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                var activate = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.TrimEnd('/') == "/api/activate";
                var body = Encoding.UTF8.GetBytes(activate
                    ? "{\"ok\":false,\"message\":\"" + Refusal + "\"}"
                    : "{\"ok\":false,\"message\":\"Rota desconhecida.\"}");
                context.Response.StatusCode = activate ? 403 : 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5089;
        using var listener = Start(port);
        Console.WriteLine($"Licence stand-in on http://localhost:{port}/ (set LANVOTO_LICENSE_API to it). Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }
}
