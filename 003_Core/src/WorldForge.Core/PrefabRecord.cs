/*
 * A named, categorised prefab that owns one root EntityDocument, created empty for each new
 * record.
 */
namespace WorldForge.Core;

public sealed class PrefabRecord
{
    public string Id { get; set; } = Ids.New("prefab");
    public string Name { get; set; } = "Prefab";
    public string Category { get; set; } = "General";
    public EntityDocument Root { get; set; } = new();
}
