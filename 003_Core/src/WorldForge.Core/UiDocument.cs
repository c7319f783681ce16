/*
 * A named UI document whose settings sit in a free-form JsonObject that starts empty.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public sealed class UiDocument
{
    public string Id { get; set; } = Ids.New("ui");
    public string Name { get; set; } = "HUD";
    public string Kind { get; set; } = "Hud";
    public JsonObject Properties { get; set; } = [];
}
