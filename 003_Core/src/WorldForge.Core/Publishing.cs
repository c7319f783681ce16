/*
 * Settings for one publish target: by default a local destination folder, plus host, port 22 (the
 * usual SSH port), user, credential key and remote root, with remote backup switched on.
 */
namespace WorldForge.Core;

public sealed class PublishingProfile
{
    public string Id { get; set; } = Ids.New("publish");
    public string Name { get; set; } = "Local Preview";
    public PublishKind Kind { get; set; }
    public string Destination { get; set; } = "exports/site";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string UserName { get; set; } = "";
    public string CredentialKey { get; set; } = "";
    public string RemoteRoot { get; set; } = "";
    public bool BackupRemote { get; set; } = true;
}
