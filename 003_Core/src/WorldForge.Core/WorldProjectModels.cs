/*
 * Holds the product name, version and project schema number as constants, plus enums naming fixed
 * choices for quality, player control, publishing, trust, portals, data sources and bindings,
 * quest graphs, AI job states and script ownership.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WorldForge.Core;

public static class WorldForgeVersion
{
    public const string Product = "WorldForge Ultimate";
    public const string Version = "2.2.0";
    /// <summary>
    /// Being const, this value is copied into any assembly compiled against it.
    /// </summary>
    public const int ProjectSchema = 1;
}
public enum QualityProfile { Auto, Low, Balanced, High }
public enum PlayerControllerType { FirstPerson, ThirdPerson, Orbit, FreeFly, Vehicle }
public enum PublishKind { LocalFolder, Zip, Sftp, WordPressConnector }
public enum TrustLevel { Trusted, ReviewRequired, Blocked }
public enum PortalKind { World, ExternalUrl, CompatibleProject }
public enum DataSourceKind { StaticJson, RestJson, WordPressConnector }
public enum DataBindingMode { Single, Repeat }
public enum QuestNodeKind { Start, Dialogue, Objective, Choice, Reward, Complete, Fail }
public enum QuestConditionKind { Always, HasItem, LacksItem, QuestState }
public enum AiJobState { Queued, Running, AwaitingApproval, Accepted, Rejected, Cancelled, Failed }
public enum ScriptOwnership { UserExtension, Generated }
