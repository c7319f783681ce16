/*
 * Builds a fresh list of fourteen built-in prefab records, each with a root entity of the same
 * name and a starting set of components. NPC, Job Kiosk and Contact Booth are filed as Interactive
 * and the rest as World Building, while ComponentsFor picks the components by name.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static class PrefabLibrary
{
    /// <summary>
    /// Each call creates new records and component objects, so callers can change them without
    /// affecting later calls.
    /// </summary>
    public static List<PrefabRecord> CreateAll() => new[] { "Portal", "Door", "Sign", "NPC", "Product Pedestal", "Shop Shelf", "Job Kiosk", "Contact Booth", "Video Screen", "Information Terminal", "Teleport Pad", "Lighting Rig", "Mobile Joystick", "Interaction Prompt" }.Select(name => new PrefabRecord { Name = name, Category = name is "NPC" or "Job Kiosk" or "Contact Booth" ? "Interactive" : "World Building", Root = new EntityDocument { Name = name, Components = ComponentsFor(name) } }).ToList();

    /// <summary>
    /// Teleport Pad reuses the Portal component. Names without their own case, such as Sign or Shop
    /// Shelf, get a box mesh plus an Interaction component prompting "Use &lt;name&gt;".
    /// </summary>
    private static List<SceneComponent> ComponentsFor(string name) => name switch
    {
        "Portal" or "Teleport Pad" => [new() { Type = "Portal", Properties = new JsonObject { ["kind"] = "world", ["transition"] = "energy" } }],
        "Door" => [new() { Type = "Door", Properties = new JsonObject { ["openAngle"] = 90, ["duration"] = .6 } }],
        "NPC" => [new() { Type = "Npc", Properties = new JsonObject { ["dialogue"] = "Hello!" } }],
        "Video Screen" => [new() { Type = "Video", Properties = new JsonObject { ["autoplay"] = false, ["controls"] = true } }],
        "Mobile Joystick" => [new() { Type = "HtmlOverlay", Properties = new JsonObject { ["role"] = "mobileJoystick" } }],
        "Interaction Prompt" => [new() { Type = "UiPrompt", Properties = new JsonObject { ["text"] = "Press E to interact" } }],
        _ => [new() { Type = "Mesh", Properties = new JsonObject { ["geometry"] = "box", ["color"] = "#31D7E5" } }, new() { Type = "Interaction", Properties = new JsonObject { ["prompt"] = $"Use {name}" } }]
    };
}
