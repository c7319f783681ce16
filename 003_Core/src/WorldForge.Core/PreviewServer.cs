/*
 * StartAsync fixes the served root, starts the listener and a background accept loop, and returns
 * the URL with the port the OS chose. Each connection runs RespondAsync on its own task. That
 * method reads the request line, Resolve maps it to a status and a file inside the root, and one
 * response is written before the connection closes. DisposeAsync ends the loop and waits for it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WorldForge.Core;

/// <summary>Serves a website export over HTTP on 127.0.0.1 for the browser and editor previews.</summary>
/// <remarks>A plain socket server, so that it needs no URL reservation on Windows.</remarks>
public sealed class PreviewServer : IAsyncDisposable
{
    static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".json"] = "application/json; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".webmanifest"] = "application/manifest+json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".webp"] = "image/webp", [".svg"] = "image/svg+xml",
        [".hdr"] = "image/vnd.radiance", [".glb"] = "model/gltf-binary", [".gltf"] = "model/gltf+json", [".obj"] = "model/obj", [".fbx"] = "application/octet-stream",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".mp4"] = "video/mp4", [".webm"] = "video/webm",
    };
    /// <summary>
    /// Port 0 lets the OS choose a free port, which StartAsync reads back from LocalEndpoint for
    /// the URL.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new();
    Task? loop;
    string root = "";

    public Task<string> StartAsync(string folder)
    {
        root = SafePaths.NormalizeRoot(folder);
        listener.Start();
        loop = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // A cancelled token or a stopped listener ends the loop quietly instead of
                // faulting the task that DisposeAsync awaits.
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
                // Not awaited, so a slow client cannot hold up further accepts.
                _ = Task.Run(() => RespondAsync(client));
            }
        });
        return Task.FromResult($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
    }

    async Task RespondAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                string[] request;
                // leaveOpen keeps the network stream usable for writing the response after the
                // reader is disposed.
                using (var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true))
                {
                    request = (await reader.ReadLineAsync() ?? "").Split(' ');
                    // Reads and discards every header line up to the blank line; only the request
                    // line is used.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                }
                var (status, file) = Resolve(request);
                var type = file is null ? "text/plain; charset=utf-8" : ContentTypes.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
                await using Stream body = file is null ? new MemoryStream(Encoding.UTF8.GetBytes(status)) : File.OpenRead(file);
                var header = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
                if (request[0] != "HEAD") await body.CopyToAsync(stream);
            }
            catch (IOException) { }
        }
    }

    (string Status, string? File) Resolve(string[] request)
    {
        // The request line must split into exactly three parts, such as "GET /a.png HTTP/1.1"; an
        // empty line also gives 405.
        if (request.Length != 3 || request[0] is not ("GET" or "HEAD")) return ("405 Method Not Allowed", null);
        // Query and fragment are cut before unescaping, so "/maps/a%20b.html?v=2" becomes "maps/a
        // b.html".
        var relative = Uri.UnescapeDataString(request[1].Split('?', '#')[0]).TrimStart('/');
        // "/" and "/docs/" serve index.html from that folder.
        if (relative.Length == 0 || relative.EndsWith('/')) relative += "index.html";
        string file;
        // A path that ResolveWithin rejects with InvalidOperationException is answered with 403.
        try { file = SafePaths.ResolveWithin(root, relative); }
        catch (InvalidOperationException) { return ("403 Forbidden", null); }
        return File.Exists(file) ? ("200 OK", file) : ("404 Not Found", null);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and stopping first make the pending accept throw, so the loop returns and
        // awaiting it can finish; the token source is disposed only afterwards.
        stop.Cancel();
        listener.Stop();
        if (loop != null) await loop;
        stop.Dispose();
    }
}
