/*
 * Branching quests stored as a graph. A QuestGraph owns its nodes, and each node owns its outgoing
 * QuestTransition edges. Edges and StartNodeId refer to nodes by id string rather than by object
 * reference. Nothing in these classes keeps those strings in step when a node's id changes or a
 * node is removed.
 */
namespace WorldForge.Core;

public sealed class QuestGraph
{
    public string Id { get; set; } = Ids.New("quest");
    public string Name { get; set; } = "New quest";
    public string Description { get; set; } = "A branching adventure";
    public string StartNodeId { get; set; } = "";
    public bool AutoStart { get; set; }
    public List<QuestNode> Nodes { get; set; } = [];
    public override string ToString() => Name;
}

public sealed class QuestNode
{
    public string Id { get; set; } = Ids.New("quest-node");
    public string Name { get; set; } = "Objective";
    /// <summary>
    /// This is set explicitly to Objective, whereas QuestTransition.Condition starts at its enum's
    /// zero value.
    /// </summary>
    public QuestNodeKind Kind { get; set; } = QuestNodeKind.Objective;
    public string Description { get; set; } = "Complete this objective.";
    public string WorldId { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string RequiredItemId { get; set; } = "";
    public int RequiredQuantity { get; set; } = 1;
    public string RewardItemId { get; set; } = "";
    public string RewardItemName { get; set; } = "";
    public int RewardQuantity { get; set; } = 1;
    /// <summary>
    /// These are graph coordinates, and new nodes start at (40, 40).
    /// </summary>
    public double GraphX { get; set; } = 40;
    public double GraphY { get; set; } = 40;
    public List<QuestTransition> Transitions { get; set; } = [];
    /// <summary>
    /// For example, Kind Objective with Name "Find key" displays as "Objective · Find key".
    /// </summary>
    public override string ToString() => $"{Kind} · {Name}";
}

public sealed class QuestTransition
{
    public string Id { get; set; } = Ids.New("quest-edge");
    public string TargetNodeId { get; set; } = "";
    public string Label { get; set; } = "Continue";
    public QuestConditionKind Condition { get; set; }
    public string ConditionKey { get; set; } = "";
    public string ConditionValue { get; set; } = "";
    public int RequiredQuantity { get; set; } = 1;
}
