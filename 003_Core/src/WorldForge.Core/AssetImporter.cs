/*
 * Copies an allowed media file into a project folder chosen by its extension and returns an
 * AssetRecord describing the copy. SVG files are scanned for script content before anything is
 * written. The copy is named with the first 12 hex characters of its SHA-256 plus a sanitised file
 * name. After copying, ModelInspector reads the copy to fill in polygon count and animation clip
 * names. ModelInspector parses .gltf JSON directly, pulls the JSON chunk out of .glb files and
 * counts face lines in .obj files; any failure gives a zero count and no clips.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WorldForge.Core;

public sealed class AssetImporter
{
    /// <summary>
    /// Keys match case-insensitively, so ".PNG" finds the ".png" entry; each value gives the
    /// project subfolder and the media type recorded on the asset.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string folder,string mime)> Allowed = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        [".glb"]=("assets/models","model/gltf-binary"),[".gltf"]=("assets/models","model/gltf+json"),[".obj"]=("assets/models","model/obj"),[".fbx"]=("assets/models","model/fbx"),
        [".png"]=("assets/images","image/png"),[".jpg"]=("assets/images","image/jpeg"),[".jpeg"]=("assets/images","image/jpeg"),[".webp"]=("assets/images","image/webp"),[".svg"]=("assets/images","image/svg+xml"),[".hdr"]=("assets/textures","image/vnd.radiance"),
        [".mp3"]=("assets/audio","audio/mpeg"),[".wav"]=("assets/audio","audio/wav"),[".ogg"]=("assets/audio","audio/ogg"),[".mp4"]=("assets/video","video/mp4"),[".webm"]=("assets/video","video/webm"),
    };

    public async Task<AssetRecord> ImportAsync(string projectRoot, string sourceFile, string? licence = null, string? attribution = null, CancellationToken cancellationToken = default)
    {
        sourceFile = Path.GetFullPath(sourceFile);
        if (!File.Exists(sourceFile)) throw new FileNotFoundException("Asset was not found.", sourceFile);
        string extension = Path.GetExtension(sourceFile);
        if (!Allowed.TryGetValue(extension, out var type)) throw new InvalidDataException($"{extension} is not an allowed WorldForge asset type.");
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase)) await ValidateSvgAsync(sourceFile, cancellationToken);
        FileInfo info = new(sourceFile);
        // The limit is 2 × 1024³ = 2,147,483,648 bytes; an SVG has already been scanned by the
        // time this check runs.
        if (info.Length > 2L * 1024 * 1024 * 1024) throw new InvalidDataException("A single imported asset may not exceed 2 GB.");
        string hash = await Hashing.Sha256Async(sourceFile, cancellationToken);
        string safe = SafePaths.SanitizeFileName(Path.GetFileNameWithoutExtension(sourceFile)) + extension.ToLowerInvariant();
        // The hash prefix makes the path depend on content, so re-importing the same file with the
        // same name yields the same relative path.
        string relative = $"{type.folder}/{hash[..12]}-{safe}".Replace('\\', '/');
        string target = SafePaths.ResolveWithin(projectRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing target is kept rather than overwritten, which makes a repeat import of
        // identical content a no-op copy.
        if (!File.Exists(target)) File.Copy(sourceFile, target);
        // Runs on the copied file; for image, audio and video types it returns a zero count and an
        // empty clip list.
        ModelInspection model = await ModelInspector.InspectAsync(target, cancellationToken);
        return new AssetRecord
        {
            Name=Path.GetFileNameWithoutExtension(sourceFile), RelativePath=relative, MediaType=type.mime, Sha256=hash, ByteLength=info.Length,
            PolygonCount=model.PolygonCount, AnimationClips=model.AnimationClips, Licence=licence ?? "User supplied", Attribution=attribution ?? "",
            Trust=extension is ".gltf" or ".svg" ? TrustLevel.Trusted : TrustLevel.ReviewRequired,
        };
    }

    static async Task ValidateSvgAsync(string file, CancellationToken cancellationToken)
    {
        // Lower-casing makes all three checks case-insensitive; the pattern catches attributes
        // such as " onload=" preceded by whitespace.
        string text = (await File.ReadAllTextAsync(file, cancellationToken)).ToLowerInvariant();
        if (text.Contains("<script") || text.Contains("javascript:") || Regex.IsMatch(text, @"\son[a-z]+\s*="))
            throw new InvalidDataException("SVG contains active scripting or event handlers and was rejected.");
    }
}

public static class ModelInspector
{
    public static async Task<ModelInspection> InspectAsync(string file, CancellationToken cancellationToken=default)
    {
        string extension=Path.GetExtension(file).ToLowerInvariant();
        try
        {
        if(extension==".gltf") return InspectGltf(await File.ReadAllTextAsync(file,cancellationToken));
        if(extension==".glb")
        {
            byte[] all=await File.ReadAllBytesAsync(file,cancellationToken);
            // A GLB file has a 12-byte header followed by the first chunk header: its length is at
            // offset 12, its type at 16, and its data starts at 20.
            if(all.Length<20 || Encoding.ASCII.GetString(all,0,4)!="glTF") return new(0,new());
            int length=BinaryPrimitives.ReadInt32LittleEndian(all.AsSpan(12,4));
            // The chunk must be non-empty and fit in the file, so a length of 100 needs at least
            // 120 bytes.
            if(length<=0 || 20+length>all.Length) return new(0,new());
            // Trailing padding and whitespace after the JSON are stripped before parsing.
            return InspectGltf(Encoding.UTF8.GetString(all,20,length).TrimEnd('\0',' ','\n','\r'));
        }
        if(extension==".obj")
        {
            // Each face line counts as a fan of (vertices − 2) triangles, with a minimum of 1; the
            // "f" token is included in the split, hence −3. For example, "f 1 2 3 4" gives 5
            // tokens, which counts as 2 triangles.
            int triangles=0; foreach(string line in File.ReadLines(file)) if(line.StartsWith("f ",StringComparison.Ordinal)) triangles += Math.Max(1, line.Split(' ',StringSplitOptions.RemoveEmptyEntries).Length-3);
            return new(triangles,new());
        }
        }
        catch { }
        return new(0,new());
    }

    static ModelInspection InspectGltf(string json)
    {
        using JsonDocument doc=JsonDocument.Parse(json);
        var root=doc.RootElement;
        // A clip without a string name is labelled by its 1-based position, e.g. "Animation 2".
        var clips=root.TryGetProperty("animations",out var a)?a.EnumerateArray().Select((x,i)=>x.TryGetProperty("name",out var n)?n.GetString() ?? $"Animation {i+1}":$"Animation {i+1}").ToList():new List<string>();
        int count=0;
        if(root.TryGetProperty("meshes",out var meshes)) foreach(var mesh in meshes.EnumerateArray()) foreach(var prim in mesh.GetProperty("primitives").EnumerateArray())
        {
            // Uses the indices accessor if present, otherwise the POSITION accessor, and divides
            // its count by 3. An accessor count of 36 therefore adds 12; an index outside the
            // accessors array adds nothing.
            if((prim.TryGetProperty("indices",out var accessor) || prim.TryGetProperty("attributes",out var attr) && attr.TryGetProperty("POSITION",out accessor)) && root.TryGetProperty("accessors",out var acc) && accessor.GetInt32()<acc.GetArrayLength()) count+=acc[accessor.GetInt32()].GetProperty("count").GetInt32()/3;
        }
        return new(count,clips);
    }
}
