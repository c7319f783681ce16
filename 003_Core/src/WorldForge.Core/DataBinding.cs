/*
 * Settings for pulling records from a content source into a scene. DataSourceDefinition says where
 * records come from, how pages are requested and cached, and which offline snapshot to fall back
 * on. SceneDataBinding points at one source, world and entity by id string and holds its record
 * selection, filter, sort and layout settings. Its DataFieldMapping entries copy a value from a
 * source path to a target path, with an optional prefix and suffix.
 */
namespace WorldForge.Core;

public sealed class DataSourceDefinition
{
    public string Id { get; set; } = Ids.New("data");
    public string Name { get; set; } = "Content feed";
    public DataSourceKind Kind { get; set; }
    public string Endpoint { get; set; } = "";
    public string StaticJsonRelativePath { get; set; } = "data/content.json";
    public string WordPressQueryTemplate { get; set; } = "content";
    public string RecordsJsonPath { get; set; } = "records";
    public string PageParameter { get; set; } = "page";
    public string PageSizeParameter { get; set; } = "per_page";
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// The default of 300 seconds is five minutes.
    /// </summary>
    public int CacheSeconds { get; set; } = 300;
    public string OfflineSnapshotRelativePath { get; set; } = "";
    public bool UseOfflineSnapshotOnFailure { get; set; } = true;
}

public sealed class SceneDataBinding
{
    public string Id { get; set; } = Ids.New("binding");
    public string Name { get; set; } = "Scene binding";
    /// <summary>
    /// These three fields hold id strings, such as the "data_"-prefixed value Ids.New gives a
    /// DataSourceDefinition, and nothing here checks that they match an existing record.
    /// </summary>
    public string DataSourceId { get; set; } = "";
    public string WorldId { get; set; } = "";
    public string EntityId { get; set; } = "";
    public DataBindingMode Mode { get; set; }
    public int RecordIndex { get; set; }
    public string RecordKeyPath { get; set; } = "";
    public string RecordKeyValue { get; set; } = "";
    public int MaxItems { get; set; } = 20;
    public int SkipRecords { get; set; }
    public string FilterPath { get; set; } = "";
    public string FilterEquals { get; set; } = "";
    public string SortPath { get; set; } = "";
    public bool SortDescending { get; set; }
    public string Layout { get; set; } = "row";
    public int Columns { get; set; } = 4;
    public Vector3Data Spacing { get; set; } = new(2, 0, 2);
    public List<DataFieldMapping> Mappings { get; set; } = [];
}

public sealed class DataFieldMapping
{
    public string SourcePath { get; set; } = "title";
    public string TargetPath { get; set; } = "component.Text3D.text";
    public string Transform { get; set; } = "string";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
}
