/*
 * Builds the editor window's whole control tree in code. Each control is a field initializer, so
 * it exists before any constructor body runs and can call InitializeComponent. InitializeComponent
 * first attaches event handlers defined elsewhere in this partial class, then nests the controls
 * into panels using the small static helpers at the end, and finally sets the window's Content.
 * The handlers reach the controls through these same fields.
 */
using ICSharpCode.AvalonEdit;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace WorldForge.App;

public partial class MainWindow : Window
{
    internal TextBlock ProjectCaption = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// Starts collapsed, so it takes no toolbar space until other code makes it visible.
    /// </summary>
    internal TextBlock DirtyMark = new() { Text = "*", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), Visibility = Visibility.Collapsed };

    internal TextBox SearchBox = new() { Margin = new Thickness(2) };
    internal ListBox WorldList = new() { Height = 100, Margin = new Thickness(2) };
    /// <summary>
    /// Extended selection allows Ctrl and Shift multi-selection, so Entity_SelectionChanged may see
    /// several selected entities.
    /// </summary>
    internal ListBox EntityList = new() { Height = 160, Margin = new Thickness(2), SelectionMode = SelectionMode.Extended };
    internal TextBox AssetSearch = new() { Margin = new Thickness(2) };
    /// <summary>
    /// Checked and Unchecked both go to AssetSearch_TextChanged, so toggling this refilters the
    /// asset list the same way typing in AssetSearch does.
    /// </summary>
    internal CheckBox AssetFavouritesOnly = new() { Content = "Favourites only", Margin = new Thickness(2) };
    internal ListBox AssetList = new() { Height = 160, Margin = new Thickness(2) };
    internal ListBox PrefabList = new() { Height = 100, Margin = new Thickness(2) };

    internal ComboBox SpaceCombo = new() { MinWidth = 80, Margin = new Thickness(2) };
    internal CheckBox SnapCheck = new() { Content = "Snap", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 4, 2) };
    internal ComboBox ViewCombo = new() { MinWidth = 80, Margin = new Thickness(2) };
    internal ComboBox DeviceCombo = new() { MinWidth = 80, Margin = new Thickness(2) };
    internal ComboBox CameraBookmarkCombo = new() { MinWidth = 100, Margin = new Thickness(2) };
    /// <summary>
    /// Viewport and ViewportEmpty share one Grid cell; ViewportEmpty is added second, so its
    /// centred "New project" button is drawn on top of the web view.
    /// </summary>
    internal WebView2 Viewport = new();
    internal Border ViewportEmpty = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(12) };

    /// <summary>
    /// These ten inspector boxes call Inspector_Changed on LostFocus, so an edit is committed when
    /// focus leaves the box, not on every keystroke.
    /// </summary>
    internal TextBox EntityName = new();
    internal TextBox PosX = new();
    internal TextBox PosY = new();
    internal TextBox PosZ = new();
    internal TextBox RotX = new();
    internal TextBox RotY = new();
    internal TextBox RotZ = new();
    internal TextBox ScaleX = new();
    internal TextBox ScaleY = new();
    internal TextBox ScaleZ = new();
    internal CheckBox VisibleCheck = new() { Content = "Visible", Margin = new Thickness(2) };
    internal CheckBox LockedCheck = new() { Content = "Locked", Margin = new Thickness(2) };
    internal ListBox ComponentList = new() { Height = 100, Margin = new Thickness(2) };
    internal ComboBox ComponentType = new() { MinWidth = 120, Margin = new Thickness(2) };
    internal ListBox BehaviorList = new() { Height = 100, Margin = new Thickness(2) };

    internal Canvas WorldGraphCanvas = new() { Height = 300, ClipToBounds = true, Margin = new Thickness(2) };
    internal ListBox PortalList = new() { Height = 100, Margin = new Thickness(2) };
    internal TextBox BackgroundColor = new();
    internal TextBox FogDensity = new();

    internal ComboBox CodeDocumentCombo = new() { MinWidth = 160, Margin = new Thickness(2) };
    internal TextBox CodeSearch = new() { MinWidth = 140, Margin = new Thickness(2) };
    internal TextBlock CodeState = new() { Margin = new Thickness(4, 2, 4, 2) };
    /// <summary>
    /// CodeEditor and MonacoEditor fill the same Grid cell; MonacoEditor starts collapsed, so this
    /// editor is the one shown by default.
    /// </summary>
    internal TextEditor CodeEditor = new() { ShowLineNumbers = true };
    internal WebView2 MonacoEditor = new() { Visibility = Visibility.Collapsed };

    internal ComboBox ControllerCombo = new();
    internal TextBox MovementSpeed = new();
    internal TextBox MouseSensitivity = new();
    internal CheckBox TouchControls = new() { Content = "Touch controls", Margin = new Thickness(2) };
    internal CheckBox ShadowsEnabled = new() { Content = "Shadows", Margin = new Thickness(2) };
    internal CheckBox ReducedMotion = new() { Content = "Reduced motion", Margin = new Thickness(2) };
    internal TextBox SeoTitle = new();
    internal TextBox SeoDescription = new();
    internal TextBox CanonicalUrl = new();
    internal TextBox OpenGraphTitle = new();
    internal ComboBox QualityProfileCombo = new();
    internal TextBox AutoTargetFps = new();
    internal CheckBox PostProcessingEnabled = new() { Content = "Post-processing", Margin = new Thickness(2) };
    internal ComboBox ToneMappingCombo = new();
    internal TextBox Exposure = new();
    internal TextBox BloomStrength = new();
    internal TextBox BloomRadius = new();
    internal TextBox BloomThreshold = new();
    internal CheckBox PwaEnabled = new() { Content = "Installable web app", Margin = new Thickness(2) };
    internal TextBox PwaName = new();
    internal TextBox TextureBudget = new();
    internal TextBox TriangleBudget = new();

    internal ListBox UiList = new() { Height = 140, Margin = new Thickness(2) };
    internal TextBox UiName = new();
    internal ComboBox UiKind = new();
    /// <summary>
    /// AcceptsReturn lets Enter insert line breaks, so the properties text can span several lines.
    /// </summary>
    internal TextBox UiProperties = new() { AcceptsReturn = true, Height = 100 };

    internal ListBox QuestGraphList = new() { Height = 100, Margin = new Thickness(2) };
    internal TextBox QuestGraphName = new();
    internal TextBox QuestGraphDescription = new();
    internal ListBox QuestNodeList = new() { Height = 100, Margin = new Thickness(2) };
    internal Canvas QuestGraphCanvas = new() { Height = 260, ClipToBounds = true, Margin = new Thickness(2) };
    internal TextBox QuestNodeName = new();
    internal ComboBox QuestNodeKindCombo = new();
    internal TextBox QuestNodeDescription = new();
    internal TextBox QuestRequiredItem = new();
    internal TextBox QuestRequiredQuantity = new();
    internal TextBox QuestRewardItem = new();
    internal TextBox QuestRewardName = new();
    internal TextBox QuestRewardQuantity = new();
    internal ListBox QuestTransitionList = new() { Height = 100, Margin = new Thickness(2) };
    internal ComboBox QuestTransitionTarget = new();
    internal TextBox QuestTransitionLabel = new();
    internal ComboBox QuestTransitionCondition = new();
    internal TextBox QuestConditionKey = new();
    internal TextBox QuestConditionValue = new();
    internal TextBox QuestConditionQuantity = new();

    internal ListBox DataSourceList = new() { Height = 120, Margin = new Thickness(2) };
    internal ListBox DataBindingList = new() { Height = 120, Margin = new Thickness(2) };
    /// <summary>
    /// Read-only, so the preview text can be selected and copied but not edited.
    /// </summary>
    internal TextBox DataPreview = new() { AcceptsReturn = true, IsReadOnly = true, Height = 140, Margin = new Thickness(2) };
    internal TextBlock DataState = new() { Margin = new Thickness(4, 2, 4, 2) };

    internal ListBox DiagnosticsList = new() { Height = 300, Margin = new Thickness(2) };

    internal ComboBox AiProvider = new();
    internal ComboBox AiCapability = new();
    internal TextBox AiPrompt = new() { AcceptsReturn = true, Height = 80 };
    internal TextBox AiMaxCost = new();
    internal ProgressBar AiProgress = new() { Height = 12, Margin = new Thickness(2) };
    internal TextBlock AiState = new() { Margin = new Thickness(4, 2, 4, 2) };
    internal ListBox AiJobList = new() { Height = 140, Margin = new Thickness(2) };
    internal TextBlock AiApprovalSummary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 2) };
    internal TextBox AiCreator = new();
    internal TextBox AiLicence = new();
    internal TextBox AiSourceUrl = new();

    internal ProgressBar BuildProgress = new() { Height = 12, Margin = new Thickness(2) };
    internal TextBlock BuildState = new() { Margin = new Thickness(4, 2, 4, 2) };
    internal ComboBox PublishProfile = new() { MinWidth = 160, Margin = new Thickness(2) };
    internal ListBox PublishLog = new() { Height = 200, Margin = new Thickness(2) };

    internal TextBlock StatusText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
    internal TextBlock StatsText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
    /// <summary>
    /// A Border has no Click event, so InitializeComponent wires MouseLeftButtonDown to
    /// ResourceBudget_Click; the hand cursor marks it as clickable.
    /// </summary>
    internal Border ResourceBudget = new() { Padding = new Thickness(6, 2, 6, 2), Cursor = System.Windows.Input.Cursors.Hand };
    internal TextBlock ResourceBudgetText = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// DockPanel docks children in the order they are added. Toolbar and status bar go first, so
    /// they span the full width. The left and right panels dock between them, and the tab control,
    /// added last, fills the remaining centre. A control can have only one parent, so each field
    /// control should be placed into the tree only once here. Command, by contrast, builds a new
    /// Button per call, which is why Preview, Build and Validate can appear twice.
    /// </summary>
    void InitializeComponent()
    {
        SearchBox.TextChanged += Search_TextChanged;
        WorldList.SelectionChanged += World_SelectionChanged;
        EntityList.SelectionChanged += Entity_SelectionChanged;
        AssetSearch.TextChanged += AssetSearch_TextChanged;
        AssetFavouritesOnly.Checked += AssetSearch_TextChanged;
        AssetFavouritesOnly.Unchecked += AssetSearch_TextChanged;
        AssetList.PreviewMouseLeftButtonDown += AssetList_PreviewMouseLeftButtonDown;
        AssetList.PreviewMouseMove += AssetList_PreviewMouseMove;
        SpaceCombo.SelectionChanged += Space_Changed;
        SnapCheck.Checked += Snap_Changed;
        SnapCheck.Unchecked += Snap_Changed;
        ViewCombo.SelectionChanged += View_Changed;
        DeviceCombo.SelectionChanged += Device_Changed;
        foreach (var box in new[] { EntityName, PosX, PosY, PosZ, RotX, RotY, RotZ, ScaleX, ScaleY, ScaleZ })
            box.LostFocus += Inspector_Changed;
        VisibleCheck.Click += Inspector_Changed;
        LockedCheck.Click += Inspector_Changed;
        ComponentList.MouseDoubleClick += EditComponent_Click;
        BehaviorList.MouseDoubleClick += EditBehavior_Click;
        BackgroundColor.LostFocus += WorldSettings_Changed;
        FogDensity.LostFocus += WorldSettings_Changed;
        CodeDocumentCombo.SelectionChanged += CodeDocument_Changed;
        UiList.SelectionChanged += Ui_SelectionChanged;
        QuestGraphList.SelectionChanged += QuestGraph_SelectionChanged;
        QuestNodeList.SelectionChanged += QuestNode_SelectionChanged;
        QuestTransitionList.SelectionChanged += QuestTransition_SelectionChanged;
        DataSourceList.SelectionChanged += DataSource_SelectionChanged;
        AiJobList.SelectionChanged += AiJob_SelectionChanged;
        ResourceBudget.MouseLeftButtonDown += ResourceBudget_Click;

        var toolbar = Wrap(
            ProjectCaption,
            Command("New", New_Click),
            Command("Open", Open_Click),
            Command("Recent", Recent_Click),
            Command("Save", Save_Click),
            Command("Save as", SaveAs_Click),
            Command("Import", ImportProject_Click),
            Command("Export", ExportProject_Click),
            Command("Undo", Undo_Click),
            Command("Redo", Redo_Click),
            Command("Preview", Preview_Click),
            Command("Build", Build_Click),
            DirtyMark,
            Command("Validate", Validate_Click));

        var scenePanel = Stack(
            Heading("Worlds"),
            SearchBox,
            WorldList,
            Bar(Command("Add", AddWorld_Click), Command("Duplicate", DuplicateWorld_Click), Command("Delete", DeleteWorld_Click)),
            Heading("Entities"),
            EntityList,
            Heading("Assets"),
            AssetSearch,
            AssetFavouritesOnly,
            Wrap(Command("Import", ImportAsset_Click), Command("Add to world", AddAssetToWorld_Click), Command("Metadata", EditAssetMetadata_Click), Command("Optimize", OptimizeAsset_Click), Command("Add to global", AddAssetToGlobal_Click), Command("Remove", RemoveAsset_Click), Command("Find missing", FindMissing_Click)),
            AssetList,
            Heading("Prefabs"),
            Command("Add prefab", AddPrefab_Click),
            PrefabList);

        var viewportToolbar = Wrap(
            Command("Move", Tool_Click, "move"),
            Command("Rotate", Tool_Click, "rotate"),
            Command("Scale", Tool_Click, "scale"),
            SpaceCombo,
            SnapCheck,
            Command("Focus", Focus_Click),
            Command("Frame", Frame_Click),
            Command("Play", Play_Click),
            Command("Pause", Pause_Click),
            Command("Step", Step_Click),
            Command("Reset", ResetPlay_Click),
            Command("Measure", Measure_Click),
            Command("Clear measurements", ClearMeasurements_Click),
            ViewCombo,
            DeviceCombo,
            CameraBookmarkCombo,
            Command("Capture", CaptureCamera_Click),
            Command("Go", GoCamera_Click),
            Command("Delete", DeleteCamera_Click));
        ViewportEmpty.Child = Command("New project", New_Click);
        var viewportArea = new Grid();
        viewportArea.Children.Add(Viewport);
        viewportArea.Children.Add(ViewportEmpty);
        var viewportTab = new DockPanel();
        DockPanel.SetDock(viewportToolbar, Dock.Top);
        viewportTab.Children.Add(viewportToolbar);
        viewportTab.Children.Add(viewportArea);

        var inspectorPanel = Stack(
            Heading("Inspector"),
            Field("Name", EntityName),
            Field("Position", Bar(Small(PosX), Small(PosY), Small(PosZ))),
            Field("Rotation", Bar(Small(RotX), Small(RotY), Small(RotZ))),
            Field("Scale", Bar(Small(ScaleX), Small(ScaleY), Small(ScaleZ))),
            Bar(VisibleCheck, LockedCheck),
            Heading("Components"),
            ComponentList,
            Bar(ComponentType, Command("Add", AddComponent_Click), Command("Edit", EditComponent_Click), Command("Remove", RemoveComponent_Click)),
            Heading("Behaviors"),
            BehaviorList,
            Bar(Command("Add", AddBehavior_Click), Command("Edit", EditBehavior_Click), Command("Remove", RemoveBehavior_Click)),
            Wrap(Command("Duplicate", DuplicateEntity_Click), Command("Copy", CopyEntity_Click), Command("Paste", PasteEntity_Click), Command("Group", GroupEntity_Click), Command("Ungroup", UngroupEntity_Click), Command("Delete", DeleteEntity_Click)));

        var worldGraphTab = Stack(
            WorldGraphCanvas,
            Heading("Portals"),
            PortalList,
            Bar(Command("Add portal", AddPortal_Click), Command("Set initial", SetInitial_Click)),
            Field("Background", BackgroundColor),
            Field("Fog density", FogDensity));

        var codeToolbar = Wrap(
            CodeDocumentCombo,
            Command("New script", NewScript_Click),
            Command("Apply", ApplyCode_Click),
            Command("Format", FormatCode_Click),
            CodeSearch,
            Command("Find", FindCode_Click));
        var editors = new Grid();
        editors.Children.Add(CodeEditor);
        editors.Children.Add(MonacoEditor);
        var codeTab = new DockPanel();
        DockPanel.SetDock(codeToolbar, Dock.Top);
        DockPanel.SetDock(CodeState, Dock.Bottom);
        codeTab.Children.Add(codeToolbar);
        codeTab.Children.Add(CodeState);
        codeTab.Children.Add(editors);

        var settingsTab = Stack(
            Field("Controller", ControllerCombo),
            Field("Movement speed", MovementSpeed),
            Field("Mouse sensitivity", MouseSensitivity),
            TouchControls,
            ShadowsEnabled,
            ReducedMotion,
            Field("Page title", SeoTitle),
            Field("Page description", SeoDescription),
            Field("Canonical URL", CanonicalUrl),
            Field("Share title", OpenGraphTitle),
            Field("Quality profile", QualityProfileCombo),
            Field("Target FPS", AutoTargetFps),
            PostProcessingEnabled,
            Field("Tone mapping", ToneMappingCombo),
            Field("Exposure", Exposure),
            Field("Bloom strength", BloomStrength),
            Field("Bloom radius", BloomRadius),
            Field("Bloom threshold", BloomThreshold),
            PwaEnabled,
            Field("App name", PwaName),
            Field("Texture budget", TextureBudget),
            Field("Triangle budget", TriangleBudget),
            Command("Apply settings", ApplySettings_Click));

        var uiTab = Stack(
            Bar(Command("Add", AddUi_Click), Command("Remove", RemoveUi_Click)),
            UiList,
            Field("Name", UiName),
            Field("Kind", UiKind),
            Field("Properties", UiProperties),
            Command("Apply", ApplyUi_Click));

        var questsTab = Stack(
            Bar(Command("Add graph", AddQuestGraph_Click), Command("Remove graph", RemoveQuestGraph_Click)),
            QuestGraphList,
            Field("Name", QuestGraphName),
            Field("Description", QuestGraphDescription),
            Command("Apply graph", ApplyQuestGraph_Click),
            Bar(Command("Add node", AddQuestNode_Click), Command("Set start", SetQuestStart_Click), Command("Remove node", RemoveQuestNode_Click)),
            QuestNodeList,
            QuestGraphCanvas,
            Field("Node name", QuestNodeName),
            Field("Node kind", QuestNodeKindCombo),
            Field("Description", QuestNodeDescription),
            Field("Required item", QuestRequiredItem),
            Field("Required quantity", QuestRequiredQuantity),
            Field("Reward item", QuestRewardItem),
            Field("Reward name", QuestRewardName),
            Field("Reward quantity", QuestRewardQuantity),
            Command("Apply node", ApplyQuestNode_Click),
            Heading("Transitions"),
            QuestTransitionList,
            Field("Target", QuestTransitionTarget),
            Field("Label", QuestTransitionLabel),
            Field("Condition", QuestTransitionCondition),
            Field("Key", QuestConditionKey),
            Field("Value", QuestConditionValue),
            Field("Quantity", QuestConditionQuantity),
            Bar(Command("Add", AddQuestTransition_Click), Command("Apply", ApplyQuestTransition_Click), Command("Remove", RemoveQuestTransition_Click)));

        var dataTab = Stack(
            Heading("Sources"),
            Bar(Command("Add", AddDataSource_Click), Command("Edit", EditDataSource_Click), Command("Remove", RemoveDataSource_Click)),
            DataSourceList,
            Heading("Bindings"),
            Bar(Command("Add", AddDataBinding_Click), Command("Edit", EditDataBinding_Click), Command("Remove", RemoveDataBinding_Click)),
            DataBindingList,
            DataPreview,
            Bar(Command("Preview", PreviewDataSource_Click), Command("Capture snapshot", CaptureDataSnapshot_Click)),
            DataState);

        var diagnosticsTab = Stack(
            Command("Validate", Validate_Click),
            DiagnosticsList);

        var aiTab = Stack(
            Field("Provider", AiProvider),
            Field("Capability", AiCapability),
            Command("Configure", ConfigureAi_Click),
            Field("Prompt", AiPrompt),
            Field("Max cost", AiMaxCost),
            Bar(Command("Generate", GenerateAi_Click), Command("Cancel", CancelAi_Click), Command("Retry", RetryAi_Click)),
            AiProgress,
            AiState,
            AiJobList,
            AiApprovalSummary,
            Field("Creator", AiCreator),
            Field("Licence", AiLicence),
            Field("Source URL", AiSourceUrl),
            Bar(Command("Accept", AiApprove_Click), Command("Reject", RejectAi_Click)));

        var publishTab = Stack(
            Bar(Command("Preview", Preview_Click), Command("Build", Build_Click), Command("Package", Package_Click)),
            BuildProgress,
            BuildState,
            Bar(PublishProfile, Command("Add profile", AddPublishProfile_Click), Command("Edit profile", EditPublishProfile_Click)),
            Wrap(Command("Test", TestPublish_Click), Command("Dry run", DryRun_Click), Command("Publish", Publish_Click), Command("Rollback", RollbackPublish_Click)),
            PublishLog);

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Viewport", Content = viewportTab });
        tabs.Items.Add(new TabItem { Header = "World graph", Content = Scroll(worldGraphTab) });
        tabs.Items.Add(new TabItem { Header = "Code", Content = codeTab });
        tabs.Items.Add(new TabItem { Header = "Settings", Content = Scroll(settingsTab) });
        tabs.Items.Add(new TabItem { Header = "UI", Content = Scroll(uiTab) });
        tabs.Items.Add(new TabItem { Header = "Quests", Content = Scroll(questsTab) });
        tabs.Items.Add(new TabItem { Header = "Data", Content = Scroll(dataTab) });
        tabs.Items.Add(new TabItem { Header = "Diagnostics", Content = Scroll(diagnosticsTab) });
        tabs.Items.Add(new TabItem { Header = "AI", Content = Scroll(aiTab) });
        tabs.Items.Add(new TabItem { Header = "Publish", Content = Scroll(publishTab) });

        ResourceBudget.Child = ResourceBudgetText;
        var statusBar = Bar(StatusText, StatsText, ResourceBudget);

        var left = Scroll(scenePanel);
        left.Width = 280;
        var right = Scroll(inspectorPanel);
        right.Width = 300;

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        root.Children.Add(toolbar);
        root.Children.Add(statusBar);
        root.Children.Add(left);
        root.Children.Add(right);
        root.Children.Add(tabs);
        Content = root;
    }

    /// <summary>
    /// Attaches the handler before returning. The optional tag lets one handler tell buttons apart,
    /// as with Move, Rotate and Scale, which all call Tool_Click with tags "move", "rotate" and
    /// "scale".
    /// </summary>
    static Button Command(string text, RoutedEventHandler click, object? tag = null)
    {
        var button = new Button { Content = text, Tag = tag, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The larger top margin (8 against 2) visually separates one section from the next.
    /// </summary>
    static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 8, 2, 2) };

    /// <summary>
    /// Changes the given box and returns that same instance, so it can be used inline inside Bar; a
    /// width of 56 fits three coordinate boxes side by side.
    /// </summary>
    static TextBox Small(TextBox box) { box.Width = 56; box.Margin = new Thickness(2); return box; }

    /// <summary>
    /// The fixed 120-wide label lines inputs up in a column. Only a Control gets MinWidth 160, so a
    /// panel input such as the Position Bar keeps the width of its three 56-wide boxes.
    /// </summary>
    static StackPanel Field(string label, FrameworkElement input)
    {
        if (input is Control) { input.MinWidth = 160; input.Margin = new Thickness(2); }
        return Bar(new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) }, input);
    }

    /// <summary>
    /// Children are added in argument order, left to right; an element that already has a parent
    /// cannot be added here.
    /// </summary>
    static StackPanel Bar(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// A WrapPanel moves buttons onto further rows when the window is too narrow, so long toolbars
    /// stay fully visible.
    /// </summary>
    static WrapPanel Wrap(params UIElement[] children)
    {
        var panel = new WrapPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Vertical by default, with a 4-unit margin around the whole group.
    /// </summary>
    static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(4) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The vertical scrollbar shows only on overflow. The horizontal one keeps its default,
    /// disabled, so content is limited to the viewer's width, such as the 280 and 300 given to the
    /// side panels.
    /// </summary>
    static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
}
