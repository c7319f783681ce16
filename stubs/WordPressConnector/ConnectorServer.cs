// Stand-in for the WorldForge WordPress Connector plugin (the maker's plugin cannot be had). It serves, on 127.0.0.1,
// the endpoints under /wp-json/valdetix-worldforge/v1/ that WebsitePublisher and DataSourceClient call:
// status, deploy (unpacks a zip into <folder>/<slug>, keeping the previous deployment), rollback (restores it)
// and data/<slug> (records from <folder>/data/<slug>.json, paged by page/per_page).
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WordPressConnector;

public sealed partial class ConnectorServer(string folder, int port, string user, string applicationPassword) : IAsyncDisposable
{
    const string Route = "/wp-json/valdetix-worldforge/v1/";
    readonly HttpListener listener = new();
    readonly string root = Path.GetFullPath(folder);
    Task? loop;

    public string Address => $"http://127.0.0.1:{port}";

    public void Start()
    {
        Directory.CreateDirectory(root);
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        loop = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        var (status, body) = (500, (JsonNode)new JsonObject());
        try { (status, body) = await RouteAsync(context.Request); }
        catch (Exception ex) { body = new JsonObject { ["error"] = ex.Message }; }
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    async Task<(int, JsonNode)> RouteAsync(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        if (!path.StartsWith(Route)) return (404, Error("No route was found matching the URL."));
        var action = path[Route.Length..];
        if (action.StartsWith("data/") && request.HttpMethod == "GET") return Data(action["data/".Length..], request.QueryString);
        if (!Authorized(request)) return (401, Error("Application password authentication failed."));
        var slug = request.QueryString["slug"] ?? "";
        switch (action, request.HttpMethod)
        {
            case ("status", "GET"):
                return (200, new JsonObject { ["ok"] = true, ["user"] = user, ["deployments"] = new JsonArray([.. Directory.GetDirectories(root).Select(Path.GetFileName).Where(x => x is not ("data" or ".previous")).Select(x => (JsonNode)x!)]) });
            case ("deploy", "POST"):
                if (!SlugPattern().IsMatch(slug)) return (400, Error("A valid destination slug is required."));
                var upload = Path.Combine(root, $".upload-{Guid.NewGuid():N}.zip");
                await using (var file = File.Create(upload)) await request.InputStream.CopyToAsync(file);
                var staging = Path.Combine(root, $".staging-{Guid.NewGuid():N}");
                try { ZipFile.ExtractToDirectory(upload, staging); }
                finally { File.Delete(upload); }
                var current = Path.Combine(root, slug);
                var previous = Path.Combine(root, ".previous", slug);
                if (Directory.Exists(current))
                {
                    if (Directory.Exists(previous)) Directory.Delete(previous, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                    Directory.Move(current, previous);
                }
                Directory.Move(staging, current);
                return (200, new JsonObject { ["deployed"] = slug, ["files"] = Directory.GetFiles(current, "*", SearchOption.AllDirectories).Length });
            case ("rollback", "POST"):
                if (!SlugPattern().IsMatch(slug)) return (400, Error("A valid destination slug is required."));
                var restore = Path.Combine(root, ".previous", slug);
                if (!Directory.Exists(restore)) return (409, Error($"There is no previous deployment of {slug} to restore."));
                var live = Path.Combine(root, slug);
                if (Directory.Exists(live)) Directory.Delete(live, true);
                Directory.Move(restore, live);
                return (200, new JsonObject { ["restored"] = slug });
            default:
                return (404, Error("No route was found matching the URL and request method."));
        }
    }

    (int, JsonNode) Data(string slug, System.Collections.Specialized.NameValueCollection query)
    {
        var file = Path.Combine(root, "data", slug + ".json");
        if (!SlugPattern().IsMatch(slug) || !File.Exists(file)) return (404, Error("Unknown data set " + slug + "."));
        var records = JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? throw new InvalidDataException(slug + ".json must hold an array of records.");
        var page = Math.Max(1, int.TryParse(query["page"], out var p) ? p : 1);
        var perPage = Math.Clamp(int.TryParse(query["per_page"], out var n) ? n : 10, 1, 100);
        return (200, new JsonObject
        {
            ["page"] = page, ["per_page"] = perPage, ["total"] = records.Count,
            ["records"] = new JsonArray([.. records.Skip((page - 1) * perPage).Take(perPage).Select(x => x?.DeepClone())])
        });
    }

    bool Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Basic ")) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == user + ":" + applicationPassword; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Errors here are sent as a bare {"error": message} object, unlike WordPress REST, which
    /// answers failures with code, message and data.status fields, so a client that reads those
    /// fields finds none of them in this stub's replies.
    /// </summary>
    static JsonObject Error(string message) => new() { ["error"] = message };

    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,99}$")]
    private static partial Regex SlugPattern();

    public async ValueTask DisposeAsync()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
        if (loop != null) await loop;
    }
}
