/*
 * Runs WebsitePublisher against each publish target: a local folder, a zip file, a loopback SFTP
 * server whose address and login come from WORLDFORGE_SFTP_ environment variables, and a WordPress
 * ConnectorServer hosted in-process. Export writes a minimal site folder holding index.html and
 * data/project.json. Secrets keeps credentials in memory, so each test controls which secret the
 * publisher finds, and SyncProgress forwards progress reports to a callback. Several tests publish
 * twice so the earlier version can be checked in a backup or a rollback.
 */
using System.IO.Compression;
using Renci.SshNet;
using WordPressConnector;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class PublishTests
{
    /// <summary>
    /// Set overwrites an existing key, and Get returns null for a key never set.
    /// </summary>
    sealed class Secrets : ICredentialStore
    {
        readonly Dictionary<string, string> values = [];
        public void Set(string key, string secret) => values[key] = secret;
        public string? Get(string key) => values.GetValueOrDefault(key);
        public void Delete(string key) => values.Remove(key);
    }

    static string Export(TempFolder temp)
    {
        Directory.CreateDirectory(temp["site/data"]);
        File.WriteAllText(temp["site/index.html"], "<p>v1</p>");
        File.WriteAllText(temp["site/data/project.json"], "{}");
        return temp["site"];
    }

    [Fact]
    public async Task LocalFolderPublishCopiesTheExportAfterABackup()
    {
        using var temp = new TempFolder();
        var site = Export(temp);
        Directory.CreateDirectory(temp["live"]);
        File.WriteAllText(temp["live/old.html"], "old");
        var messages = new List<string>();
        var profile = new PublishingProfile { Kind = PublishKind.LocalFolder, Destination = temp["live"] };
        // The third argument is the dry-run flag; the dry-run test passes true.
        var report = await new WebsitePublisher(new Secrets()).PublishAsync(site, profile, false, new SyncProgress(x => messages.Add(x.Message)));
        Assert.True(report.Success);
        Assert.Equal(["data/project.json", "index.html"], report.Items);
        Assert.Equal("<p>v1</p>", File.ReadAllText(temp["live/index.html"]));
        // Before copying, the old destination content must end up in a sibling folder matching
        // live.backup-*, which still holds old.html.
        var backup = Assert.Single(Directory.GetDirectories(temp.Path, "live.backup-*"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "old.html")));
        Assert.Contains(messages, x => x.Contains("index.html"));
    }

    [Fact]
    public async Task DryRunChangesNothingAndZipPublishWritesTheArchive()
    {
        using var temp = new TempFolder();
        var site = Export(temp);
        var profile = new PublishingProfile { Kind = PublishKind.Zip, Destination = temp["out/site.zip"] };
        var dry = await new WebsitePublisher(new Secrets()).PublishAsync(site, profile, true);
        // A dry run reports success, two items and the destination, yet must not create the out
        // folder.
        Assert.Equal((true, 2, temp["out/site.zip"]), (dry.Success, dry.Items.Count, dry.Destination));
        Assert.False(Directory.Exists(temp["out"]));
        await new WebsitePublisher(new Secrets()).PublishAsync(site, profile, false);
        using var zip = ZipFile.OpenRead(temp["out/site.zip"]);
        Assert.Contains(zip.Entries, x => x.FullName == "data/project.json");
    }

    [Fact]
    public async Task PublishRefusesAFolderThatIsNotAnExport()
    {
        using var temp = new TempFolder();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new WebsitePublisher(new Secrets()).PublishAsync(temp.Path, new PublishingProfile { Destination = temp["live"] }, false));
        Assert.Contains("index.html", error.Message);
    }

    [Fact]
    public async Task SftpPublishUploadsToTheLoopbackServerAndNeedsItsSecret()
    {
        // Throws with a hint to use tests/run when a WORLDFORGE_SFTP_ variable is unset.
        string Env(string name) => Environment.GetEnvironmentVariable("WORLDFORGE_SFTP_" + name) ?? throw new InvalidOperationException("Run the tests through tests/run, which starts the SFTP server.");
        using var temp = new TempFolder();
        var site = Export(temp);
        // A random eight-character suffix keeps repeated runs apart on the shared server.
        var profile = new PublishingProfile { Kind = PublishKind.Sftp, Host = Env("HOST"), Port = int.Parse(Env("PORT")), UserName = Env("USER"), CredentialKey = "sftp-test", RemoteRoot = "public/site-" + Guid.NewGuid().ToString("N")[..8] };
        // Without a secret stored under CredentialKey the publish throws, naming the key.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new WebsitePublisher(new Secrets()).PublishAsync(site, profile, false));
        Assert.Contains("sftp-test", missing.Message);

        var secrets = new Secrets();
        secrets.Set("sftp-test", Env("PASSWORD"));
        var publisher = new WebsitePublisher(secrets);
        // Connecting as "localhost" is expected to fail the host-key check with a message
        // mentioning known_hosts.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => publisher.TestConnectionAsync(new PublishingProfile { Kind = PublishKind.Sftp, Host = "localhost", Port = profile.Port, UserName = profile.UserName, CredentialKey = "sftp-test", RemoteRoot = "public" }));
        Assert.Contains("known_hosts", unknown.Message);
        // A remote root that does not exist yet is reported as one that will be created.
        Assert.Contains("will be created", await publisher.TestConnectionAsync(profile));
        await publisher.PublishAsync(site, profile, false);
        File.WriteAllText(temp["site/index.html"], "<p>v2</p>");
        await publisher.PublishAsync(site, profile, false);

        using var client = new SftpClient(profile.Host, profile.Port, profile.UserName, Env("PASSWORD"));
        client.Connect();
        Assert.Equal("<p>v2</p>", client.ReadAllText(profile.RemoteRoot + "/index.html"));
        Assert.True(client.Exists(profile.RemoteRoot + "/data/project.json"));
        // RemoteRoot[7..] drops the "public/" prefix, leaving the folder name that the backup name
        // starts with.
        var backup = Assert.Single(client.ListDirectory("public"), x => x.Name.StartsWith(profile.RemoteRoot[7..] + ".backup-"));
        Assert.Equal("<p>v1</p>", client.ReadAllText(backup.FullName + "/index.html"));
    }

    [Fact]
    public async Task WordPressConnectorDeploysRollsBackAndServesData()
    {
        using var temp = new TempFolder();
        var site = Export(temp);
        // The connector stores deployed sites under the wordpress folder, listens on a free
        // loopback port and accepts this user and application password.
        await using var connector = new ConnectorServer(temp["wordpress"], DataSourceTests.FreePort(), "editor", "app-pass");
        connector.Start();
        var secrets = new Secrets();
        secrets.Set("wp", "app-pass");
        var profile = new PublishingProfile { Kind = PublishKind.WordPressConnector, Host = connector.Address, UserName = "editor", CredentialKey = "wp", RemoteRoot = "World Site" };
        var publisher = new WebsitePublisher(secrets);
        Assert.Contains("\"ok\":true", await publisher.TestConnectionAsync(profile));

        await publisher.PublishAsync(site, profile, false);
        File.WriteAllText(temp["site/index.html"], "<p>v2</p>");
        var report = await publisher.PublishAsync(site, profile, false);
        // "World Site" becomes the slug "world-site" after the connector address.
        Assert.Equal(connector.Address + "/world-site", report.Destination);
        Assert.Equal("<p>v2</p>", File.ReadAllText(temp["wordpress/world-site/index.html"]));
        Assert.True((await publisher.RollbackWordPressAsync(profile)).Success);
        Assert.Equal("<p>v1</p>", File.ReadAllText(temp["wordpress/world-site/index.html"]));

        // With the wrong password stored, rollback throws HttpRequestException.
        secrets.Set("wp", "wrong");
        await Assert.ThrowsAsync<HttpRequestException>(() => publisher.RollbackWordPressAsync(profile));

        Directory.CreateDirectory(temp["wordpress/data"]);
        File.WriteAllText(temp["wordpress/data/jobs.json"], "[" + string.Join(",", Enumerable.Range(1, 5).Select(i => $"{{\"id\":{i}}}")) + "]");
        var source = new DataSourceDefinition { Kind = DataSourceKind.WordPressConnector, Endpoint = connector.Address, WordPressQueryTemplate = "jobs", PageSize = 2 };
        // Five records with page size 2 split as 2, 2, 1, so page 3 holds only id 5.
        var preview = await new DataSourceClient().PreviewAsync(temp.Path, source, page: 3);
        Assert.Equal(5, Assert.Single(preview.Records)!["id"]!.GetValue<int>());
    }

    [Fact]
    public async Task WordPressOverPlainHttpToAPublicHostIsRefused()
    {
        using var temp = new TempFolder();
        var secrets = new Secrets();
        secrets.Set("wp", "app-pass");
        var profile = new PublishingProfile { Kind = PublishKind.WordPressConnector, Host = "http://example.com", UserName = "editor", CredentialKey = "wp", RemoteRoot = "site" };
        await Assert.ThrowsAsync<InvalidDataException>(() => new WebsitePublisher(secrets).PublishAsync(Export(temp), profile, false));
    }

    /// <summary>
    /// Calls the callback synchronously on Report, so messages are in the list as soon as
    /// PublishAsync returns.
    /// </summary>
    sealed class SyncProgress(Action<(int Percent, string Message)> report) : IProgress<(int Percent, string Message)>
    {
        public void Report((int Percent, string Message) value) => report(value);
    }
}
