using System;
using System.IO;
using System.Windows;
using WorldForge.Core;
namespace WorldForge.App;
public partial class MainWindow:Window
{
 private static readonly string AppStateFile=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"VALDETIX Software","WorldForge Ultimate","state.json");
 private sealed record CodeDocument(string Key,string Title,string Language){public override string ToString()=>Title;}
 private async void AiApprove_Click(object sender,RoutedEventArgs e)
 {
  if(project is null||root is null||aiJob is null||aiJob.State!=AiJobState.AwaitingApproval||!File.Exists(aiJob.OutputAssetId))return;
  if(string.IsNullOrWhiteSpace(AiLicence.Text)){AiState.Text="APPROVAL BLOCKED · Confirm the asset licence before import.";return;}
  string source=aiJob.OutputAssetId;
  AssetRecord asset=await importer.ImportAsync(root,source,AiLicence.Text.Trim(),AiCreator.Text.Trim(),default);
  project.Assets.Add(asset);
  project.Attributions.Add(new AttributionRecord{AssetId=asset.Id,Creator=AiCreator.Text.Trim(),Licence=AiLicence.Text.Trim(),SourceUrl=AiSourceUrl.Text.Trim(),Notice=$"{aiJob.ProviderId} · {aiJob.Capability} · SHA-256 {aiJob.OutputSha256}"});
  aiJob.Creator=AiCreator.Text.Trim();aiJob.Licence=AiLicence.Text.Trim();aiJob.SourceUrl=AiSourceUrl.Text.Trim();aiJob.OutputAssetId=asset.Id;
  ai.Accept(aiJob.Id);
  RefreshAssets();
  RefreshAiJobs(aiJob);
  Changed(false);
 }
}
