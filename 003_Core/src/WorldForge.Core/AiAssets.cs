/*
 * Defines the contracts for storing secrets by key and for pluggable AI asset generators. Each
 * generator has a configuration check that reports a reason, and an asynchronous generation call
 * that reports integer progress and can be cancelled.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renci.SshNet;

namespace WorldForge.Core;

public interface ICredentialStore
{
    void Set(string key, string secret);
    string? Get(string key);
    void Delete(string key);
}

public interface IAiAssetProvider
{
    string Id { get; }
    string DisplayName { get; }
    IReadOnlyCollection<string> Capabilities { get; }
    bool IsConfigured(AiProviderConfiguration configuration, ICredentialStore credentials, out string reason);
    Task<AiGenerationResult> GenerateAsync(AiGenerationRequest request, AiProviderConfiguration configuration, ICredentialStore credentials, IProgress<int> progress, CancellationToken cancellationToken);
}
