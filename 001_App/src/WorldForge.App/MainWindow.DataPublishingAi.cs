/*
 * Handles the main window's quest branch editor, the draggable quest graph canvas, data sources
 * and scene data bindings, validation, website publishing and external AI setup. Editing handlers
 * share one pattern: check the selection, call Record with a label, change the project
 * collections, refresh the bound lists, call Changed, and for quest edits redraw the graph and
 * revalidate. Quest graph dragging spans three mouse handlers that share the draggedQuestNode,
 * questDragStart, questDragOriginX/Y and questDragRecorded fields, which mouse-down sets and
 * mouse-up clears. Network and publish work runs in async methods that catch every exception and
 * show its message in DataState or PublishLog.
 */
using System;
using System.Linq;

namespace WorldForge.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies the branch form into target and returns that same instance, so Add passes a fresh
    /// transition while Apply edits the selected one in place. Blank or unselected inputs fall
    /// back: the old target node is kept, the label becomes "Continue" and the condition becomes
    /// Always. ConditionValue is lowercased. Quantity text "0" becomes 1, "1500000" becomes 999999,
    /// and non-numeric text becomes 1.
    /// </summary>
    WorldForge.Core.QuestTransition ReadQuestTransition(WorldForge.Core.QuestTransition target)
    {
        target.TargetNodeId = (QuestTransitionTarget.SelectedItem as WorldForge.Core.QuestNode)?.Id ?? target.TargetNodeId;
        target.Label = string.IsNullOrWhiteSpace(QuestTransitionLabel.Text) ? "Continue" : QuestTransitionLabel.Text.Trim();
        target.Condition = QuestTransitionCondition.SelectedItem is WorldForge.Core.QuestConditionKind kind ? kind : WorldForge.Core.QuestConditionKind.Always;
        target.ConditionKey = QuestConditionKey.Text.Trim();
        target.ConditionValue = QuestConditionValue.Text.Trim().ToLowerInvariant();
        target.RequiredQuantity = int.TryParse(QuestConditionQuantity.Text, out var quantity) ? Math.Clamp(quantity, 1, 999_999) : 1;
        return target;
    }

    /// <summary>
    /// A branch needs both a source node and a destination node; the check runs before Record, so a
    /// rejected click leaves no Record entry. The new branch is selected in the list only after
    /// LoadQuestNode has refreshed the node panel.
    /// </summary>
    void AddQuestTransition_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (selectedQuestNode == null || QuestTransitionTarget.SelectedItem is not WorldForge.Core.QuestNode)
        {
            Status("Choose a destination node first");
            return;
        }
        Record("Add quest branch");
        var transition = ReadQuestTransition(new WorldForge.Core.QuestTransition());
        selectedQuestNode.Transitions.Add(transition);
        selectedQuestTransition = transition;
        Changed(true);
        LoadQuestNode();
        QuestTransitionList.SelectedItem = transition;
        DrawQuestGraph();
        ValidateNow();
    }

    /// <summary>
    /// Unlike Add, this returns without any status message when no branch or destination is
    /// selected.
    /// </summary>
    void ApplyQuestTransition_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (selectedQuestTransition == null || QuestTransitionTarget.SelectedItem is not WorldForge.Core.QuestNode)
        {
            return;
        }
        Record("Edit quest branch");
        ReadQuestTransition(selectedQuestTransition);
        Changed(true);
        LoadQuestNode();
        QuestTransitionList.SelectedItem = selectedQuestTransition;
        DrawQuestGraph();
        ValidateNow();
    }

    /// <summary>
    /// Clearing selectedQuestTransition makes later Apply and Remove clicks return early until
    /// another branch is chosen.
    /// </summary>
    void RemoveQuestTransition_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (selectedQuestNode == null || selectedQuestTransition == null)
        {
            return;
        }
        Record("Remove quest branch");
        selectedQuestNode.Transitions.Remove(selectedQuestTransition);
        selectedQuestTransition = null;
        Changed(true);
        LoadQuestNode();
        DrawQuestGraph();
        ValidateNow();
    }

    /// <summary>
    /// Redraws the whole graph from selectedQuest. All edges are added before any card, and a WPF
    /// Canvas paints later children on top, so lines and labels sit under the cards. An empty
    /// canvas is left when no quest is selected.
    /// </summary>
    void DrawQuestGraph()
    {
        if (QuestGraphCanvas == null)
        {
            return;
        }
        QuestGraphCanvas.Children.Clear();
        if (selectedQuest == null)
        {
            return;
        }
        foreach (var node in selectedQuest.Nodes)
        {
            foreach (var transition in node.Transitions)
            {
                // Branches whose TargetNodeId matches no node in this quest are skipped, so they
                // draw nothing.
                var target = selectedQuest.Nodes.FirstOrDefault(x => x.Id == transition.TargetNodeId);
                if (target == null)
                {
                    continue;
                }
                // The 155 and 29 match the 155×58 card below: an edge runs from the middle of the
                // source card's right side to the middle of the target card's left side. With
                // source at (0,0) and target at (300,100), the line goes from (155,29) to
                // (300,129).
                var sourceX = node.GraphX + 155; var sourceY = node.GraphY + 29; var targetX = target.GraphX; var targetY = target.GraphY + 29;
                QuestGraphCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = sourceX, Y1 = sourceY, X2 = targetX, Y2 = targetY,
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(49, 215, 229)),
                    StrokeThickness = 2, Opacity = 0.75
                });
                var label = new System.Windows.Controls.TextBlock
                {
                    Text = transition.Label,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 181, 71)),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 8, 17, 31)),
                    FontSize = 10, Padding = new System.Windows.Thickness(3, 1, 3, 1)
                };
                // The label is centered on the edge midpoint, shifted 25 left and 13 up. For the
                // example above, the midpoint (227.5,79) puts the label at (202.5,66).
                System.Windows.Controls.Canvas.SetLeft(label, (sourceX + targetX) / 2 - 25);
                System.Windows.Controls.Canvas.SetTop(label, (sourceY + targetY) / 2 - 13);
                QuestGraphCanvas.Children.Add(label);
            }
        }
        foreach (var node in selectedQuest.Nodes)
        {
            // Each node kind has its own border color. Any kind not listed here, including the
            // start kind, gets the dark blue default.
            var color = node.Kind switch
            {
                WorldForge.Core.QuestNodeKind.Objective => System.Windows.Media.Color.FromRgb(40, 215, 161),
                WorldForge.Core.QuestNodeKind.Dialogue => System.Windows.Media.Color.FromRgb(125, 107, 255),
                WorldForge.Core.QuestNodeKind.Choice => System.Windows.Media.Color.FromRgb(49, 215, 229),
                WorldForge.Core.QuestNodeKind.Fail => System.Windows.Media.Color.FromRgb(255, 94, 138),
                WorldForge.Core.QuestNodeKind.Reward => System.Windows.Media.Color.FromRgb(255, 181, 71),
                _ => System.Windows.Media.Color.FromRgb(38, 67, 101)
            };
            // The quest's start node gets a ▶ prefix before its kind; the node name goes on the
            // second line.
            var text = new System.Windows.Controls.TextBlock
            {
                Text = $"{(selectedQuest.StartNodeId == node.Id ? "▶ " : "")}{node.Kind}\n{node.Name}",
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(8, 5, 6, 4)
            };
            // The selected node is found by reference and gets a thicker border. Tag carries the
            // node so the mouse handlers can recover it from the card.
            var card = new System.Windows.Controls.Border
            {
                Width = 155, Height = 58, CornerRadius = new System.Windows.CornerRadius(8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 31, 50)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(color),
                BorderThickness = new System.Windows.Thickness(ReferenceEquals(node, selectedQuestNode) ? 3 : 1.5),
                Child = text, Tag = node, Cursor = System.Windows.Input.Cursors.SizeAll,
                ToolTip = "Click to select. Drag to arrange this persistent quest node."
            };
            // Handlers are attached to each new card on every redraw. Cards from the previous draw
            // are removed by the Clear above.
            card.MouseLeftButtonDown += QuestNodeCard_MouseLeftButtonDown;
            card.MouseMove += QuestNodeCard_MouseMove;
            card.MouseLeftButtonUp += QuestNodeCard_MouseLeftButtonUp;
            System.Windows.Controls.Canvas.SetLeft(card, node.GraphX);
            System.Windows.Controls.Canvas.SetTop(card, node.GraphY);
            QuestGraphCanvas.Children.Add(card);
        }
    }

    /// <summary>
    /// Starts a possible drag and selects the node. The canvas point and the node's position are
    /// saved so moves can be measured from the original position.
    /// </summary>
    void QuestNodeCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Border card || card.Tag is not WorldForge.Core.QuestNode node)
        {
            return;
        }
        draggedQuestNode = node;
        selectedQuestNode = node;
        questDragStart = e.GetPosition(QuestGraphCanvas);
        questDragOriginX = node.GraphX;
        questDragOriginY = node.GraphY;
        questDragRecorded = false;
        // Setting SelectedItem to the item already selected raises no SelectionChanged in WPF, so
        // in that case the node panel is reloaded directly.
        if (!ReferenceEquals(QuestNodeList.SelectedItem, node))
        {
            QuestNodeList.SelectedItem = node;
        }
        else
        {
            LoadQuestNode();
        }
        // Capturing the mouse keeps move and button-up events coming to this card even when the
        // pointer leaves it. Handled stops the press from also reaching the canvas.
        card.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Moves the pressed card while the left button is held.
    /// </summary>
    void QuestNodeCard_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (draggedQuestNode == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || sender is not System.Windows.Controls.Border card)
        {
            return;
        }
        var position = e.GetPosition(QuestGraphCanvas);
        var deltaX = position.X - questDragStart.X;
        var deltaY = position.Y - questDragStart.Y;
        // Small jitter is ignored until the pointer has moved 4 pixels in total across both axes.
        // A delta of (2,1) sums to 3 and is ignored; (3,2) sums to 5 and starts the drag. A plain
        // click therefore records nothing.
        if (!questDragRecorded && Math.Abs(deltaX) + Math.Abs(deltaY) < 4)
        {
            return;
        }
        // Record is called only once per drag, on its first real move, not on every mouse event.
        if (!questDragRecorded)
        {
            Record("Move quest graph node");
            questDragRecorded = true;
        }
        // The position is computed from the saved origin plus the total delta, not added step by
        // step. It is clamped so the card stays inside the canvas's Width and Height. Only the
        // card moves here; edges are redrawn on release.
        draggedQuestNode.GraphX = Math.Clamp(questDragOriginX + deltaX, 0, QuestGraphCanvas.Width - card.Width);
        draggedQuestNode.GraphY = Math.Clamp(questDragOriginY + deltaY, 0, QuestGraphCanvas.Height - card.Height);
        System.Windows.Controls.Canvas.SetLeft(card, draggedQuestNode.GraphX);
        System.Windows.Controls.Canvas.SetTop(card, draggedQuestNode.GraphY);
        e.Handled = true;
    }

    /// <summary>
    /// Releases capture and ends the drag.
    /// </summary>
    void QuestNodeCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Border card)
        {
            card.ReleaseMouseCapture();
        }
        // Only a real drag marks the project changed and redraws, so the edges follow the card's
        // new position. A click leaves the project untouched.
        if (questDragRecorded)
        {
            Changed(false);
            DrawQuestGraph();
        }
        draggedQuestNode = null;
        questDragRecorded = false;
        e.Handled = true;
    }

    /// <summary>
    /// Cancelling the dialog returns before Record, so nothing is recorded and nothing changes.
    /// </summary>
    void AddDataSource_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null)
        {
            return;
        }
        var dialog = new DataSourceDialog(new WorldForge.Core.DataSourceDefinition()) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Record("Add data source");
        project.DataSources.Add(dialog.Result);
        DataSourceList.Items.Refresh();
        DataSourceList.SelectedItem = dialog.Result;
        Changed(true);
    }

    /// <summary>
    /// Replaces the selected source with the dialog's result at the same list index. Record runs
    /// only after the dialog is accepted.
    /// </summary>
    void EditDataSource_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || DataSourceList.SelectedItem is not WorldForge.Core.DataSourceDefinition source)
        {
            return;
        }
        var dialog = new DataSourceDialog(source) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Record("Edit data source");
        var index = project.DataSources.IndexOf(source);
        project.DataSources[index] = dialog.Result;
        // Bindings that pointed at the old Id are moved to the result's Id, so they stay attached
        // if the dialog changed the Id.
        foreach (var binding in project.DataBindings.Where(x => x.DataSourceId == source.Id))
        {
            binding.DataSourceId = dialog.Result.Id;
        }
        DataSourceList.Items.Refresh();
        DataSourceList.SelectedItem = dialog.Result;
        Changed(true);
    }

    /// <summary>
    /// Removing a source also deletes every scene binding that uses its Id. The preview is cleared
    /// because it may show the removed source.
    /// </summary>
    void RemoveDataSource_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || DataSourceList.SelectedItem is not WorldForge.Core.DataSourceDefinition source)
        {
            return;
        }
        Record("Remove data source");
        project.DataSources.Remove(source);
        project.DataBindings.RemoveAll(x => x.DataSourceId == source.Id);
        DataSourceList.Items.Refresh();
        DataBindingList.Items.Refresh();
        DataPreview.Clear();
        Changed(true);
        Status("Data source and its scene bindings removed");
    }

    /// <summary>
    /// Shows the selected source's kind, records path and cache time. With no selection, the
    /// previous text is left in place.
    /// </summary>
    void DataSource_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataSourceList.SelectedItem is WorldForge.Core.DataSourceDefinition source)
        {
            DataState.Text = $"{source.Kind} · records: {source.RecordsJsonPath} · cache {source.CacheSeconds}s";
        }
    }

    async void PreviewDataSource_Click(object s, System.Windows.RoutedEventArgs e) => await PreviewDataAsync(false);
    async void CaptureDataSnapshot_Click(object s, System.Windows.RoutedEventArgs e) => await PreviewDataAsync(true);

    /// <summary>
    /// Fetches page 1 of the selected source. With capture true, the client is asked to capture a
    /// snapshot, and the project is then marked changed.
    /// </summary>
    async System.Threading.Tasks.Task PreviewDataAsync(bool capture)
    {
        if (root == null || DataSourceList.SelectedItem is not WorldForge.Core.DataSourceDefinition source)
        {
            return;
        }
        try
        {
            DataState.Text = capture ? "Fetching and capturing snapshot…" : "Fetching page 1…";
            var result = await new WorldForge.Core.DataSourceClient().PreviewAsync(root, source, 1, capture);
            DataPreview.Text = result.Payload.ToJsonString(WorldForge.Core.ProjectJson.Options);
            // The state line names either the fetched source or, when the client answered from a
            // stored snapshot, "offline snapshot".
            DataState.Text = $"{result.Records.Count} record(s) · {(result.FromOfflineSnapshot ? "offline snapshot" : result.Source)}";
            if (capture)
            {
                Record("Capture data snapshot");
                DataSourceList.Items.Refresh();
                Changed(true);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed capture, is shown here; it is not thrown out of the
            // async void click handlers.
            DataState.Text = "FAILED · " + ex.Message;
        }
    }

    /// <summary>
    /// A binding is tied to the current world and entity, so both must be selected. At least one
    /// data source must also exist.
    /// </summary>
    void AddDataBinding_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || world == null || entity == null)
        {
            Status("Select a scene entity before creating a binding");
            return;
        }
        if (project.DataSources.Count == 0)
        {
            Status("Create a data source first");
            return;
        }
        // The binding uses the selected source, or the first source when none is selected. It
        // starts with one empty field mapping for the dialog to fill in.
        var binding = new WorldForge.Core.SceneDataBinding
        {
            WorldId = world.Id,
            EntityId = entity.Id,
            DataSourceId = (DataSourceList.SelectedItem as WorldForge.Core.DataSourceDefinition)?.Id ?? project.DataSources[0].Id,
            Mappings = [new WorldForge.Core.DataFieldMapping()]
        };
        var dialog = new DataBindingDialog(binding, project.DataSources, world, entity) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Record("Add scene data binding");
        project.DataBindings.Add(dialog.Result);
        DataBindingList.Items.Refresh();
        DataBindingList.SelectedItem = dialog.Result;
        Changed(true);
    }

    void EditDataBinding_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || DataBindingList.SelectedItem is not WorldForge.Core.SceneDataBinding binding)
        {
            return;
        }
        // The target world and entity are found by the binding's stored Ids, not by the current
        // selection. If either is gone, the dialog is not opened.
        var targetWorld = project.Worlds.FirstOrDefault(x => x.Id == binding.WorldId);
        var targetEntity = targetWorld?.Entities.FirstOrDefault(x => x.Id == binding.EntityId);
        if (targetWorld == null || targetEntity == null)
        {
            Status("Binding target is missing; run Diagnostics");
            return;
        }
        var dialog = new DataBindingDialog(binding, project.DataSources, targetWorld, targetEntity) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Record("Edit scene data binding");
        // The edited result takes the original's place in the list.
        var index = project.DataBindings.IndexOf(binding);
        project.DataBindings[index] = dialog.Result;
        DataBindingList.Items.Refresh();
        DataBindingList.SelectedItem = dialog.Result;
        Changed(true);
    }

    /// <summary>
    /// Removes only the binding; its data source stays.
    /// </summary>
    void RemoveDataBinding_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || DataBindingList.SelectedItem is not WorldForge.Core.SceneDataBinding binding)
        {
            return;
        }
        Record("Remove scene data binding");
        project.DataBindings.Remove(binding);
        DataBindingList.Items.Refresh();
        Changed(true);
    }

    void Validate_Click(object s, System.Windows.RoutedEventArgs e) => ValidateNow();

    /// <summary>
    /// Runs the validator over the project and root folder and lists one line per issue. Severity
    /// is left-aligned and padded to seven characters, so "Error" becomes "Error  " and lines up
    /// with "Warning".
    /// </summary>
    void ValidateNow()
    {
        if (project == null || root == null)
        {
            return;
        }
        var issues = validator.Validate(project, root);
        DiagnosticsList.ItemsSource = issues.Select(x => $"{x.Severity,-7} {x.Code} · {x.Message}");
        Status(issues.Count == 0 ? "Validation passed with no issues" : $"Validation found {issues.Count} item(s)");
    }

    /// <summary>
    /// Each test builds a new publisher backed by the Windows credential store. The result or the
    /// error goes into the publish log.
    /// </summary>
    async void TestPublish_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (PublishProfile.SelectedItem is not WorldForge.Core.PublishingProfile profile)
        {
            return;
        }
        try
        {
            var message = await new WorldForge.Core.WebsitePublisher(new WorldForge.Core.WindowsCredentialStore()).TestConnectionAsync(profile);
            PublishLog.Items.Add(message);
        }
        catch (Exception ex)
        {
            PublishLog.Items.Add("FAILED · " + ex.Message);
        }
    }

    void AddPublishProfile_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null)
        {
            return;
        }
        // A new profile defaults to a local folder at exports/published, resolved inside the
        // project root.
        var dialog = new PublishingProfileDialog(new WorldForge.Core.PublishingProfile { Name = "New local destination", Kind = WorldForge.Core.PublishKind.LocalFolder, Destination = WorldForge.Core.SafePaths.ResolveWithin(root!, "exports/published") })
        { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            Record("Add publishing profile");
            // The secret is stored before the profile is added.
            StorePublishingSecret(dialog);
            project.PublishingProfiles.Add(dialog.Result);
            PublishProfile.Items.Refresh();
            PublishProfile.SelectedItem = dialog.Result;
            Changed(false);
        }
    }

    void EditPublishProfile_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (project == null || PublishProfile.SelectedItem is not WorldForge.Core.PublishingProfile profile)
        {
            return;
        }
        var dialog = new PublishingProfileDialog(profile) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            Record("Edit publishing profile");
            StorePublishingSecret(dialog);
            var index = project.PublishingProfiles.IndexOf(profile);
            project.PublishingProfiles[index] = dialog.Result;
            PublishProfile.Items.Refresh();
            PublishProfile.SelectedItem = dialog.Result;
            Changed(false);
        }
    }

    /// <summary>
    /// Writes the entered secret under the profile's CredentialKey only when both are non-blank. A
    /// blank secret leaves the store untouched by this call.
    /// </summary>
    static void StorePublishingSecret(PublishingProfileDialog dialog)
    {
        if (!string.IsNullOrWhiteSpace(dialog.Secret) && !string.IsNullOrWhiteSpace(dialog.Result.CredentialKey))
        {
            new WorldForge.Core.WindowsCredentialStore().Set(dialog.Result.CredentialKey, dialog.Secret);
        }
    }

    /// <summary>
    /// A dry run goes straight to PublishCurrent with no confirmation; a real publish asks first.
    /// </summary>
    async void DryRun_Click(object s, System.Windows.RoutedEventArgs e) => await PublishCurrent(true);
    async void Publish_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("Publish the verified production export to this configured destination?", "Publish", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            await PublishCurrent(false);
        }
    }

    /// <summary>
    /// Rollback works only for WordPressConnector profiles. Any other profile, or no selection,
    /// just logs a note.
    /// </summary>
    async void RollbackPublish_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (PublishProfile.SelectedItem is not WorldForge.Core.PublishingProfile profile || profile.Kind != WorldForge.Core.PublishKind.WordPressConnector)
        {
            PublishLog.Items.Add("Rollback is available for WordPress Connector profiles.");
            return;
        }
        if (System.Windows.MessageBox.Show("Restore the previous connector deployment for this destination?", "Roll back deployment", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            var report = await new WorldForge.Core.WebsitePublisher(new WorldForge.Core.WindowsCredentialStore()).RollbackWordPressAsync(profile);
            PublishLog.Items.Add("ROLLBACK COMPLETE · " + report.Destination);
        }
        catch (Exception ex)
        {
            PublishLog.Items.Add("ROLLBACK FAILED · " + ex.Message);
        }
    }

    /// <summary>
    /// Always publishes from exports/production under the project root. The dry flag is passed
    /// through to PublishAsync.
    /// </summary>
    async System.Threading.Tasks.Task PublishCurrent(bool dry)
    {
        if (root == null || PublishProfile.SelectedItem is not WorldForge.Core.PublishingProfile profile)
        {
            return;
        }
        try
        {
            var report = await new WorldForge.Core.WebsitePublisher(new WorldForge.Core.WindowsCredentialStore()).PublishAsync(
                WorldForge.Core.SafePaths.ResolveWithin(root, "exports/production"), profile, dry,
                new System.Progress<(int Percent,string Message)>(x => { BuildProgress.Value = x.Percent; PublishLog.Items.Add(x.Message); }));
            // A report with Success false is logged as FAILED with its file count. Thrown
            // exceptions are logged separately below.
            PublishLog.Items.Add($"{(report.Success ? "COMPLETE" : "FAILED")} · {report.Items.Count} files · {report.Destination}");
        }
        catch (Exception ex)
        {
            PublishLog.Items.Add("FAILED · " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the httpAi configuration with the dialog's result. A non-blank secret is saved to
    /// the credential store under that configuration's CredentialKey.
    /// </summary>
    void ConfigureAi_Click(object s, System.Windows.RoutedEventArgs e)
    {
        var dialog = new AiConfigurationDialog(httpAi) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            httpAi = dialog.Result;
            if (!string.IsNullOrWhiteSpace(dialog.Secret))
            {
                new WorldForge.Core.WindowsCredentialStore().Set(httpAi.CredentialKey, dialog.Secret);
            }
            AiState.Text = "External provider configuration saved; secret stored in Windows Credential Manager.";
        }
    }
}
