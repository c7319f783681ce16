using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Meziantou.Framework.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WorldForge.Core;

public sealed class PublishReport
{
    public bool Success { get; set; }
    public string Destination { get; set; } = "";
    public List<string> Items { get; set; } = [];
}

/// <summary>Secrets in the Windows Credential Manager (elsewhere in its stand-in, stubs/CredentialManager).</summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// The prefix keeps these entries apart from other programs' credentials in the shared Windows
    /// store. The key itself is also stored as the entry's user name.
    /// </summary>
    const string Prefix = "VALDETIX WorldForge/";
    /// <summary>
    /// LocalMachine persistence keeps the secret across logons of this Windows user on this
    /// computer.
    /// </summary>
    public void Set(string key, string secret) => CredentialManager.WriteCredential(Prefix + key, key, secret, CredentialPersistence.LocalMachine);
    public string? Get(string key) => CredentialManager.ReadCredential(Prefix + key)?.Password;
    public void Delete(string key) => CredentialManager.TryDeleteCredential(Prefix + key);
}

/// <summary>Publishes a website export to a local folder, a zip, an SFTP server or the WorldForge WordPress Connector.</summary>
public sealed class WebsitePublisher(ICredentialStore credentials)
{
    const string ConnectorRoute = "/wp-json/valdetix-worldforge/v1/";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<PublishReport> PublishAsync(string inputFolder, PublishingProfile profile, bool dryRun, IProgress<(int Percent, string Message)>? progress = null, CancellationToken cancellationToken = default)
    {
        // The check for index.html runs before any destination is touched, so a folder that is not
        // an export changes nothing.
        inputFolder = SafePaths.NormalizeRoot(inputFolder);
        if (!File.Exists(Path.Combine(inputFolder, "index.html"))) throw new InvalidOperationException($"{inputFolder} is not a website export (it has no index.html). Build the project first.");
        // Items use forward-slash relative paths in ordinal order. They serve as both the report
        // and the upload order, so both stay the same on every platform and culture.
        var report = new PublishReport
        {
            Destination = Describe(profile),
            Items = [.. Directory.EnumerateFiles(inputFolder, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(inputFolder, x).Replace('\\', '/')).Order(StringComparer.Ordinal)]
        };
        // A dry run returns before any case below, so no destination, remote or temp file is
        // created.
        if (dryRun)
        {
            progress?.Report((100, $"Dry run: {report.Items.Count} files would be published to {report.Destination}; nothing was changed."));
            report.Success = true;
            return report;
        }
        progress?.Report((0, $"Publishing {report.Items.Count} files to {report.Destination}"));
        // Progress runs from 5 to 95, leaving 0–5 for the backup and 100 for the end. Multiplying
        // before dividing avoids truncating to 5; with 4 files the steps are 27, 50, 72, 95. Items
        // always holds index.html, so the count is never zero.
        void Step(int index, string file) => progress?.Report((5 + 90 * (index + 1) / report.Items.Count, "Published " + file));
        switch (profile.Kind)
        {
            case PublishKind.LocalFolder:
                var destination = report.Destination;
                // Both sides are full paths, compared case-insensitively as Windows paths are.
                if (destination.Equals(inputFolder, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The destination folder is the export itself.");
                // Only a non-empty destination is backed up. The backup is a timestamped sibling
                // folder made by copying, so the destination keeps its files.
                if (profile.BackupRemote && Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
                {
                    var backup = $"{destination}.backup-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";
                    foreach (var file in Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories)) Copy(file, SafePaths.ResolveWithin(backup, Path.GetRelativePath(destination, file)));
                    progress?.Report((5, "Backed up the existing destination to " + backup));
                }
                // Files the destination holds but the export lacks stay in place; same-named files
                // are overwritten. Cancelling leaves the files already copied.
                for (var i = 0; i < report.Items.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Copy(Path.Combine(inputFolder, report.Items[i]), SafePaths.ResolveWithin(destination, report.Items[i]));
                    Step(i, report.Items[i]);
                }
                break;
            case PublishKind.Zip:
                await new WebsiteExporter().PackageAsync(inputFolder, report.Destination, cancellationToken);
                break;
            case PublishKind.Sftp:
                // SSH.NET calls here are synchronous, so they run on the thread pool. The token
                // only stops the work from starting; the loop checks it between files.
                await Task.Run(() =>
                {
                    using var client = ConnectSftp(profile);
                    var remote = RemoteRoot(profile);
                    if (profile.BackupRemote && client.Exists(remote))
                    {
                        var backup = $"{remote}.backup-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";
                        // Renaming moves the whole remote root aside, so the upload starts from an
                        // absent root that CreateRemoteFolder builds again.
                        client.RenameFile(remote, backup);
                        progress?.Report((5, "Moved the existing remote root to " + backup));
                    }
                    for (var i = 0; i < report.Items.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var target = remote + "/" + report.Items[i];
                        // Parent of the target: root "/srv/site" and item "css/a.css" give
                        // "/srv/site/css".
                        CreateRemoteFolder(client, target[..target.LastIndexOf('/')]);
                        using var input = File.OpenRead(Path.Combine(inputFolder, report.Items[i]));
                        client.UploadFile(input, target, true);
                        Step(i, report.Items[i]);
                    }
                }, cancellationToken);
                break;
            case PublishKind.WordPressConnector:
                // A fresh name per call keeps concurrent publishes from sharing one temp zip.
                var zip = Path.Combine(Path.GetTempPath(), "worldforge-deploy-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    await new WebsiteExporter().PackageAsync(inputFolder, zip, cancellationToken);
                    progress?.Report((30, "Uploading the packaged export to the WordPress Connector"));
                    // The stream is disposed when the try block ends, before the finally deletes
                    // the file, which Windows refuses while it is open.
                    await using var stream = File.OpenRead(zip);
                    var content = new StreamContent(stream) { Headers = { ContentType = new("application/zip") } };
                    await ConnectorAsync(profile, HttpMethod.Post, "deploy?slug=" + Uri.EscapeDataString(Slug(profile)), content, cancellationToken);
                }
                finally { File.Delete(zip); }
                break;
        }
        progress?.Report((100, "Published to " + report.Destination));
        report.Success = true;
        return report;
    }

    public async Task<string> TestConnectionAsync(PublishingProfile profile, CancellationToken cancellationToken = default)
    {
        switch (profile.Kind)
        {
            case PublishKind.Sftp:
                return await Task.Run(() =>
                {
                    using var client = ConnectSftp(profile);
                    var remote = RemoteRoot(profile);
                    return client.Exists(remote)
                        ? $"Connected to {profile.Host}:{profile.Port}; {remote} holds {client.ListDirectory(remote).Count(x => x.Name is not ("." or ".."))} entries."
                        : $"Connected to {profile.Host}:{profile.Port}; {remote} does not exist yet and will be created.";
                }, cancellationToken);
            case PublishKind.WordPressConnector:
                return $"WordPress Connector at {profile.Host} answered: {await ConnectorAsync(profile, HttpMethod.Get, "status", null, cancellationToken)}";
            default:
                var destination = Describe(profile);
                // A zip destination is a file, so the folder holding it is what gets probed.
                var folder = profile.Kind == PublishKind.Zip ? Path.GetDirectoryName(destination)! : destination;
                // Testing creates the destination folder and leaves it behind. Only the probe file
                // is removed.
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ".worldforge-write-test-" + Guid.NewGuid().ToString("N"));
                await File.WriteAllTextAsync(probe, "ok", cancellationToken);
                File.Delete(probe);
                return $"{folder} can be created and written.";
        }
    }

    public async Task<PublishReport> RollbackWordPressAsync(PublishingProfile profile, CancellationToken cancellationToken = default)
    {
        if (profile.Kind != PublishKind.WordPressConnector) throw new InvalidOperationException("Rollback is available for WordPress Connector profiles.");
        await ConnectorAsync(profile, HttpMethod.Post, "rollback?slug=" + Uri.EscapeDataString(Slug(profile)), null, cancellationToken);
        return new() { Success = true, Destination = Describe(profile) };
    }

    static string Describe(PublishingProfile profile) => profile.Kind switch
    {
        PublishKind.Sftp => $"sftp://{profile.UserName}@{profile.Host}:{profile.Port}{(RemoteRoot(profile).StartsWith('/') ? "" : "/")}{RemoteRoot(profile)}",
        PublishKind.WordPressConnector => profile.Host.TrimEnd('/') + "/" + Slug(profile),
        _ => Path.GetFullPath(profile.Destination)
    };

    /// <summary>
    /// " /srv/site/ " becomes "/srv/site". A root of "/" trims to empty and is refused, so the
    /// server's top folder cannot be the target.
    /// </summary>
    static string RemoteRoot(PublishingProfile profile) =>
        profile.RemoteRoot.Trim().Replace('\\', '/').TrimEnd('/') is { Length: > 0 } root ? root : throw new InvalidOperationException("The SFTP profile needs a remote root.");

    static string Slug(PublishingProfile profile) =>
        string.IsNullOrWhiteSpace(profile.RemoteRoot) ? throw new InvalidOperationException("The WordPress Connector profile needs a destination slug.") : SafePaths.SanitizeFileName(profile.RemoteRoot).ToLowerInvariant();

    /// <summary>
    /// An empty stored secret is refused like a missing one.
    /// </summary>
    string Secret(PublishingProfile profile) =>
        credentials.Get(profile.CredentialKey) is { Length: > 0 } secret ? secret : throw new InvalidOperationException($"No password is stored under the credential key '{profile.CredentialKey}'.");

    SftpClient ConnectSftp(PublishingProfile profile)
    {
        var client = new SftpClient(profile.Host, profile.Port, profile.UserName, Secret(profile));
        string? refused = null;
        // Only keys listed in known_hosts are trusted. The fingerprint of a refused key is kept
        // for the message below.
        client.HostKeyReceived += (_, e) => { e.CanTrust = KnownHost(profile.Host, profile.Port, e.HostKey); if (!e.CanTrust) refused = e.FingerPrintSHA256; };
        // The filter passes only host-key refusals; other connection failures propagate unchanged.
        try { client.Connect(); }
        catch (SshConnectionException) when (refused is not null)
        {
            client.Dispose();
            throw new InvalidOperationException($"The host key of {profile.Host}:{profile.Port} (SHA256:{refused}) is not in {KnownHostsFile}. Connect once with ssh and check the fingerprint, or add the key with ssh-keyscan.");
        }
        return client;
    }

    static string KnownHostsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");

    /// <summary>Whether ~/.ssh/known_hosts lists this key for the host, by name or hashed (OpenSSH's [host]:port form off port 22).</summary>
    static bool KnownHost(string host, int port, byte[] key)
    {
        // OpenSSH writes hosts in lower case, and writes any port other than 22 as "[host]:port".
        var name = port == 22 ? host.ToLowerInvariant() : $"[{host.ToLowerInvariant()}]:{port}";
        // Only the key bytes are compared; the key-type field is ignored.
        var encoded = Convert.ToBase64String(key);
        // Fields are host patterns, key type and base64 key. Patterns are compared literally. A
        // hashed entry "|1|salt|hash" splits into "", "1", salt, hash, and matches when HMAC-SHA1
        // of the name, keyed with the salt, equals the hash.
        return File.Exists(KnownHostsFile) && File.ReadLines(KnownHostsFile).Select(x => x.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)).Any(x =>
            x.Length >= 3 && x[2] == encoded && x[0].Split(',').Any(pattern => pattern == name || pattern.Split('|') is ["", "1", var salt, var hash]
                && Convert.ToBase64String(HMACSHA1.HashData(Convert.FromBase64String(salt), Encoding.UTF8.GetBytes(name))) == hash));
    }

    async Task<string> ConnectorAsync(PublishingProfile profile, HttpMethod method, string action, HttpContent? content, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(profile.Host, UriKind.Absolute, out var site)) throw new InvalidDataException("The WordPress site URL must be an absolute URL.");
        DataSourceClient.ValidatePublicUri(site);
        using var request = new HttpRequestMessage(method, new Uri(site, ConnectorRoute + action)) { Content = content };
        // Credentials go with every call, the status probe included.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.UserName + ":" + Secret(profile))));
        using var response = await Http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Only the first 300 characters of an error body are kept in the message.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"The WordPress Connector answered HTTP {(int)response.StatusCode}: {body[..Math.Min(300, body.Length)]}");
        return body;
    }

    static void CreateRemoteFolder(SftpClient client, string folder)
    {
        // Recursion creates missing ancestors from the top down and stops at the first folder that
        // exists. "/srv/site/css" may create "/srv", then "/srv/site", then css.
        if (folder is "" or "/" || client.Exists(folder)) return;
        if (folder.LastIndexOf('/') is > 0 and var parent) CreateRemoteFolder(client, folder[..parent]);
        client.CreateDirectory(folder);
    }

    static void Copy(string source, string target)
    {
        // Targets are always resolved inside a root folder, so they always have a parent
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }
}
