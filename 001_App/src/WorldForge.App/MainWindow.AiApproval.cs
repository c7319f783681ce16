/*
 * Approves an AI generation job that is waiting for approval. It requires a licence, imports the
 * job's output file as a project asset and records an attribution that carries the provider, the
 * capability and the output hash. It then marks the job accepted and refreshes the asset and job
 * views.
 */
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
  // Returns silently unless the project, root and job all exist, the job is AwaitingApproval, and
  // OutputAssetId still names an existing file path.
  if(project is null||root is null||aiJob is null||aiJob.State!=AiJobState.AwaitingApproval||!File.Exists(aiJob.OutputAssetId))return;
  if(string.IsNullOrWhiteSpace(AiLicence.Text)){AiState.Text="APPROVAL BLOCKED · Confirm the asset licence before import.";return;}
  AiGenerationRecord job=aiJob;string source=job.OutputAssetId,creator=AiCreator.Text.Trim(),licence=AiLicence.Text.Trim(),sourceUrl=AiSourceUrl.Text.Trim();
  // The button stays disabled while the import is awaited, which stops a second import of the same
  // job; the finally block re-enables it even when the import throws.
  UIElement button=(UIElement)sender;button.IsEnabled=false;
  AssetRecord asset;
  try{asset=await importer.ImportAsync(root,source,licence,creator,default);}finally{button.IsEnabled=true;}
  // If the import throws, nothing below runs, so neither the project nor the job changes.
  project.Assets.Add(asset);
  project.Attributions.Add(new AttributionRecord{AssetId=asset.Id,Creator=creator,Licence=licence,SourceUrl=sourceUrl,Notice=$"{job.ProviderId} · {job.Capability} · SHA-256 {job.OutputSha256}"});
  // From here on, OutputAssetId holds the imported asset's id instead of the source file path.
  job.Creator=creator;job.Licence=licence;job.SourceUrl=sourceUrl;job.OutputAssetId=asset.Id;
  ai.Accept(job.Id);
  RefreshAssets();
  RefreshAiJobs(job);
  Changed(false);
 }
}
