/*
 * One script file with its name, path and source text. It defaults to a JavaScript module stub
 * that exports run(context), and Trusted stays false until set.
 */
namespace WorldForge.Core;

public sealed class ScriptRecord
{
    public string Id { get; set; } = Ids.New("script");
    public string Name { get; set; } = "script.js";
    public string RelativePath { get; set; } = "scripts/script.js";
    public string Contents { get; set; } = "export function run(context) {\n  // Advanced behavior\n}\n";
    public bool Trusted { get; set; }
    public ScriptOwnership Ownership { get; set; }
}
