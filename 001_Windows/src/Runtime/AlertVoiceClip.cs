/*
 * Builds the on-disk cache path for alert voice clips and opens each prompt's clip embedded in
 * this assembly, throwing when it is absent.
 */
using System;
using System.IO;
using EvviRa.MerchantTerminal.Runtime;
namespace EvviRa.MerchantTerminal.Windows.Runtime {
internal static class AlertVoiceCacheLayout{
 /// <summary>
 /// The assembly version is a path segment, so each version gets its own cache folder.
 /// </summary>
 public static string ResolveDirectory(string localAppData){return Path.Combine(localAppData,"EvviRa","MerchantTerminal","alert-voice",typeof(AlertVoiceClip).Assembly.GetName().Version.ToString());}
 public static string ResolvePath(string localAppData,AlertVoicePrompt prompt){return Path.Combine(ResolveDirectory(localAppData),prompt.Id+".mp3");}
}
internal static class AlertVoiceClip{
 public static Stream Open(AlertVoicePrompt prompt){return typeof(AlertVoiceClip).Assembly.GetManifestResourceStream("EvviRa.MerchantTerminal.Windows.AlertVoice."+prompt.Id+".mp3")??throw new InvalidOperationException("bundled alert audio is missing: "+prompt.Id);}
}
}
