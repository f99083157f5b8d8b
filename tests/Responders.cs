using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace TempestLauncher.Core.Tests;

/// <summary>
/// An HTTP responder on 127.0.0.1 that answers every request with one status and body, and keeps
/// the last request so that a test can check what the client sent.
/// </summary>
internal sealed class HttpResponder : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public int Status { get; set; } = 200;
    public string Body { get; set; }
    public string? Path { get; private set; }
    public string? Token { get; private set; }
    public JsonElement Request { get; private set; }

    public HttpResponder(string body)
    {
        Body = body;
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            Path = ctx.Request.Url!.AbsolutePath;
            Token = ctx.Request.Headers["X-Launcher-Token"];
            string sent = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            if (sent.Length > 0) Request = JsonDocument.Parse(sent).RootElement.Clone();
            ctx.Response.StatusCode = Status;
            byte[] bytes = Encoding.UTF8.GetBytes(Body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>A port that nothing listens on once this returns: an unreachable host.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A TLS auth responder on the loopback with the stand-ins' certificate: reads one JSON request,
/// then writes the reply pieces in turn, or nothing when there are none.
/// </summary>
internal sealed class TlsResponder : IDisposable
{
    private static readonly X509Certificate2 Cert =
        X509Certificate2.CreateFromPemFile("localhost.pem", "localhost.key");
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public TaskCompletionSource<JsonElement> Request { get; } = new();

    public TlsResponder(params string[] replyPieces)
    {
        _listener.Start();
        _ = Task.Run(() => ServeAsync(replyPieces));
    }

    private async Task ServeAsync(string[] replyPieces)
    {
        using var tcp = await _listener.AcceptTcpClientAsync();
        await using var ssl = new SslStream(tcp.GetStream());
        await ssl.AuthenticateAsServerAsync(Cert);
        var buffer = new byte[8192];
        int n = await ssl.ReadAsync(buffer);
        Request.SetResult(JsonDocument.Parse(buffer.AsMemory(0, n)).RootElement.Clone());
        foreach (string piece in replyPieces)
        {
            await ssl.WriteAsync(Encoding.UTF8.GetBytes(piece));
            await ssl.FlushAsync();
            await Task.Delay(50);
        }
        // Hold the connection open until the client gives up, as a server that never answers would.
        if (replyPieces.Length == 0) await ssl.ReadAtLeastAsync(buffer, 1, throwOnEndOfStream: false);
    }

    public void Dispose() => _listener.Stop();
}
