/*
 * Makes unique ids and holds the JSON settings used to save and load a whole project.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorldForge.Core;

public static class Ids
{
    public static string New(string prefix) => $"{prefix}_{Guid.NewGuid():N}";
}

public static class ProjectJson
{
    /// <summary>
    /// Written JSON is indented and camelCase, leaves nulls out and writes enums as camelCase
    /// names. Reading ignores property-name case, so "ProviderId" and "providerId" both bind.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static string Serialize(WorldForgeProject project) => JsonSerializer.Serialize(project, Options);

    /// <summary>
    /// JSON that is just null yields no project and raises InvalidDataException, while malformed
    /// JSON fails earlier, inside the serializer.
    /// </summary>
    public static WorldForgeProject Deserialize(string json) => JsonSerializer.Deserialize<WorldForgeProject>(json, Options)
        ?? throw new InvalidDataException("Project JSON did not contain a WorldForge project.");
}
