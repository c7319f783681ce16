/*
 * Loads JSON for a data source preview from an offline snapshot, a static project file or an HTTP
 * endpoint, capping every read at 8 MB, then picks the record array out of the parsed document.
 * PreviewAsync chooses where the data comes from. For remote calls, BuildUri adds the paging query
 * and ValidatePublicUri checks the scheme. ResolvePath then follows RecordsJsonPath. With
 * captureSnapshot the records are saved under the project and the source is pointed at that file,
 * so later previews skip the network.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WorldForge.Core;

/// <summary>
/// PreviewAsync returns this. Payload is a separate copy of the whole parsed document, while
/// Records holds the chosen array.
/// </summary>
public sealed class DataPreviewResult
{
    public JsonNode Payload { get; init; } = new JsonObject();
    public JsonArray Records { get; init; } = new();
    public string Source { get; init; } = "";
    public bool FromOfflineSnapshot { get; init; }
}

public sealed class DataSourceClient
{
    /// <summary>
    /// One cap of 8 MiB (8,388,608 bytes) applies to file size, Content-Length and the streamed
    /// body.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;
    private readonly HttpClient http;
    /// <summary>
    /// When no client is passed in, a new one with a 20-second timeout is created.
    /// </summary>
    public DataSourceClient(HttpClient? client = null) { http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; }

    /// <summary>
    /// Wraps the response stream and counts the bytes passing through Read and ReadAsync, so a body
    /// with a missing or false Content-Length still can't grow past the limit. It is read-only and
    /// can't seek, and disposing it disposes the inner stream.
    /// </summary>
    private sealed class BoundedReadStream(Stream inner, long limit) : Stream
    {
        private long read;
        public override bool CanRead => inner.CanRead; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => read; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) { var r = inner.Read(buffer, offset, count); Track(r); return r; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) { var r = await inner.ReadAsync(buffer, token); Track(r); return r; }
        /// <summary>
        /// Throws as soon as the running total passes the limit, which stops the ReadToEndAsync
        /// pulling from it.
        /// </summary>
        void Track(int n) { read += n; if (read > limit) { throw new InvalidDataException("Data response exceeds the 8 MB preview limit."); } }
        public override void Flush() { } public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException(); public override void SetLength(long v) => throw new NotSupportedException(); public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) { inner.Dispose(); } base.Dispose(disposing); }
        public override async ValueTask DisposeAsync() { await inner.DisposeAsync(); await base.DisposeAsync(); }
    }
    public async Task<DataPreviewResult> PreviewAsync(string projectRoot, DataSourceDefinition source, int page = 1, bool captureSnapshot = false, CancellationToken cancellationToken = default)
    {
        string text;
        // A configured snapshot path wins for every kind, remote ones included. Only StaticJson
        // sources without a snapshot read their own file.
        bool fromSnapshot = !string.IsNullOrWhiteSpace(source.OfflineSnapshotRelativePath), fromFile = !fromSnapshot && source.Kind == DataSourceKind.StaticJson;
        if (fromSnapshot || fromFile)
        {
            // Both project-relative paths go through SafePaths.ResolveWithin before the disk is
            // touched.
            string full = SafePaths.ResolveWithin(projectRoot, fromSnapshot ? source.OfflineSnapshotRelativePath : source.StaticJsonRelativePath);
            text = await ReadBoundedAsync(full, cancellationToken);
        }
        else
        {
            Uri uri = BuildUri(source, page);
            ValidatePublicUri(uri);
            using HttpRequestMessage request = new(HttpMethod.Get, uri); request.Headers.TryAddWithoutValidation("Accept", "application/json");
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken); response.EnsureSuccessStatusCode();
            // Content-Length is checked only when the server sends it; the bounded stream below
            // covers the rest.
            if (response.Content.Headers.ContentLength is > MaxBytes) { throw new InvalidDataException("Data response is too large."); }
            using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken); text=await new StreamReader(new BoundedReadStream(stream, MaxBytes + 1)).ReadToEndAsync(cancellationToken);
        }
        // Records come from RecordsJsonPath when it lands on an array, else from the root if that
        // is an array, else from a one-element array holding a copy of the root. Example: a saved
        // snapshot holds a bare array, so a path such as data.items resolves to null and the root
        // array is used.
        JsonNode? node = JsonNode.Parse(text); JsonArray records = ResolvePath(node, source.RecordsJsonPath) is JsonArray array ? array : node is JsonArray root ? root : new JsonArray(node is null ? null : node.DeepClone());
        // Only the records are saved, at data-cache/<Id>.snapshot.json. Setting
        // OfflineSnapshotRelativePath changes source, so the next call takes the snapshot branch.
        if (captureSnapshot) { string relative="data-cache/"+source.Id+".snapshot.json"; string snap=SafePaths.ResolveWithin(projectRoot,relative); Directory.CreateDirectory(Path.GetDirectoryName(snap)!); await File.WriteAllTextAsync(snap,records.ToJsonString(),cancellationToken); source.OfflineSnapshotRelativePath=relative;}
        // Snapshot reads also report the endpoint as Source, because fromFile is false for them.
        return new() { Payload = node!.DeepClone(), Records = records, Source = fromFile ? source.StaticJsonRelativePath : source.Endpoint, FromOfflineSnapshot = fromSnapshot };
    }

    public static Uri BuildUri(DataSourceDefinition source, int page)
    {
        if (!Uri.TryCreate(source.Endpoint, UriKind.Absolute, out Uri? baseUri)) { throw new InvalidDataException("Data endpoint must be an absolute URL."); }
        // Because of the leading slash, the combined URI keeps only the endpoint's scheme and
        // authority and drops its path and query. The template is sanitized and lowercased into
        // the last segment.
        if(source.Kind==DataSourceKind.WordPressConnector){string slug=SafePaths.SanitizeFileName(source.WordPressQueryTemplate).ToLowerInvariant();baseUri=new Uri(baseUri,"/wp-json/valdetix-worldforge/v1/data/"+Uri.EscapeDataString(slug));}
        UriBuilder builder = new(baseUri);
        Dictionary<string,List<string>> query=ParseQuery(builder.Query);
        // Paging values overwrite any key of the same name, whatever its case. Page is raised to
        // at least 1 and size is clamped to 1..100, so page 0 with PageSize 250 becomes page 1
        // with size 100.
        query[source.PageParameter] = [Math.Max(1, page).ToString(CultureInfo.InvariantCulture)]; query[source.PageSizeParameter] = [Math.Clamp(source.PageSize, 1, 100).ToString(CultureInfo.InvariantCulture)];
        // A repeated key is written once for each of its values, and every key and value is
        // escaped again.
        builder.Query = string.Join("&", query.SelectMany(x=>x.Value.Select(value=>Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(value))));
        return builder.Uri;
    }

    /// <summary>
    /// Follows a dotted path with an optional integer index on each segment, so "$.data.items[2]"
    /// reads data, then items, then element 2. A missing name, a step into a non-object or an index
    /// out of range gives null. A segment whose brackets don't hold an integer is treated as a
    /// plain name.
    /// </summary>
    public static JsonNode? ResolvePath(JsonNode? node, string path)
    {
        if (node is null || string.IsNullOrWhiteSpace(path) || path == "$") { return node; }
        foreach (string part in path.Trim().TrimStart('$').TrimStart('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = part; int? index=null;
            if(part.IndexOf('[')is >=0 and var bracket&&part.EndsWith(']')&&int.TryParse(part[(bracket+1)..^1],out int i)){name=part[..bracket];index=i;}
            if(name.Length>0)node=(node as JsonObject)?[name];if(index is not null)node=node is JsonArray array&&index>=0&&index<array.Count?array[index.Value]:null;if(node is null)return null;
        }
        return node;
    }
    /// <summary>
    /// Any HTTPS host passes; HTTP passes only for loopback addresses or the host name localhost.
    /// </summary>
    internal static void ValidatePublicUri(Uri uri) { if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))) { return; } throw new InvalidDataException("Runtime data endpoints must use HTTPS; HTTP is allowed only for local testing."); }

    /// <summary>
    /// Keys are unescaped and grouped case-insensitively, and every value is kept; a key without
    /// '=' gets an empty value.
    /// </summary>
    private static Dictionary<string,List<string>> ParseQuery(string query)=>query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Split('=',2)).GroupBy(x=>Uri.UnescapeDataString(x[0]),StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Select(x=>x.Length>1?Uri.UnescapeDataString(x[1]):"").ToList(),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checks the size from file metadata before reading the whole file as text.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(string path, CancellationToken token) { FileInfo info = new(path); if (!info.Exists) { throw new FileNotFoundException("Data source file was not found.", path); } if (info.Length > MaxBytes) { throw new InvalidDataException("Data file exceeds the 8 MB preview limit."); } return await File.ReadAllTextAsync(path, token); }
}
