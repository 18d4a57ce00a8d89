/*
 * Plain data holders for the saved local state, the assistant detection, the skill install
 * receipts and the comparison of an installed skill against the bundled one.
 */
using System.Collections.Generic;

namespace CalraDex
{
 sealed class LocalState
 {
  public bool SkillFilesInstalled,InstallationComplete;
  public string AppVersion="0.1.0-preview.32",ProductVersion="0.4.7",Workspace="",AssistantExe="",AssistantVersion="",SkillPath="",LastSkillBackupPath="",AssistantSessionCheck="not_run",ModelAcceptance="not_run",InstalledAt="";
 }
 sealed class Detection { public bool CanInstall,IsRunning; public string Exe="",Version="",Skills="",Detail="",Source=""; }
 sealed class SkillReceipt
 {
  public string Owner="Galsalia",Target="",Version="",InstalledAt="";
  public Dictionary<string,string> Files=new Dictionary<string,string>();
 }
 sealed class SkillAssessment
 {
  public bool Exists,RequiresConsent,SameContent,Downgrade;
  public int ChangedFiles,AddedFiles,ExtraFiles;
  /// <summary>
  /// The text "未标注" marks a skill with no version, and the product center compares against this
  /// exact text.
  /// </summary>
  public string Target="",CurrentVersion="未标注";
  public Dictionary<string,string> Files=new Dictionary<string,string>();
 }
}
