/*
 * Exercises the asset pipeline. AssetImporter copies a file into a project, counts its polygons
 * and sets licence and trust, and it refuses scripted SVGs and unknown file types. AssetOptimizer
 * builds a smaller WebP variant of an image and reports Supported false for a model. AssetLibrary
 * finds where a project uses an asset, filters assets and copies one to a global folder. Each test
 * works inside its own TempFolder, whose indexer yields paths beneath it.
 */
using System.Text.Json.Nodes;
using SkiaSharp;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class AssetTests
{
    /// <summary>
    /// The first primitive has no indices, so its POSITION accessor count of 6 gives 6/3 = 2
    /// triangles. The second uses index accessor 1, whose count of 9 gives 3 triangles. Together
    /// that makes the 5 polygons asserted for the glTF.
    /// </summary>
    const string Gltf = """{"asset":{"version":"2.0"},"accessors":[{"count":6},{"count":9}],"meshes":[{"primitives":[{"attributes":{"POSITION":0}},{"attributes":{"POSITION":0},"indices":1}]}],"animations":[{"name":"Spin"}]}""";

    [Fact]
    public async Task ImportCopiesModelsAndCountsTheirPolygons()
    {
        using var temp = new TempFolder();
        // Counting 3 polygons from these two faces means the four-corner face counts as two
        // triangles and the three-corner face as one.
        File.WriteAllText(temp["cube.obj"], "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\nf 1 2 3\n");
        File.WriteAllText(temp["model.gltf"], Gltf);
        var importer = new AssetImporter();
        var obj = await importer.ImportAsync(temp["project"], temp["cube.obj"], "CC-BY", "Maker");
        Assert.Equal(3, obj.PolygonCount);
        Assert.Equal(("CC-BY", "Maker", TrustLevel.ReviewRequired), (obj.Licence, obj.Attribution, obj.Trust));
        // The imported copy lands under assets/models/ inside the project folder, and RelativePath
        // is relative to that folder.
        Assert.StartsWith("assets/models/", obj.RelativePath);
        Assert.True(File.Exists(Path.Combine(temp["project"], obj.RelativePath)));
        var gltf = await importer.ImportAsync(temp["project"], temp["model.gltf"]);
        // Imported with no licence or attribution, the glTF is Trusted, while the OBJ imported
        // with both is ReviewRequired.
        Assert.Equal((5, TrustLevel.Trusted), (gltf.PolygonCount, gltf.Trust));
        Assert.Equal(["Spin"], gltf.AnimationClips);
    }

    [Fact]
    public async Task ImportRefusesScriptedSvgAndUnknownTypes()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp["bad.svg"], "<svg><script>alert(1)</script></svg>");
        // The spaces around '=' make sure the event-handler check catches more than the exact text
        // onclick=.
        File.WriteAllText(temp["click.svg"], "<svg><rect onclick = \"alert(1)\"/></svg>");
        File.WriteAllText(temp["tool.exe"], "MZ");
        await Assert.ThrowsAsync<InvalidDataException>(() => new AssetImporter().ImportAsync(temp["project"], temp["bad.svg"]));
        await Assert.ThrowsAsync<InvalidDataException>(() => new AssetImporter().ImportAsync(temp["project"], temp["click.svg"]));
        await Assert.ThrowsAsync<InvalidDataException>(() => new AssetImporter().ImportAsync(temp["project"], temp["tool.exe"]));
    }

    [Fact]
    public async Task MobileVariantIsASmallerWebp()
    {
        using var temp = new TempFolder();
        using (var bitmap = new SKBitmap(600, 300))
        {
            // The fixed seed makes the noise the same on every run. Random red values keep the PNG
            // from compressing well, so the WebP variant can come out smaller.
            var random = new Random(7);
            for (var x = 0; x < 600; x++) for (var y = 0; y < 300; y++) bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)y, (byte)x));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(temp["photo.png"], data.ToArray());
        }
        var asset = await new AssetImporter().ImportAsync(temp.Path, temp["photo.png"]);
        // A 600 × 300 image capped at 256 keeps its aspect ratio: 300 × 256 / 600 = 128, giving
        // 256 × 128.
        var result = await AssetOptimizer.GenerateMobileVariantAsync(temp.Path, asset, maxDimension: 256);
        Assert.True(result.Supported);
        Assert.Equal((256, 128, "image/webp"), (result.Variant!.Width, result.Variant.Height, result.Variant.MediaType));
        // In a WebP file the RIFF header holds "WEBP" at bytes 8 to 11.
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(temp.Path, result.Variant.RelativePath)), 8, 4));
        Assert.Equal(result.OriginalBytes - result.VariantBytes, result.SavedBytes);
        Assert.True(result.Ratio is > 0 and < 1);
        // The variant is added to the asset's own Variants list as the very object returned in the
        // result.
        Assert.Same(result.Variant, Assert.Single(asset.Variants));

        File.WriteAllText(temp["clip.obj"], "f 1 2 3\n");
        var model = await new AssetImporter().ImportAsync(temp.Path, temp["clip.obj"]);
        // A model has no mobile variant, so the result reports Supported false rather than
        // throwing.
        Assert.False((await AssetOptimizer.GenerateMobileVariantAsync(temp.Path, model)).Supported);
    }

    [Fact]
    public async Task LibraryFindsUsagesFiltersAndCopiesToTheGlobalLibrary()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp["crate.obj"], "f 1 2 3\n");
        var project = ProjectTemplates.Create("Library", "Business landing world");
        var asset = await new AssetImporter().ImportAsync(temp.Path, temp["crate.obj"]);
        asset.Tags.Add("props");
        project.Assets.Add(asset);
        // No entity refers to the asset yet, so it can be removed.
        Assert.True(AssetLibrary.CanRemove(project, asset.Id, out _));

        project.Worlds[0].Entities.Add(SceneCommands.CreateFromAsset(asset, new Vector3Data(1, 0, 1)));
        Assert.False(AssetLibrary.CanRemove(project, asset.Id, out var usages));
        // The usage names the world, the entity and Mesh, and the entity takes its name "crate"
        // from the imported file.
        Assert.Equal(new AssetUsage("Welcome World", "crate", "Mesh"), Assert.Single(usages));

        // Filter text "PROPS" finds the tag "props", so matching ignores case.
        Assert.Single(AssetLibrary.Filter(project.Assets, "PROPS"));
        // With no text and favouritesOnly set, nothing is returned, because this asset was never
        // marked as a favourite.
        Assert.Empty(AssetLibrary.Filter(project.Assets, null, favouritesOnly: true));

        // The global copy keeps the file's content and gets a metadata file beside it, named with
        // the suffix .worldforge-asset.json.
        var copy = await AssetLibrary.AddToGlobalLibraryAsync(temp.Path, asset, temp["global"]);
        Assert.Equal("f 1 2 3\n", File.ReadAllText(copy));
        Assert.True(File.Exists(copy + ".worldforge-asset.json"));
    }
}
