/*
 * Exercises DataSourceClient previews for a static JSON file materialized from a project template,
 * a REST endpoint served by a loopback HttpListener, and a plain-HTTP endpoint on a public host.
 * The static test chains a live preview, a snapshot capture and an offline preview after the live
 * file is deleted, so its call order matters. FreePort is also used by the publishing tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class DataSourceTests
{
    [Fact]
    public async Task StaticJsonPreviewReadsTheProjectFileAndCaptureRecordsTheSnapshot()
    {
        using var temp = new TempFolder();
        const string template = "VALDETIX Jobs parity acceptance";
        var project = ProjectTemplates.Create("Jobs", template);
        await ProjectTemplates.MaterializeTemplateFilesAsync(temp.Path, template);
        var source = project.DataSources.Single(x => x.Id == "jobs-snapshot");

        var preview = await new DataSourceClient().PreviewAsync(temp.Path, source);
        Assert.Equal(18, preview.Records.Count);
        Assert.False(preview.FromOfflineSnapshot);

        // With captureSnapshot set, the preview also writes a snapshot and stores its path on this
        // same source object, which the next assertion reads.
        await new DataSourceClient().PreviewAsync(temp.Path, source, captureSnapshot: true);
        Assert.Equal("data-cache/jobs-snapshot.snapshot.json", source.OfflineSnapshotRelativePath);
        // Deleting the live file makes the next preview fall back on the captured snapshot, which
        // must still give the same 18 records.
        File.Delete(temp["data/jobs-snapshot.json"]);
        var offline = await new DataSourceClient().PreviewAsync(temp.Path, source);
        Assert.True(offline.FromOfflineSnapshot);
        Assert.Equal(18, offline.Records.Count);
    }

    [Fact]
    public async Task RestPreviewSendsPagingAndReadsTheRecordsPath()
    {
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // QueryString joins repeated keys with commas, so tag=a&tag=b arrives as "a,b"; the
            // echoed title shows exactly what the client sent.
            var title = context.Request.QueryString["p"] + "/" + context.Request.QueryString["n"] + "/" + context.Request.QueryString["tag"];
            var body = Encoding.UTF8.GetBytes("{\"data\":{\"items\":[{\"title\":\"" + title + "\"}]}}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var source = new DataSourceDefinition { Kind = DataSourceKind.RestJson, Endpoint = $"http://127.0.0.1:{port}/feed?tag=a&tag=b", RecordsJsonPath = "data.items", PageParameter = "p", PageSizeParameter = "n", PageSize = 5 };
        var preview = await new DataSourceClient().PreviewAsync(Path.GetTempPath(), source, page: 3);
        await served;
        // Expected "3/5/a,b": page 3 sent as p, PageSize 5 sent as n, the endpoint's own tag
        // values kept, and the record found under data.items.
        Assert.Equal("3/5/a,b", preview.Records.Single()!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task PlainHttpToAPublicHostIsRefused()
    {
        var source = new DataSourceDefinition { Kind = DataSourceKind.RestJson, Endpoint = "http://example.com/feed" };
        await Assert.ThrowsAsync<InvalidDataException>(() => new DataSourceClient().PreviewAsync(Path.GetTempPath(), source));
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released on
    /// dispose; another process could take it before the caller binds.
    /// </summary>
    internal static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
