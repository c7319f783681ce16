/*
 * Checks AiJobManager's life cycle for a generation job run by ProceduralGeometryProvider. The job
 * moves to approval and is then accepted, a cancelled job can be retried, and a blank prompt
 * fails. Every test polls the record that Start hands back, so it depends on the manager updating
 * that same object as the job moves on.
 */
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class AiJobTests
{
    /// <summary>
    /// Stores nothing and answers null for every key, so the jobs run with no secret available.
    /// </summary>
    sealed class NoCredentials : ICredentialStore
    {
        public void Set(string key, string secret) { }
        public string? Get(string key) => null;
        public void Delete(string key) { }
    }

    /// <summary>
    /// Polls every 25 ms, at most 200 times (about 5 s), while the state is Queued or Running.
    /// After that it gives back the record in whatever state it then holds, so a job that hangs
    /// shows up as a failed state assertion rather than as a hang.
    /// </summary>
    static async Task<AiGenerationRecord> Settled(AiJobManager manager, AiGenerationRecord record)
    {
        for (var i = 0; i < 200 && record.State is AiJobState.Queued or AiJobState.Running; i++) await Task.Delay(25);
        return record;
    }

    [Fact]
    public async Task ProceduralJobAwaitsApprovalThenIsAccepted()
    {
        using var temp = new TempFolder();
        // German formatting uses a comma as the decimal separator, so the DoesNotContain check
        // below shows that the model file's numbers are written without regard to the current
        // culture.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        var manager = new AiJobManager();
        var record = manager.Start(new ProceduralGeometryProvider(), new AiGenerationRequest { Prompt = "A red kiosk", ProjectRoot = temp.Path }, new(), new NoCredentials());
        Assert.Equal(AiJobState.AwaitingApproval, (await Settled(manager, record)).State);
        Assert.True(File.Exists(record.OutputAssetId));
        Assert.DoesNotContain(",", File.ReadAllText(record.OutputAssetId));
        var again = await Settled(manager, manager.Start(new ProceduralGeometryProvider(), new AiGenerationRequest { Prompt = "A red kiosk", ProjectRoot = temp.Path }, new(), new NoCredentials()));
        // A second job with the same prompt must write to a new path, so it doesn't overwrite the
        // first result.
        Assert.NotEqual(record.OutputAssetId, again.OutputAssetId);
        Assert.Equal(3 * 6 * 2, (await ModelInspector.InspectAsync(record.OutputAssetId)).PolygonCount);
        // 64 characters is a SHA-256 digest in hex: 32 bytes at two digits each.
        Assert.Equal(64, record.OutputSha256.Length);
        Assert.True(manager.Accept(record.Id));
        Assert.Equal(AiJobState.Accepted, record.State);
        // Once a job is accepted, Reject refuses to change that decision.
        Assert.False(manager.Reject(record.Id));
    }

    [Fact]
    public async Task CancelledJobEndsCancelledAndCanBeRetried()
    {
        using var temp = new TempFolder();
        var manager = new AiJobManager();
        var record = manager.Start(new ProceduralGeometryProvider(), new AiGenerationRequest { Prompt = "portal", ProjectRoot = temp.Path }, new(), new NoCredentials());
        // Cancel is called straight after Start, before the job can settle. The cancelled record
        // can't be accepted, but Retry returns a new record that runs through to approval.
        Assert.True(manager.Cancel(record.Id));
        Assert.Equal(AiJobState.Cancelled, (await Settled(manager, record)).State);
        Assert.False(manager.Accept(record.Id));
        var retry = manager.Retry(record.Id);
        Assert.NotNull(retry);
        Assert.Equal(AiJobState.AwaitingApproval, (await Settled(manager, retry)).State);
    }

    [Fact]
    public async Task EmptyPromptFails()
    {
        var manager = new AiJobManager();
        // A prompt made only of whitespace counts as missing, and no ProjectRoot is given.
        var record = manager.Start(new ProceduralGeometryProvider(), new AiGenerationRequest { Prompt = " " }, new(), new NoCredentials());
        Assert.Equal(AiJobState.Failed, (await Settled(manager, record)).State);
        Assert.Equal("Prompt is required.", record.Error);
    }
}
