/*
 * Checks SceneCommands on image entities (create from asset, duplicate, group, ungroup) and
 * NavMeshBaker grid results with and without an obstacle and under a cell limit.
 */
using System.Text.Json.Nodes;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class SceneTests
{
    [Fact]
    public void CommandsPlaceDuplicateGroupAndUngroup()
    {
        var world = ProjectTemplates.CreateWorld("Scene");
        var image = SceneCommands.CreateFromAsset(new AssetRecord { Id = "asset_a", RelativePath = "assets/images/a.png", MediaType = "image/png", Dimensions = new(400, 200) }, new Vector3Data(1, 2, 3));
        // The 400x200 asset gives an Image component 4 wide; an HDR media type is refused.
        Assert.Equal(("Image", 4.0), (image.Components[0].Type, image.Components[0].Properties["width"]!.GetValue<double>()));
        Assert.Throws<InvalidOperationException>(() => SceneCommands.CreateFromAsset(new AssetRecord { RelativePath = "a.hdr", MediaType = "image/vnd.radiance" }, new Vector3Data()));

        var copy = SceneCommands.Duplicate(image);
        Assert.NotEqual(image.Id, copy.Id);
        Assert.NotEqual(image.Components[0].Id, copy.Components[0].Id);
        // The copy is moved one unit on X (1 to 2) and gets fresh entity and component ids, while
        // the original stays put.
        Assert.Equal(2, copy.Transform.Position.X);
        Assert.Equal(1, image.Transform.Position.X);

        world.Entities.AddRange([image, copy]);
        var group = SceneCommands.Group(world, [image, copy]);
        Assert.All(new[] { image, copy }, e => Assert.Equal(group.Id, e.ParentId));
        // Grouping a single entity throws; ungrouping returns the count of two children.
        Assert.Throws<ArgumentException>(() => SceneCommands.Group(world, [image]));
        Assert.Equal(2, SceneCommands.Ungroup(world, group));
    }

    [Fact]
    public void NavMeshBakesAroundAnObstacleAndHonoursItsCellLimit()
    {
        var world = ProjectTemplates.CreateWorld("Nav");
        var surface = new EntityDocument { Components = [ComponentTypes.Create(ComponentTypes.NavMeshSurface)] };
        var properties = surface.Components[0].Properties;
        properties["width"] = 10.0; properties["depth"] = 10.0; properties["cellSize"] = 1.0; properties["agentRadius"] = 0.0;
        var open = NavMeshBaker.Bake(world, surface, properties);
        // A 10x10 surface with cell size 1 gives 100 cells, an 11x11 = 121 vertex grid and two
        // triangles per cell, 200.
        Assert.Equal((100, 0, 121, 200), (open.WalkableCells, open.BlockedCells, open.Vertices, open.Triangles));

        world.Entities.Add(new EntityDocument { Components = [ComponentTypes.Create(ComponentTypes.NavigationObstacle)], Transform = new() { Scale = new(2, 1, 2) } });
        var blocked = NavMeshBaker.Bake(world, surface, properties);
        Assert.Equal(100, blocked.WalkableCells + blocked.BlockedCells);
        Assert.True(blocked.BlockedCells > 0);
        Assert.NotEqual(open.SourceHash, blocked.SourceHash);
        Assert.Equal(blocked.Triangles, properties["triangles"]!.AsArray().Count);

        properties["cellSize"] = 0.1; properties["maxCells"] = 100;
        // Cell size 0.1 needs 100x100 = 10,000 cells, far above maxCells 100, so baking throws.
        Assert.Throws<InvalidOperationException>(() => NavMeshBaker.Bake(world, surface, properties));
    }
}
