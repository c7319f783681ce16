/*
 * Holds the data model of a WorldForge project as a tree of plain mutable objects. A project owns
 * its settings, SEO and PWA options and lists of worlds and other records; each world owns an
 * environment, camera bookmarks and entities, and each entity owns a transform, components and
 * behaviors. Components and actions have a type string and a free-form JsonObject, and
 * ComponentTypes.Create fills that object with defaults for some component types. Links such as
 * InitialWorldId and ParentId are plain strings, and nothing here checks that they match an
 * existing Id.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

/// <summary>
/// Root object of a project. Every list starts empty and every nested settings object is created,
/// so a newly constructed project never has null members.
/// </summary>
public sealed class WorldForgeProject
{
    /// <summary>
    /// Takes the current schema constant when the project is constructed. Any value assigned later
    /// replaces it.
    /// </summary>
    public int SchemaVersion { get; set; } = WorldForgeVersion.ProjectSchema;
    public string Id { get; set; } = Ids.New("project");
    public string Name { get; set; } = "My WorldForge Project";
    public string Description { get; set; } = "Interactive multi-world experience";
    /// <summary>
    /// CreatedUtc and ModifiedUtc each call UtcNow on their own, so a new project's two stamps can
    /// differ by a few ticks. Nothing in this class updates ModifiedUtc.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Empty by default and not tied to Worlds. A new project therefore names no initial world even
    /// after worlds are added, until this is set.
    /// </summary>
    public string InitialWorldId { get; set; } = "";
    public ProjectSettings Settings { get; set; } = new();
    public SeoSettings Seo { get; set; } = new();
    public PwaSettings Pwa { get; set; } = new();
    public List<WorldDocument> Worlds { get; set; } = [];
    public List<AssetRecord> Assets { get; set; } = [];
    public List<PrefabRecord> Prefabs { get; set; } = [];
    public List<ScriptRecord> Scripts { get; set; } = [];
    public List<UiDocument> UiDocuments { get; set; } = [];
    public List<QuestGraph> QuestGraphs { get; set; } = [];
    public List<DataSourceDefinition> DataSources { get; set; } = [];
    public List<SceneDataBinding> DataBindings { get; set; } = [];
    public List<PublishingProfile> PublishingProfiles { get; set; } = [];
    public List<AiGenerationRecord> AiGenerationRecords { get; set; } = [];
    public List<AttributionRecord> Attributions { get; set; } = [];
}

/// <summary>
/// Project-wide runtime and editor options. Every member has a default, so a missing setting never
/// has to be handled as null.
/// </summary>
public sealed class ProjectSettings
{
    /// <summary>
    /// No initializer here, so Controller and QualityProfile start at their enum's zero value, and
    /// the two bool flags below start false.
    /// </summary>
    public PlayerControllerType Controller { get; set; }
    public QualityProfile QualityProfile { get; set; }
    public bool PostProcessingEnabled { get; set; }
    public bool ReducedMotionDefault { get; set; }
    public bool InvertLook { get; set; }
    public int AutoQualityTargetFps { get; set; } = 55;
    public double BloomStrength { get; set; } = 0.65;
    public double BloomRadius { get; set; } = 0.25;
    public double BloomThreshold { get; set; } = 0.8;
    public double Exposure { get; set; } = 1.0;
    public string ToneMapping { get; set; } = "aces";
    public bool Shadows { get; set; } = true;
    public bool Autosave { get; set; } = true;
    public int AutosaveSeconds { get; set; } = 60;
    public double MovementSpeed { get; set; } = 5;
    public double RunMultiplier { get; set; } = 1.8;
    public double JumpStrength { get; set; } = 5;
    public double MouseSensitivity { get; set; } = 0.8;
    public bool GamepadEnabled { get; set; } = true;
    public bool TouchControls { get; set; } = true;
    public bool TapToMoveEnabled { get; set; } = true;
    public double PlayerRadius { get; set; } = 0.35;
    public double NavigationGridCellSize { get; set; } = 0.5;
    public int NavigationMaxSearchNodes { get; set; } = 8000;
    public bool CameraCollision { get; set; } = true;
    public int MobileTextureBudgetMb { get; set; } = 128;
    public int MobileTriangleBudget { get; set; } = 250_000;
    public string ThemeAccent { get; set; } = "#31D7E5";
    public string LoadingMessage { get; set; } = "Forging world...";
}

/// <summary>
/// Page metadata. The empty strings are the defaults for the optional fields. The same type is used
/// for the project and for each world (WorldDocument.Seo), so they are separate instances that can
/// differ.
/// </summary>
public sealed class SeoSettings
{
    public string Title { get; set; } = "WorldForge Experience";
    public string Description { get; set; } = "An interactive 3D experience.";
    public string CanonicalUrl { get; set; } = "";
    public string OpenGraphTitle { get; set; } = "";
    public string OpenGraphDescription { get; set; } = "";
    public string OpenGraphImageAssetId { get; set; } = "";
    public string TwitterCard { get; set; } = "summary_large_image";
    public string Robots { get; set; } = "index,follow";
    public string StructuredDataJson { get; set; } = "";
    public string AccessibleFallbackHtml { get; set; } = "Explore this interactive world using the navigation controls.";
}

/// <summary>
/// PWA options. Enabled defaults to false while OfflineShell defaults to true, so OfflineShell
/// keeps its value even while PWA output is off.
/// </summary>
public sealed class PwaSettings
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "WorldForge Experience";
    public string ShortName { get; set; } = "WorldForge";
    public string ThemeColor { get; set; } = "#07111F";
    public string BackgroundColor { get; set; } = "#07111F";
    public string IconAssetId { get; set; } = "";
    public bool OfflineShell { get; set; } = true;
}

/// <summary>
/// A world and its contents. Entities is a flat list; any hierarchy comes only from each entity's
/// ParentId string.
/// </summary>
public sealed class WorldDocument
{
    public string Id { get; set; } = Ids.New("world");
    public string Name { get; set; } = "World";
    public string Description { get; set; } = "";
    public WorldEnvironment Environment { get; set; } = new();
    public SeoSettings Seo { get; set; } = new();
    public List<CameraBookmark> CameraBookmarks { get; set; } = [];
    public List<EntityDocument> Entities { get; set; } = [];
}

/// <summary>
/// Saved camera pose. By default it sits at (7, 6, 9) looking at (0, 1, 0) with a 60-degree field
/// of view.
/// </summary>
public sealed class CameraBookmark
{
    public string Id { get; set; } = Ids.New("camera");
    public string Name { get; set; } = "Camera View";
    public Vector3Data Position { get; set; } = new(7, 6, 9);
    public Vector3Data Target { get; set; } = new(0, 1, 0);
    public double FieldOfView { get; set; } = 60;
    public bool Orthographic { get; set; }
    /// <summary>
    /// Any code that formats a bookmark as text, such as a list display or string interpolation,
    /// shows its Name instead of the type name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Per-world environment. Colours are hex strings, and TimeOfDay and Weather are free text with
/// "Day" and "Clear" as defaults.
/// </summary>
public sealed class WorldEnvironment
{
    public string BackgroundColor { get; set; } = "#07111F";
    public string FogColor { get; set; } = "#07111F";
    public double FogDensity { get; set; } = 0.006;
    public string SkyboxAssetId { get; set; } = "";
    public string EnvironmentMapAssetId { get; set; } = "";
    public double AmbientIntensity { get; set; } = 0.65;
    public string TimeOfDay { get; set; } = "Day";
    public string Weather { get; set; } = "Clear";
    public double Gravity { get; set; } = 9.81;
}

/// <summary>
/// Declared as a record, but equality and hashing are overridden to use identity. Two entities with
/// identical fields stay distinct in dictionaries, hash sets and List.Remove.
/// </summary>
public sealed record EntityDocument
{
    public string Id { get; set; } = Ids.New("entity");
    public string Name { get; set; } = "Entity";
    public string ParentId { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public Transform3 Transform { get; set; } = new();
    public List<SceneComponent> Components { get; set; } = [];
    public List<BehaviorDocument> Behaviors { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Compares references only, replacing the value equality a record would otherwise generate.
    /// Any copy, such as one from a with-expression, is unequal to its source.
    /// </summary>
    public bool Equals(EntityDocument? other) => ReferenceEquals(this, other);
    /// <summary>
    /// Uses the runtime's identity hash so that hashing matches the reference Equals above. A
    /// value-based hash would also break if fields changed while the entity sat in a set. A
    /// with-expression copy still shares the Components, Behaviors and Tags lists by reference.
    /// </summary>
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// Position and rotation start at zero and scale at one. Each transform gets its own vector
/// instances from these initializers.
/// </summary>
public sealed class Transform3
{
    public Vector3Data Position { get; set; } = new(0, 0, 0);
    public Vector3Data Rotation { get; set; } = new(0, 0, 0);
    public Vector3Data Scale { get; set; } = new(1, 1, 1);
}

/// <summary>
/// A mutable class, not a struct. Assigning one Vector3Data to two transforms shares it, and
/// changing X through one changes both.
/// </summary>
public sealed class Vector3Data
{
    /// <summary>
    /// Every argument is optional, so new() gives the origin (0, 0, 0).
    /// </summary>
    public Vector3Data(double x = 0, double y = 0, double z = 0)
    {
        X = x; Y = y; Z = z;
    }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>
/// One component on an entity. The Type string selects the meaning of Properties, whose keys and
/// values vary by type and are not checked here.
/// </summary>
public sealed class SceneComponent
{
    public string Id { get; set; } = Ids.New("component");
    public string Type { get; set; } = ComponentTypes.Mesh;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The collection expression creates an empty JsonObject. Create below replaces it with typed
    /// defaults.
    /// </summary>
    public JsonObject Properties { get; set; } = [];
}

/// <summary>
/// Names of the known component types, together with a factory that builds components with default
/// properties.
/// </summary>
public static class ComponentTypes
{
    public const string Mesh = "Mesh";
    public const string AnimatedModel = "AnimatedModel";
    public const string Material = "Material";
    public const string Light = "Light";
    public const string Terrain = "Terrain";
    public const string Water = "Water";
    public const string DataGlobe = "DataGlobe";
    public const string Underwater = "Underwater";
    public const string Multiplayer = "Multiplayer";
    public const string Road = "Road";
    public const string Vegetation = "Vegetation";
    public const string Particles = "Particles";
    public const string Audio = "Audio";
    public const string Video = "Video";
    public const string Image = "Image";
    public const string Text3D = "Text3D";
    public const string HtmlOverlay = "HtmlOverlay";
    public const string PlayerSpawn = "PlayerSpawn";
    public const string Npc = "Npc";
    public const string Navigation = "Navigation";
    public const string NavigationObstacle = "NavigationObstacle";
    public const string NavMeshSurface = "NavMeshSurface";
    public const string Collider = "Collider";
    public const string RigidBody = "RigidBody";
    public const string Projectile = "Projectile";
    public const string Trigger = "Trigger";
    public const string Interaction = "Interaction";
    public const string Portal = "Portal";
    public const string Door = "Door";
    public const string Pickup = "Pickup";
    public const string Inventory = "Inventory";
    public const string Quest = "Quest";
    public const string Minimap = "Minimap";
    public const string Waypoint = "Waypoint";
    public const string Camera = "Camera";
    public const string Cutscene = "Cutscene";
    public const string DayNight = "DayNight";
    public const string Weather = "Weather";
    public const string Animation = "Animation";
    public const string AnimationStateMachine = "AnimationStateMachine";
    public const string UiPrompt = "UiPrompt";

    /// <summary>
    /// Lists every constant above once, 41 entries in declaration order. Create does not consult
    /// it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Mesh, AnimatedModel, Material, Light, Terrain, Water, DataGlobe, Underwater, Multiplayer, Road, Vegetation, Particles, Audio, Video, Image, Text3D, HtmlOverlay,
        PlayerSpawn, Npc, Navigation, NavigationObstacle, NavMeshSurface, Collider, RigidBody, Projectile, Trigger, Interaction, Portal, Door,
        Pickup, Inventory, Quest, Minimap, Waypoint, Camera, Cutscene, DayNight, Weather, Animation, AnimationStateMachine, UiPrompt
    ];

    /// <summary>
    /// Builds a component with the given type and default properties. Any string is accepted, and a
    /// type without a case in the switch, such as Mesh or Light, gets an empty property object.
    /// Every call builds new JsonNode instances. A JsonNode may belong to only one parent, so
    /// sharing one node across components would throw when it is attached again.
    /// </summary>
    public static SceneComponent Create(string type)
    {
        var component = new SceneComponent { Type = type };
        // Some defaults refer to each other by name. In AnimationStateMachine, transitions use
        // state names ("Idle", "Move") rather than their ids, and flip on the "moving" parameter,
        // so setting moving=true moves Idle to Move. Collision masks of 65535 set the low 16 bits.
        // The Animation timeline moves position y from 0 at time 0 to 1 at time 1. Each call to
        // Create makes fresh calls to Ids.New for the states, transitions and globe layer. Quest
        // uses the Quest constant as its title.
        component.Properties = type switch
        {
            Collider => new() { ["shape"] = "box", ["sensor"] = false, ["friction"] = 0.7, ["restitution"] = 0.1, ["collisionLayer"] = 0, ["collisionMask"] = 65535 },
            RigidBody => new() { ["bodyType"] = "dynamic", ["mass"] = 1.0, ["gravityScale"] = 1.0, ["linearDamping"] = 0.05, ["angularDamping"] = 0.05, ["lockRotation"] = false },
            Projectile => new() { ["speed"] = 18.0, ["radius"] = 0.12, ["mass"] = 0.2, ["lifetimeSeconds"] = 5.0, ["color"] = "#FFB547", ["collisionLayer"] = 1, ["collisionMask"] = 65535 },
            Navigation => new() { ["mode"] = "waypoints", ["speed"] = 2.0, ["loop"] = true, ["arrivalDistance"] = 0.25, ["avoidObstacles"] = true, ["agentRadius"] = 0.35, ["gridCellSize"] = 0.5, ["maxSearchNodes"] = 6000 },
            NavigationObstacle => new() { ["enabled"] = true, ["padding"] = 0.1 },
            NavMeshSurface => new() { ["width"] = 30.0, ["depth"] = 30.0, ["cellSize"] = 0.75, ["agentRadius"] = 0.35, ["walkableY"] = 0.0, ["maxCells"] = 20000, ["showInEditor"] = true, ["vertices"] = new JsonArray(), ["triangles"] = new JsonArray(), ["sourceHash"] = "", ["bakedUtc"] = "" },
            Animation => new()
            {
                ["name"] = "Timeline", ["autoplay"] = true, ["loop"] = "repeat", ["timeScale"] = 1.0,
                ["keyframes"] = new JsonArray(new JsonObject { ["time"] = 0.0, ["position"] = new JsonObject { ["x"] = 0.0, ["y"] = 0.0, ["z"] = 0.0 } }, new JsonObject { ["time"] = 1.0, ["position"] = new JsonObject { ["x"] = 0.0, ["y"] = 1.0, ["z"] = 0.0 } })
            },
            AnimationStateMachine => new()
            {
                ["initialState"] = "Idle",
                ["parameters"] = new JsonObject { ["moving"] = false, ["speed"] = 0.0 },
                ["states"] = new JsonArray(
                    new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "Idle", ["clip"] = "Idle", ["speed"] = 1.0, ["loop"] = true, ["blendSeconds"] = 0.2 },
                    new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "Move", ["clip"] = "Walk", ["speed"] = 1.0, ["loop"] = true, ["blendSeconds"] = 0.2 }),
                ["transitions"] = new JsonArray(
                    new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "Idle", ["to"] = "Move", ["parameter"] = "moving", ["operator"] = "equals", ["value"] = true, ["exitTime"] = 0.0 },
                    new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "Move", ["to"] = "Idle", ["parameter"] = "moving", ["operator"] = "equals", ["value"] = false, ["exitTime"] = 0.0 })
            },
            Water => new() { ["mode"] = "advanced", ["width"] = 30.0, ["depth"] = 30.0, ["color"] = "#087FA8", ["opacity"] = 0.82, ["flowX"] = 1.0, ["flowY"] = 0.2, ["flowSpeed"] = 0.03, ["reflectivity"] = 0.18, ["scale"] = 2.0, ["textureSize"] = 512 },
            DataGlobe => new()
            {
                ["radius"] = 2.4,
                ["color"] = "#092C4C",
                ["atmosphereColor"] = "#25D9E7",
                ["rotationSpeed"] = 0.08,
                ["layers"] = new JsonArray(new JsonObject
                {
                    ["id"] = Ids.New("globe-layer"), ["name"] = "Locations", ["type"] = "points", ["enabled"] = true,
                    ["color"] = "#25D9E7", ["opacity"] = 1.0, ["size"] = 0.07, ["altitude"] = 0.02,
                    ["records"] = new JsonArray(new JsonObject { ["lat"] = -26.2041, ["lng"] = 28.0473, ["label"] = "Johannesburg", ["value"] = 1.0 })
                })
            },
            Underwater => new() { ["width"] = 60.0, ["depth"] = 60.0, ["waterLevel"] = 8.0, ["floorY"] = 0.02, ["deepColor"] = "#062D46", ["fogColor"] = "#0A5571", ["fogDensity"] = 0.035, ["causticsColor"] = "#75E8FF", ["causticsIntensity"] = 0.75, ["causticsScale"] = 4.0, ["causticsSpeed"] = 0.55 },
            Multiplayer => new() { ["enabled"] = false, ["endpoint"] = "ws://127.0.0.1:49124", ["roomId"] = "worldforge-demo", ["displayName"] = "Explorer", ["role"] = "member", ["chatEnabled"] = true, ["moderationEnabled"] = false, ["maxMessageLength"] = 500, ["reconnectSeconds"] = 5 },
            Pickup => new() { ["itemId"] = "item", ["itemName"] = "Item", ["quantity"] = 1, ["message"] = "Item collected" },
            Inventory => new() { ["capacity"] = 24, ["showHud"] = true },
            Quest => new() { ["questId"] = "quest", ["title"] = Quest, ["description"] = "Complete the objective", ["requiredItemId"] = "item", ["requiredQuantity"] = 1, ["autoStart"] = false },
            Minimap => new() { ["enabled"] = true, ["size"] = 180, ["range"] = 30, ["showPortals"] = true, ["showObjectives"] = true },
            _ => []
        };
        return component;
    }
}

/// <summary>
/// A named reaction to an event on an entity. It defaults to the "click" event and has no actions,
/// so firing it does nothing until actions are added.
/// </summary>
public sealed class BehaviorDocument
{
    public string Id { get; set; } = Ids.New("behavior");
    public string Name { get; set; } = "Interaction";
    public string Event { get; set; } = "click";
    public bool Enabled { get; set; } = true;
    public List<ActionDocument> Actions { get; set; } = [];
}

/// <summary>
/// One step of a behavior. Type is a free-form string defaulting to "ShowPrompt".
/// </summary>
public sealed class ActionDocument
{
    public string Id { get; set; } = Ids.New("action");
    public string Type { get; set; } = "ShowPrompt";
    /// <summary>
    /// Parameters start empty and are not checked against Type here. The keys an action needs
    /// depend on whatever code interprets that Type.
    /// </summary>
    public JsonObject Parameters { get; set; } = [];
}
