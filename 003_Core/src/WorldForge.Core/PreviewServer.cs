using System.Net;
using System.Net.Sockets;

namespace WorldForge.Core;

/// <summary>Serves a website export over HTTP on 127.0.0.1 for the browser and editor previews.</summary>
public sealed class PreviewServer : IAsyncDisposable
{
    static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".json"] = "application/json; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".webmanifest"] = "application/manifest+json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".webp"] = "image/webp", [".svg"] = "image/svg+xml",
        [".hdr"] = "image/vnd.radiance", [".glb"] = "model/gltf-binary", [".gltf"] = "model/gltf+json", [".obj"] = "model/obj", [".fbx"] = "application/octet-stream",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".mp4"] = "video/mp4", [".webm"] = "video/webm",
    };
    readonly HttpListener listener = new();
    Task? loop;
    string root = "";

    public Task<string> StartAsync(string folder)
    {
        root = SafePaths.NormalizeRoot(folder);
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            listener.Prefixes.Add($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        }
        listener.Start();
        loop = Task.Run(ServeAsync);
        return Task.FromResult(listener.Prefixes.First());
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            if (relative.Length == 0 || relative.EndsWith('/')) relative += "index.html";
            string file;
            try { file = SafePaths.ResolveWithin(root, relative); }
            catch (InvalidOperationException) { response.StatusCode = 403; return; }
            if (!File.Exists(file)) { response.StatusCode = 404; return; }
            response.ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
            response.Headers["Cache-Control"] = "no-store";
            await using var input = File.OpenRead(file);
            response.ContentLength64 = input.Length;
            await input.CopyToAsync(response.OutputStream);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException) { }
        finally { try { response.Close(); } catch (ObjectDisposedException) { } }
    }

    public async ValueTask DisposeAsync()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
        if (loop != null) await loop;
    }
}
