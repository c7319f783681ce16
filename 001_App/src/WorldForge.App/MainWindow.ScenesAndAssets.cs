/*
 * Event handlers for the editor window's inspector, world list, entity list and asset library, all
 * editing the shared project, world and entity fields in place. Most edits follow one order:
 * return early if required state is missing, call Record with a label, change the document, then
 * call Changed and refresh the affected list or inspector. Worlds, entities and prefabs are copied
 * by serializing and then deserializing with ProjectJson.Options, and the copies are given new
 * ids. Assets come in through import and are filtered by AssetLibrary for display. They reach the
 * scene either by a drag that carries a tagged text payload or through PlaceAsset, which clamps
 * coordinates before building an entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public partial class MainWindow
{
    /// <summary>
    /// Formats with at most three decimals and the invariant culture, and returns an empty string
    /// for null; for example 1.23456 becomes "1.235" and 2.0 becomes "2".
    /// </summary>
    static string F(double? v) => v?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Parses with the invariant culture and returns the fallback when parsing fails; "abc" and
    /// "1,5" both fail, because NumberStyles.Float does not allow thousands separators.
    /// </summary>
    static double D(string v, double fallback) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : fallback;

    private void Inspector_Changed(object s, RoutedEventArgs e)
    {
        // Returns while inspectorLoading is set, so field changes made under that flag are not
        // written back into the entity.
        if (inspectorLoading || project is null || entity is null) return;
        Record("Edit entity properties");
        // A blank or whitespace-only name box keeps the current name; any other text is trimmed
        // before it is stored.
        entity.Name=string.IsNullOrWhiteSpace(EntityName.Text)?entity.Name:EntityName.Text.Trim();
        // Each axis is parsed on its own, so an unparseable box keeps only that axis; with PosX
        // "abc" and X=3, X stays 3 while Y and Z still update.
        entity.Transform.Position=new Vector3Data(D(PosX.Text,entity.Transform.Position.X),D(PosY.Text,entity.Transform.Position.Y),D(PosZ.Text,entity.Transform.Position.Z));
        entity.Transform.Rotation=new Vector3Data(D(RotX.Text,entity.Transform.Rotation.X),D(RotY.Text,entity.Transform.Rotation.Y),D(RotZ.Text,entity.Transform.Rotation.Z));
        entity.Transform.Scale=new Vector3Data(D(ScaleX.Text,entity.Transform.Scale.X),D(ScaleY.Text,entity.Transform.Scale.Y),D(ScaleZ.Text,entity.Transform.Scale.Z));
        // IsChecked is nullable, so comparing it with true turns an indeterminate (null) state
        // into false.
        entity.Visible=VisibleCheck.IsChecked==true; entity.Locked=LockedCheck.IsChecked==true; Changed(true);
    }
    private void AddComponent_Click(object s,RoutedEventArgs e)
    {
        if(entity is null||project is null||ComponentType.SelectedItem is not string type)return;
        Record("Add component"); entity.Components.Add(ComponentTypes.Create(type)); Changed(true); LoadInspector();
    }
    private void AddBehavior_Click(object s,RoutedEventArgs e)
    {
        if(entity is null||project is null)return;
        Record("Add visual action");
        // A new behavior starts with a click event and one ShowPrompt action whose text parameter
        // is filled in.
        entity.Behaviors.Add(new BehaviorDocument { Name="Show prompt",Event="click", Actions=new() { new ActionDocument { Type="ShowPrompt", Parameters=new JsonObject { ["text"]="Interaction triggered" } } } });
        Changed(true); LoadInspector();
    }
    private void EditComponent_Click(object s,RoutedEventArgs e)
    {
        if(project is null||ComponentList.SelectedItem is not SceneComponent component)return;
        // The type string chooses the dialog. NavMeshSurface gets its own dialog only when both
        // world and entity are set; otherwise it falls through to the generic JSON editor.
        Window editor = component.Type switch
        {
            "DataGlobe" => new DataGlobeLayerEditorDialog(component.Properties),
            "Underwater" => new UnderwaterEnvironmentEditorDialog(component.Properties),
            "Multiplayer" => new MultiplayerEditorDialog(component.Properties),
            "AnimationStateMachine" => new AnimationStateMachineEditorDialog(component.Properties),
            "NavMeshSurface" when world is not null && entity is not null =>
                new NavMeshSurfaceEditorDialog(component.Properties, world, entity),
            _ => new JsonObjectEditorDialog("Component properties · " + component.Type, component.Properties)
        };
        editor.Owner=this;
        if(editor.ShowDialog()==true)
        {
            Record("Edit component properties");
            // The result is read by matching the dialog's runtime type, in step with the switch
            // above. The final cast holds because that switch's default arm creates a
            // JsonObjectEditorDialog. Cancelling the dialog skips Record and leaves the properties
            // untouched.
            component.Properties=editor switch
            {
                DataGlobeLayerEditorDialog dialog => dialog.Result,
                UnderwaterEnvironmentEditorDialog dialog => dialog.Result,
                MultiplayerEditorDialog dialog => dialog.Result,
                AnimationStateMachineEditorDialog dialog => dialog.Result,
                NavMeshSurfaceEditorDialog dialog => dialog.Result,
                _ => ((JsonObjectEditorDialog)editor).Result
            };
            // Validation runs again because the new properties may change diagnostics.
            Changed(true); LoadInspector(); ValidateNow();
        }
    }
    private void RemoveComponent_Click(object s,RoutedEventArgs e)
    {
        if(project is null||entity is null||ComponentList.SelectedItem is not SceneComponent component)return;
        Record("Remove component"); entity.Components.Remove(component); Changed(true); LoadInspector();
    }
    private void EditBehavior_Click(object s,RoutedEventArgs e)
    {
        if(project is null||BehaviorList.SelectedItem is not BehaviorDocument selected)return;
        var dialog=new BehaviorEditorDialog(selected){Owner=this};
        if(dialog.ShowDialog()==true)
        {
            Record("Edit behavior and actions");
            // The edited behavior replaces the original at the same index, so the list keeps its
            // order.
            int index=entity!.Behaviors.IndexOf(selected); entity.Behaviors[index]=dialog.Result; Changed(true); LoadInspector();
        }
    }
    private void RemoveBehavior_Click(object s,RoutedEventArgs e)
    {
        if(project is null||entity is null||BehaviorList.SelectedItem is not BehaviorDocument behavior)return;
        Record("Remove behavior"); entity.Behaviors.Remove(behavior); Changed(true); LoadInspector();
    }

    private void AddWorld_Click(object s,RoutedEventArgs e)
    {
        if(project is null)return;
        Record("Add world");
        // The default name counts existing worlds; with two worlds the new one is named "World 3".
        var created=ProjectTemplates.CreateWorld($"World {project.Worlds.Count + 1}", "");
        project.Worlds.Add(created);
        // The list is refreshed before selecting, so the new world is present in the view when it
        // is selected.
        WorldList.Items.Refresh();
        WorldList.SelectedItem=created;
        Changed(true);
    }
    private void DuplicateWorld_Click(object s,RoutedEventArgs e)
    {
        if(project is null||world is null)return;
        Record("Duplicate world");
        // The serialize-then-deserialize round trip produces a separate object graph, and Reseed
        // is applied to it before it is added.
        var copy=System.Text.Json.JsonSerializer.Deserialize<WorldDocument>(System.Text.Json.JsonSerializer.Serialize(world,ProjectJson.Options),ProjectJson.Options)!;
        Reseed(copy);
        copy.Name+=" Copy";
        project.Worlds.Add(copy);
        WorldList.Items.Refresh();
        WorldList.SelectedItem=copy;
        Changed(true);
    }
    private void DeleteWorld_Click(object s,RoutedEventArgs e)
    {
        // Returns when only one world remains, so the project always keeps at least one.
        if(project is null||world is null||project.Worlds.Count<=1)return;
        if(MessageBox.Show("Delete this world and leave portal diagnostics for any broken references?","Delete world",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        Record("Delete world");
        project.Worlds.Remove(world);
        // If the deleted world was the initial world, the first remaining world takes its place;
        // index 0 exists because there were at least two worlds before removal.
        if(project.InitialWorldId==world.Id)project.InitialWorldId=project.Worlds[0].Id;
        WorldList.Items.Refresh();
        WorldList.SelectedIndex=0;
        Changed(true);
    }
    private void DuplicateEntity_Click(object s,RoutedEventArgs e)
    {
        if(project is null||world is null||entity is null)return;
        Record("Duplicate entity");
        var copy=System.Text.Json.JsonSerializer.Deserialize<EntityDocument>(System.Text.Json.JsonSerializer.Serialize(entity,ProjectJson.Options),ProjectJson.Options)!;
        // The entity, each component and each behavior get new ids, and X moves by one unit (2
        // becomes 3), so the copy sits beside the original.
        copy.Id=Ids.New("entity"); copy.Name+=" Copy"; copy.Transform.Position.X+=1;
        foreach(var c in copy.Components)c.Id=Ids.New("component");
        foreach(var b in copy.Behaviors)b.Id=Ids.New("behavior");
        world.Entities.Add(copy); Changed(true); RefreshWorld(); EntityList.SelectedItem=copy;
    }
    /// <summary>
    /// The clipboard stores the results of CloneEntity rather than the selected objects themselves.
    /// </summary>
    private void CopyEntity_Click(object s,RoutedEventArgs e){entityClipboard=EntityList.SelectedItems.Cast<EntityDocument>().Select(CloneEntity).ToList(); Status($"Copied {entityClipboard.Count} object(s)");}
    private void PasteEntity_Click(object s,RoutedEventArgs e)
    {
        if(world is null||entityClipboard.Count==0)return;
        Record("Paste objects");
        // Every paste clones again from the clipboard, so pasting twice adds two separate sets.
        // Each copy is reseeded, renamed with " Copy" and shifted one unit on X, and the clipboard
        // entries stay unchanged.
        foreach(var source in entityClipboard){var copy=CloneEntity(source);Reseed(copy);copy.Name+=" Copy";copy.Transform.Position.X+=1;world.Entities.Add(copy);}
        Changed(true);RefreshWorld();
    }
    private void GroupEntity_Click(object s,RoutedEventArgs e)
    {
        if(world is null)return;
        var selected=EntityList.SelectedItems.Cast<EntityDocument>().ToList();
        if(selected.Count<2){Status("Select two or more objects to group");return;}
        Record("Group objects");
        // The selected objects are linked to the new group only through ParentId, and their
        // transforms are left unchanged.
        var group=new EntityDocument{Name="Group",Transform=new()};
        world.Entities.Add(group);
        foreach(var item in selected)item.ParentId=group.Id;
        Changed(true);RefreshWorld();EntityList.SelectedItem=group;
    }
    private void UngroupEntity_Click(object s,RoutedEventArgs e)
    {
        if(world is null)return;
        var groups=EntityList.SelectedItems.Cast<EntityDocument>().ToList();
        if(groups.Count==0)return;
        Record("Ungroup objects");
        var ids=groups.Select(x=>x.Id).ToHashSet();
        // Children of any selected entity lose their parent, and the selected entities are
        // detached from their own parents too, so this also works on selections that are not
        // groups.
        foreach(var child in world.Entities.Where(x=>ids.Contains(x.ParentId)))child.ParentId="";
        foreach(var group in groups)group.ParentId="";
        Changed(true);RefreshWorld();
    }
    private void DeleteEntity_Click(object s,RoutedEventArgs e)
    {
        if(project is null||world is null||entity is null)return;
        Record("Delete entity");
        var deleted=entity.Id; world.Entities.Remove(entity);
        // Children of the deleted entity move to the top level instead of being deleted with it.
        foreach(var child in world.Entities.Where(x=>x.ParentId==deleted))child.ParentId="";
        Changed(true); RefreshWorld();
    }
    private void AddPrefab_Click(object s,RoutedEventArgs e)
    {
        if(project is null||world is null||PrefabList.SelectedItem is not PrefabRecord prefab)return;
        Record("Add prefab");
        // The prefab root is copied with the same round trip, so edits to the placed entity do not
        // reach prefab.Root; it takes a new entity id and the prefab's name.
        var copy=System.Text.Json.JsonSerializer.Deserialize<EntityDocument>(System.Text.Json.JsonSerializer.Serialize(prefab.Root,ProjectJson.Options),ProjectJson.Options)!;
        copy.Id=Ids.New("entity"); copy.Name=prefab.Name; world.Entities.Add(copy); Changed(true); RefreshWorld(); EntityList.SelectedItem=copy;
    }
    private async void ImportAsset_Click(object s,RoutedEventArgs e)
    {
        if(project is null||root is null)return;
        var dialog=new OpenFileDialog{Multiselect=true,Filter="Supported assets|*.glb;*.gltf;*.obj;*.fbx;*.png;*.jpg;*.jpeg;*.webp;*.svg;*.hdr;*.mp3;*.wav;*.ogg;*.mp4;*.webm"};
        if(dialog.ShowDialog()!=true)return;
        // Files are imported one at a time. A failure shows a warning and the loop moves on to the
        // next file. An asset whose Sha256 already exists in the project is not added again.
        foreach(var file in dialog.FileNames){try{var asset=await importer.ImportAsync(root,file);if(!project.Assets.Any(x=>x.Sha256==asset.Sha256))project.Assets.Add(asset);}catch(Exception ex){MessageBox.Show(this,ex.Message,"Could not import "+Path.GetFileName(file),MessageBoxButton.OK,MessageBoxImage.Warning);}}
        // Runs even when every file failed, so the list and diagnostics reflect whatever was
        // added.
        Changed(false);RefreshAssets();ValidateNow();
    }
    private void RefreshAssets()
    {
        if(project is null||AssetList is null) return;
        // The selected id is kept so it can be selected again after filtering; if the filter hides
        // it, nothing stays selected.
        string? current=(AssetList.SelectedItem as AssetRecord)?.Id;
        // The null-conditionals let this run while the search box or favourites checkbox is still
        // null.
        var visible=AssetLibrary.Filter(project.Assets,AssetSearch?.Text,AssetFavouritesOnly?.IsChecked==true).ToList();
        AssetList.ItemsSource=visible;
        AssetList.SelectedItem=visible.FirstOrDefault(x=>x.Id==current);
    }
    private void AssetSearch_TextChanged(object s,RoutedEventArgs e)=>RefreshAssets();
    private void EditAssetMetadata_Click(object s,RoutedEventArgs e)
    {
        if(project is null||AssetList.SelectedItem is not AssetRecord asset)return;
        // The dialog receives how many usages the asset has in the project.
        var dialog=new AssetMetadataDialog(asset,AssetLibrary.FindUsages(project,asset.Id).Count){Owner=this};
        if(dialog.ShowDialog()!=true)return;
        Record("Edit asset metadata");
        int index=project.Assets.IndexOf(asset);
        // The dialog's result replaces the record at the same index instead of editing the old
        // instance.
        project.Assets[index]=dialog.Result;
        // Keep attribution records aligned with the canonical asset record.
        foreach(var attribution in project.Attributions.Where(x=>x.AssetId==asset.Id)){attribution.Creator=dialog.Result.Attribution;attribution.Licence=dialog.Result.Licence;}
        RefreshAssets();Changed(false);
    }
    private async void AddAssetToGlobal_Click(object s,RoutedEventArgs e)
    {
        if(root is null||AssetList.SelectedItem is not AssetRecord asset)return;
        try
        {
            // The copy into the global library leaves the project untouched, and failures are
            // reported only in the status bar.
            string relative=await AssetLibrary.AddToGlobalLibraryAsync(root,asset);
            Status("Copied to reusable library · " + relative);
        }
        catch(Exception ex){Status("Global library copy failed: " + ex.Message);}
    }
    private async void OptimizeAsset_Click(object s,RoutedEventArgs e)
    {
        if(project is null||root is null||AssetList.SelectedItem is not AssetRecord asset)return;
        try
        {
            Record("Generate mobile asset variant");
            var result=await AssetOptimizer.GenerateMobileVariantAsync(root,asset,1280,82);
            // An unsupported asset shows its status and returns before anything is saved.
            if(!result.Supported){Status(result.Status);return;}
            // Persist the project immediately after generating the variant.
            await store.SaveAsync(root,project,true);
            // The save has just written the whole project, including any earlier unsaved edits, so
            // the dirty flag is cleared.
            dirty=false;
            RefreshAssets();
            // Ratio uses percent format, so 0.42 appears as about 42 percent.
            Status($"{result.Status} {result.VariantBytes:N0} bytes · saved {result.SavedBytes:N0} bytes ({result.Ratio:P0} of original)");
        }
        catch(Exception ex){Status("Asset optimization failed: " + ex.Message);}
    }
    private void RemoveAsset_Click(object s,RoutedEventArgs e)
    {
        if(project is null||root is null||AssetList.SelectedItem is not AssetRecord asset)return;
        // Removal is refused while any scene component still uses the asset, and the usage count
        // is reported.
        if(!AssetLibrary.CanRemove(project,asset.Id,out var usages)){Status($"Cannot remove {asset.Name}: used by {usages.Count} scene component(s)");return;}
        if(MessageBox.Show($"Remove {asset.Name} from this project? The copied project file will be deleted.","Safe asset removal",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        Record("Remove unused asset");
        // The file path is resolved under root before the records are removed.
        string file=SafePaths.ResolveWithin(root,asset.RelativePath);
        project.Assets.Remove(asset);
        project.Attributions.RemoveAll(x=>x.AssetId==asset.Id);
        // A file that is already gone does not stop the records from being removed.
        if(File.Exists(file))File.Delete(file);
        RefreshAssets();Changed(false);Status("Removed unused asset");
    }
    private void AssetList_PreviewMouseLeftButtonDown(object s,System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each press stores its start point and disarms the drag, so only a press on an item can
        // start one.
        assetDragStart=e.GetPosition(AssetList);
        assetDragArmed=false;
        // Mouse down over an already-selected asset should arm the gesture too,
        // not merely begin moving an item whose drag source is not initialized.
        if(ItemsControl.ContainerFromElement(AssetList,e.OriginalSource as DependencyObject) is ListBoxItem listItem)
        {
            // The item under the pointer is selected at once, so the move handler sees the asset
            // that was pressed.
            AssetList.SelectedItem=listItem.DataContext;
            assetDragArmed=listItem.DataContext is AssetRecord;
        }
    }
    private void AssetList_PreviewMouseMove(object s,System.Windows.Input.MouseEventArgs e)
    {
        if(!assetDragArmed|| e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed) return;
        if(AssetList.SelectedItem is not AssetRecord asset)return;
        var p=e.GetPosition(AssetList);
        // Nothing happens while the pointer stays within the system drag distance on both axes;
        // moving past it on either axis starts the drag.
        if(Math.Abs(p.X-assetDragStart.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(p.Y-assetDragStart.Y)<SystemParameters.MinimumVerticalDragDistance)return;
        // The drag is disarmed before it starts, so one press produces at most one drag.
        assetDragArmed=false;
        // Give the viewport text that cannot collide with generic content, plus an
        // explicit typed payload. The backend still validates every asset ID.
        var data=new DataObject();
        data.SetData(DataFormats.Text,"worldforge-asset:"+asset.Id);
        data.SetData("WorldForgeAssetId",asset.Id);
        Status("Drag " + asset.Name + " into the viewport to place it");
        // DoDragDrop does not return until the drop completes or is cancelled.
        DragDrop.DoDragDrop(AssetList,data,System.Windows.DragDropEffects.Copy);
    }

    private void AddAssetToWorld_Click(object sender,RoutedEventArgs e)
    {
        if(AssetList.SelectedItem is not AssetRecord asset){Status("Select an asset first");return;}
        // The button places the asset at (0, 1, 0).
        PlaceAsset(asset.Id,new Vector3Data(0,1,0),"world origin");
    }
    private void PlaceAsset(string assetId,Vector3Data position,string source)
    {
        if(project is null||world is null)return;
        // The id is looked up among this project's assets, so a drop with an unknown id is
        // rejected before any change.
        var asset=project.Assets.FirstOrDefault(x=>x.Id==assetId);
        if(asset is null){Status("Rejected an asset drop that does not belong to this project");return;}
        // Clamp imported viewport coordinates before constructing components so a
        // malformed drop cannot create overflow infinities or NaNs in the project.
        position.X=double.IsFinite(position.X)?Math.Clamp(position.X,-100000,100000):0;
        position.Y=double.IsFinite(position.Y)?Math.Clamp(position.Y,-100000,100000):0;
        position.Z=double.IsFinite(position.Z)?Math.Clamp(position.Z,-100000,100000):0;
        try
        {
            // An .hdr file, matched in any letter case, becomes the world's environment map
            // instead of a new entity, and the method returns early.
            if(Path.GetExtension(asset.RelativePath).Equals(".hdr",StringComparison.OrdinalIgnoreCase))
            {
                Record("Apply environment asset");
                world.Environment.EnvironmentMapAssetId=asset.Id;
                Status("Applied " + asset.Name + " as the world environment");
                Changed(true);
                return;
            }
            // CreateFromAsset runs before Record, so if it throws, the catch reports it and no
            // record is made.
            var entity=SceneCommands.CreateFromAsset(asset,position);
            Record("Place asset in world");
            world.Entities.Add(entity);RefreshWorld();EntityList.SelectedItem=entity;Changed(true);
            Status($"Placed {asset.Name} from {source} at {position.X:0.##}, {position.Y:0.##}, {position.Z:0.##}");
        }catch(Exception ex){Status("Asset cannot be placed: " + ex.Message);}
    }

    /// <summary>
    /// Finding missing items simply runs validation again.
    /// </summary>
    private void FindMissing_Click(object s,RoutedEventArgs e)=>ValidateNow();
}
