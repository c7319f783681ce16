namespace WorldForge.Core;

/// <summary>Undo and redo snapshots of one project, each taken before an edit and labelled with it.</summary>
public sealed class ProjectHistory
{
    const int Limit = 100;
    readonly LinkedList<(string Label, string Json)> undo = new();
    readonly Stack<(string Label, string Json)> redo = new();
    string projectId = "";

    public void Record(WorldForgeProject project, string label)
    {
        Follow(project);
        undo.AddLast((label, ProjectJson.Serialize(project)));
        if (undo.Count > Limit) undo.RemoveFirst();
        redo.Clear();
    }

    /// <summary>The project as it was before the last recorded edit; <paramref name="current"/> is kept for redo.</summary>
    public (WorldForgeProject Project, string Label)? Undo(WorldForgeProject current)
    {
        Follow(current);
        if (undo.Last is not { Value: var (label, json) }) return null;
        undo.RemoveLast();
        redo.Push((label, ProjectJson.Serialize(current)));
        return (ProjectJson.Deserialize(json), label);
    }

    public (WorldForgeProject Project, string Label)? Redo(WorldForgeProject current)
    {
        Follow(current);
        if (!redo.TryPop(out var next)) return null;
        undo.AddLast((next.Label, ProjectJson.Serialize(current)));
        return (ProjectJson.Deserialize(next.Json), next.Label);
    }

    /// <summary>Another project was opened: the snapshots of the earlier one no longer apply.</summary>
    void Follow(WorldForgeProject project)
    {
        if (project.Id == projectId) return;
        projectId = project.Id;
        undo.Clear();
        redo.Clear();
    }
}
