// Stand-in for the Meziantou.Framework.Win32.CredentialManager package on machines without the Windows Credential Manager.
// It holds only the members WorldForge.Core.WindowsCredentialStore calls and keeps the secrets in a JSON file in the
// user's profile that only its owner can read.
using System.Text.Json;

namespace Meziantou.Framework.Win32;

public enum CredentialPersistence { Session = 1, LocalMachine, Enterprise }

public sealed class Credential(string applicationName, string userName, string password)
{
    public string ApplicationName { get; } = applicationName;
    public string UserName { get; } = userName;
    public string Password { get; } = password;
}

public static class CredentialManager
{
    static readonly string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "credential-manager", "credentials.json");
    static readonly Lock Gate = new();

    /// <summary>
    /// The persistence argument is ignored in this stub, which writes every secret to its JSON
    /// file; the real package passes it to the Windows Credential Manager.
    /// </summary>
    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
    {
        lock (Gate)
        {
            var entries = Load();
            entries[applicationName] = [userName, secret];
            Save(entries);
        }
    }

    public static Credential? ReadCredential(string applicationName)
    {
        lock (Gate) return Load().TryGetValue(applicationName, out var entry) ? new(applicationName, entry[0], entry[1]) : null;
    }

    public static bool TryDeleteCredential(string applicationName)
    {
        lock (Gate)
        {
            var entries = Load();
            if (!entries.Remove(applicationName)) return false;
            Save(entries);
            return true;
        }
    }

    static Dictionary<string, string[]> Load() =>
        File.Exists(StoreFile) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(StoreFile)) ?? [] : [];

    static void Save(Dictionary<string, string[]> entries)
    {
        var folder = Path.GetDirectoryName(StoreFile)!;
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
        else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var temp = StoreFile + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options)) JsonSerializer.Serialize(stream, entries);
        File.Move(temp, StoreFile, true);
    }
}
