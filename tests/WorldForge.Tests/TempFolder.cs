/*
 * Gives each test a unique temporary folder, maps relative paths into it, and deletes it on
 * dispose, ignoring IO errors.
 */
namespace WorldForge.Tests;

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("worldforge-test-").FullName;
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
