/*
 * Plays a bundled alert prompt through MCI string commands on a background STA thread, and reports
 * exactly one result to the caller's callback for each accepted Play call. Each Play cancels the
 * previous playback and gets a fresh numbered alias. The gate lock protects the shared alias,
 * cancellation and disposed state. The separate playbackGate makes the audio work of each play run
 * one at a time, so a new clip waits until the previous one has been stopped and closed.
 * AlertVoiceCache writes each prompt's audio to a file under local application data and reuses
 * that path. The internal constructor can replace command execution, mode polling and thread
 * start.
 */
using System;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using EvviRa.MerchantTerminal.Runtime;
namespace EvviRa.MerchantTerminal.Windows.Runtime {
internal sealed class Mp3AlertPlayer:IDisposable{readonly Func<string,int> executeCommand;readonly Func<string,string> getMode;readonly Action<Thread> startWorker;
 CancellationTokenSource cancellation;string activeAlias;int generation;bool disposed;readonly object gate=new object();readonly object playbackGate=new object();
 public Mp3AlertPlayer():this(Mci,null,null){}
 internal Mp3AlertPlayer(Func<string,int> executeCommand,Func<string,string> getMode=null,Action<Thread> startWorker=null){this.executeCommand=executeCommand??throw new ArgumentNullException("executeCommand");this.getMode=getMode??GetMode;this.startWorker=startWorker??(thread=>thread.Start());}
 /// <summary>
 /// A null prompt or callback is ignored with no callback, and after Dispose the result is
 /// Cancelled, reported at once on the calling thread. Pre-incrementing generation makes each alias
 /// unique, so the second call on an instance uses evvira_alert_2. Cancelling the old source is
 /// what makes a playback that is still running end.
 /// </summary>
 public void Play(AlertVoicePrompt prompt,Action<AlertPlaybackResult> completed){if(prompt==null||completed==null)return;string alias;CancellationToken token;CancellationTokenSource source;lock(gate){if(disposed){completed(AlertPlaybackResult.Cancelled);return;}alias="evvira_alert_"+(++generation);if(cancellation!=null)cancellation.Cancel();source=new CancellationTokenSource();cancellation=source;token=cancellation.Token;activeAlias=alias;}
  // Shared state is cleared only if this call's alias is still the active one, so an older
  // playback that finishes late cannot clear a newer one. A cancelled token turns any outcome into
  // Cancelled. The callback runs outside the lock, on the worker thread or, if starting the thread
  // failed, on the caller's thread.
  Action<AlertPlaybackResult> finish=outcome=>{lock(gate){if(string.Equals(activeAlias,alias,StringComparison.Ordinal)){activeAlias=null;cancellation=null;}if(token.IsCancellationRequested)outcome=AlertPlaybackResult.Cancelled;}source.Dispose();completed(outcome);};
  // The mode is polled every 50 ms. "stopped" yields Completed and "playing" keeps waiting. Any
  // other mode, or a failing status query, throws and ends as Failed in the general catch. When
  // the token is cancelled, WaitOne returns true, the loop exits and the throw maps to Cancelled.
  // Once open has succeeded, stop and close are always sent.
  ThreadStart work=()=>{AlertPlaybackResult outcome=AlertPlaybackResult.Failed;try{lock(playbackGate){token.ThrowIfCancellationRequested();string path=AlertVoiceCache.Materialize(prompt);if(executeCommand("open \""+EscapePath(path)+"\" type mpegvideo alias "+alias)!=0)throw new InvalidOperationException("unable to open bundled alert audio");try{token.ThrowIfCancellationRequested();if(executeCommand("play "+alias)!=0)throw new InvalidOperationException("unable to play bundled alert audio");while(!token.WaitHandle.WaitOne(50)){Application.DoEvents();string mode=getMode(alias);if(string.Equals(mode,"stopped",StringComparison.OrdinalIgnoreCase)){outcome=AlertPlaybackResult.Completed;break;}if(!string.Equals(mode,"playing",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("unable to observe bundled alert audio");}token.ThrowIfCancellationRequested();}finally{executeCommand("stop "+alias);executeCommand("close "+alias);}}}catch(OperationCanceledException){outcome=AlertPlaybackResult.Cancelled;}catch(Exception){}finally{finish(outcome);}};
  // The thread is a background thread, so it does not keep the process alive. If creating or
  // starting it throws, the call reports Failed.
  try{Thread thread=new Thread(work){IsBackground=true};thread.SetApartmentState(ApartmentState.STA);startWorker(thread);}catch(Exception){finish(AlertPlaybackResult.Failed);}}
 /// <summary>
 /// Stop does not wait: the worker still running later sees the cancelled token and reports
 /// Cancelled through finish.
 /// </summary>
 public void Stop(){lock(gate){if(cancellation!=null)cancellation.Cancel();cancellation=null;activeAlias=null;}}
 /// <summary>
 /// Setting disposed before calling Stop makes every later Play report Cancelled. Repeated calls
 /// return early.
 /// </summary>
 public void Dispose(){lock(gate){if(disposed)return;disposed=true;}Stop();}
 /// <summary>
 /// Embedded quotes are doubled because the path sits inside double quotes in the open command.
 /// </summary>
 static string EscapePath(string path){return (path??string.Empty).Replace("\"","\"\"");}
 /// <summary>
 /// A non-zero MCI result throws here, and the worker treats that as a failed playback.
 /// </summary>
 static string GetMode(string alias){StringBuilder buffer=new StringBuilder(32);if(mciSendString("status "+alias+" mode",buffer,buffer.Capacity,IntPtr.Zero)!=0)throw new InvalidOperationException("unable to observe bundled alert audio");return buffer.ToString();}
 [System.Runtime.InteropServices.DllImport("winmm.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern int mciSendString(string command,StringBuilder returnValue,int returnLength,IntPtr callback);
 /// <summary>
 /// A missing winmm.dll or entry point maps to -1, which callers treat like any other non-zero MCI
 /// error.
 /// </summary>
 static int Mci(string command){try{return mciSendString(command,null,0,IntPtr.Zero);}catch(DllNotFoundException){return -1;}catch(EntryPointNotFoundException){return -1;}}
}
internal static class AlertVoiceCache{static readonly object Gate=new object();static readonly System.Collections.Generic.IDictionary<string,string> Paths=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
/// <summary>
/// Calls are serialized by Gate. A cached path is reused only while its file still exists;
/// otherwise the path is resolved again from the layout.
/// </summary>
public static string Materialize(AlertVoicePrompt prompt){lock(Gate){string path;if(Paths.TryGetValue(prompt.Id,out path)&&System.IO.File.Exists(path))return path;string localData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);System.IO.Directory.CreateDirectory(AlertVoiceCacheLayout.ResolveDirectory(localData));path=AlertVoiceCacheLayout.ResolvePath(localData,prompt);
// The clip is copied to a uniquely named temp file and then moved into place when the target is
// missing or empty. If a non-empty file appeared in the meantime, the temp copy is discarded. The
// finally block removes any leftover temp file.
if(!System.IO.File.Exists(path)||new System.IO.FileInfo(path).Length==0){string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(System.IO.Stream source=AlertVoiceClip.Open(prompt))using(System.IO.FileStream output=new System.IO.FileStream(temp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){source.CopyTo(output);output.Flush(true);}try{if(System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>0)System.IO.File.Delete(temp);else{if(System.IO.File.Exists(path))System.IO.File.Delete(path);System.IO.File.Move(temp,path);}}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}}
Paths[prompt.Id]=path;return path;}}}
}
