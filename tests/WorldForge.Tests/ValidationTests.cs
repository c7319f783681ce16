/*
 * Breaks template projects in targeted ways and checks the issue codes ProjectValidator reports,
 * read through Codes. Superset assertions let other issues appear alongside the ones under test.
 */
using System.Text.Json.Nodes;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class ValidationTests
{
    /// <summary>
    /// The data-source test passes a real folder as root so that missing files can be checked.
    /// </summary>
    static IEnumerable<string> Codes(WorldForgeProject project, string? root = null) => new ProjectValidator().Validate(project, root).Select(x => x.Code);

    [Fact]
    public void ReferenceRulesFindBrokenPortalsParentsAndAssets()
    {
        var project = ProjectTemplates.Create("Broken", "Connected multi-world site");
        var world = project.Worlds[0];
        // Points the first portal at a world id that does not exist.
        world.Entities.First(e => e.Components.Any(c => c.Type == "Portal")).Components.First(c => c.Type == "Portal").Properties["destinationWorldId"] = "world_missing";
        world.Entities[0].ParentId = "entity_missing";
        world.Entities[1].Components.Add(new SceneComponent { Type = "Image", Properties = new JsonObject { ["assetId"] = "asset_missing" } });
        project.InitialWorldId = "world_gone";
        Assert.Superset(new HashSet<string> { "BROKEN_PORTAL", "BROKEN_PARENT", "BROKEN_ASSET", "INITIAL_WORLD" }, Codes(project).ToHashSet());
    }

    [Fact]
    public void ParentCycleAndPhysicsRulesAreErrors()
    {
        var project = ProjectTemplates.Create("Physics", "Business landing world");
        var entities = project.Worlds[0].Entities;
        // Two entities parented to each other form a two-node cycle, and the RigidBody goes on an
        // entity expected to have no collider.
        entities[0].ParentId = entities[1].Id;
        entities[1].ParentId = entities[0].Id;
        entities[2].Components.Add(ComponentTypes.Create(ComponentTypes.RigidBody));
        Assert.Superset(new HashSet<string> { "PARENT_CYCLE", "PHYSICS_COLLIDER" }, Codes(project).ToHashSet());
    }

    [Fact]
    public void QuestItemConditionsNeedAnItem()
    {
        var project = ProjectTemplates.Create("Quest", "Branching quest adventure");
        var edge = project.QuestGraphs[0].Nodes.SelectMany(n => n.Transitions).First();
        Assert.DoesNotContain("QUEST_EDGE_ITEM", Codes(project));
        // The template's first transition raises no QUEST_EDGE_ITEM, but LacksItem with an empty
        // key must.
        edge.Condition = QuestConditionKind.LacksItem;
        edge.ConditionKey = "";
        Assert.Contains("QUEST_EDGE_ITEM", Codes(project));

        // S reaches B directly and through A, so B has two incoming transitions and must not be
        // reported as unreachable.
        QuestNode start = new() { Id = "S" }, x = new() { Id = "X" }, a = new() { Id = "A" }, b = new() { Id = "B", Kind = QuestNodeKind.Complete };
        start.Transitions.AddRange([new() { TargetNodeId = "x" }, new() { TargetNodeId = "A" }, new() { TargetNodeId = "B" }]);
        a.Transitions.Add(new() { TargetNodeId = "B" });
        project.QuestGraphs.Add(new QuestGraph { Name = "Diamond", StartNodeId = "S", Nodes = [start, x, a, b] });
        Assert.DoesNotContain("QUEST_NODE_UNREACHABLE", Codes(project));
    }

    [Fact]
    public void DataSourcesNeedSafePathsHttpsAndExistingFiles()
    {
        using var temp = new TempFolder();
        var project = ProjectTemplates.Create("Data", "Business landing world");
        // Three broken sources: a path escaping with ../, plain http to a public host, and a file
        // absent from the temp folder.
        project.DataSources.Add(new DataSourceDefinition { Kind = DataSourceKind.StaticJson, StaticJsonRelativePath = "../secret.json" });
        project.DataSources.Add(new DataSourceDefinition { Kind = DataSourceKind.RestJson, Endpoint = "http://example.com/feed" });
        project.DataSources.Add(new DataSourceDefinition { Kind = DataSourceKind.StaticJson, StaticJsonRelativePath = "data/missing.json" });
        Assert.Superset(new HashSet<string> { "DATA_PATH", "DATA_ENDPOINT", "DATA_FILE_MISSING" }, Codes(project, temp.Path).ToHashSet());
        var local = ProjectTemplates.Create("Local", "Business landing world");
        // An ftp scheme is reported even on loopback.
        local.DataSources.Add(new DataSourceDefinition { Kind = DataSourceKind.RestJson, Endpoint = "ftp://127.0.0.1/feed" });
        Assert.Contains("DATA_ENDPOINT", Codes(local));
    }
}
