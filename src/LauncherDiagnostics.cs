/*
 * Appends single-line, timestamped launcher records to client.log and keeps a short
 * last-launch.txt status file beside it. The log goes in the game root's logs folder when a probe
 * append succeeds there; otherwise it goes in a per-root folder under LOCALAPPDATA or the temp
 * path, named by HashPath. Each append runs under a per-path named mutex, refuses reparse points
 * and multi-linked files, and rotates the log past 2 MiB. The session id and folder are exported
 * as environment variables for child processes, and a lock serializes writes in this process.
 */
using System; using System.ComponentModel; using System.Threading; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Security.Principal; using System.Runtime.InteropServices; using Microsoft.Win32.SafeHandles;
// Thread-safe bounded diagnostics with an active fallback. Logging must never change update flow.
internal static class LauncherDiagnostics {
 const long Limit = 2L * 1024 * 1024; static readonly object Sync = new object(); static readonly string Run = Session();
 static string root = Path.GetDirectoryName(AutoUpdate.ExecutablePath); static string chosen;
 /// <summary>
 /// Set once a game exit snapshot is written; from then on Failure still logs errors but writes no
 /// snapshot.
 /// </summary>
 static bool specificGameExit;
 [StructLayout(LayoutKind.Sequential)] struct FileInfoNative { public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInfoNative info);
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool MoveFileEx(string from,string to,uint flags);
 /// <summary>
 /// Reuses an inherited session id only if it is exactly 12 lowercase hex digits; otherwise takes
 /// the first 12 digits of a new GUID.
 /// </summary>
 static string Session() { string inherited=Environment.GetEnvironmentVariable("ALVATRA_LOG_SESSION"); return inherited!=null && Regex.IsMatch(inherited,"^[a-f0-9]{12}$") ? inherited : Guid.NewGuid().ToString("N").Substring(0,12); }
 /// <summary>
 /// ASCII letters are lowercased and / becomes \ first, so C:/Game and c:\game hash alike. Both
 /// bytes of each char are mixed in, giving 16 hex digits.
 /// </summary>
 internal static string HashPath(string path) { ulong hash=14695981039346656037UL; foreach(char ch in path){char c=ch; if(c>='A'&&c<='Z')c=(char)(c+32); if(c=='/')c='\\'; hash=(hash^(byte)c)*1099511628211UL; hash=(hash^(byte)(c>>8))*1099511628211UL;} return hash.ToString("x16"); }
 /// <summary>
 /// Walks from the path up through each parent. Only existing components are checked, and any one
 /// with the reparse point attribute rejects the whole path, as do empty and relative paths.
 /// </summary>
 internal static bool SafePath(string path) { if(string.IsNullOrEmpty(path)||!Path.IsPathRooted(path))return false; for(string p=path;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)return false; return true; }
 internal static string FallbackFolder(string gameRoot) { string baseFolder=Environment.GetEnvironmentVariable("LOCALAPPDATA"); if(string.IsNullOrEmpty(baseFolder))baseFolder=Path.GetTempPath(); return Path.Combine(baseFolder,"AlvaTra","Logs",HashPath(gameRoot)); }
 /// <summary>
 /// A null line makes TryAppend a probe that opens or creates client.log without writing; if both
 /// folders fail, the fallback is returned anyway.
 /// </summary>
 internal static string FolderFor(string gameRoot) { foreach(string folder in new[]{Path.Combine(gameRoot,"logs"),FallbackFolder(gameRoot)}) if(TryAppend(Path.Combine(folder,"client.log"),null))return folder; return FallbackFolder(gameRoot); }
 internal static string LogPath { get { lock(Sync) { if(chosen==null)chosen=Path.Combine(FolderFor(root),"client.log");return chosen; } } }
 internal static string GameRoot { get { lock(Sync) { return root; } } }
 /// <summary>
 /// A bare drive such as C: gets its backslash back after trimming, since C: alone names the
 /// drive's current directory. Errors are swallowed so a bad root does not throw to the caller.
 /// </summary>
 internal static void SetGameRoot(string gameRoot) { try { lock(Sync) { root=Path.GetFullPath(gameRoot).TrimEnd('\\','/'); if(root.Length==2&&root[1]==':')root+="\\"; chosen=Path.Combine(FolderFor(root),"client.log"); Environment.SetEnvironmentVariable("ALVATRA_LOG_ROOT",Path.GetDirectoryName(chosen)); Environment.SetEnvironmentVariable("ALVATRA_LOG_SESSION",Run); } Record("GAME_ROOT "+root); } catch {} }
 /// <summary>
 /// Precedence follows this list's order, not the argument order: arguments holding both --check
 /// and --apply give --apply.
 /// </summary>
 internal static string Mode(string[] args) { return new[]{"--support-automatic","--monitor-game","--diagnostics-only","--apply","--play-verified","--verify-local","--launch-local","--check","--update-only","--preview-launcher"}.FirstOrDefault(a=>args.Contains(a))??"interactive"; }
 internal static void Start(string[] args) { SetGameRoot(args.Length>=2&&(args[0]=="--apply"||args[0]=="--support-automatic"||args[0]=="--monitor-game") ? args[1] : root);
  Record("LAUNCHER_ENTRY build=2026112210 mode="+Mode(args)+" executable="+AutoUpdate.ExecutablePath+" os="+Environment.OSVersion.Version+" os64="+Environment.Is64BitOperatingSystem+" process64="+Environment.Is64BitProcess+" clr="+Environment.Version+" admin="+new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)+" log="+LogPath); }
 internal static void Failure(string stage, Exception error) { if(error==null){Record("ERROR stage="+stage+" exception=unknown"); if(!specificGameExit) Snapshot("ERROR "+stage,0,"");return;} Win32Exception win=error as Win32Exception; Record("ERROR stage="+stage+" exception="+error.GetType().Name+" hresult=0x"+error.HResult.ToString("X8")+(win==null?"":" win32="+win.NativeErrorCode)+" message="+error.Message+" stack="+(error.StackTrace??"unavailable")); if(!specificGameExit) Snapshot("ERROR "+stage,0,error.GetType().Name+" hresult=0x"+error.HResult.ToString("X8")+" message="+(error.Message.Length>500?error.Message.Substring(0,500):error.Message)); }
 /// <summary>
 /// The handle is refused if the file has more than one hard link or carries the reparse point
 /// attribute.
 /// </summary>
 static SafeFileHandle Open(string path) { SafeFileHandle handle=CreateFile(path,0x84,0x3,IntPtr.Zero,4,0x200080,IntPtr.Zero); FileInfoNative info; if(handle.IsInvalid||!GetFileInformationByHandle(handle,out info)||info.Links!=1||(info.Attributes&(uint)FileAttributes.ReparsePoint)!=0){handle.Dispose();return null;} return handle; }
 /// <summary>
 /// SafePath is checked again after the directory is created, because creation changes what exists
 /// along the path. Processes writing the same file share one mutex through HashPath. An abandoned
 /// mutex counts as owned, and a 500 ms wait that fails drops the line.
 /// </summary>
 internal static bool TryAppend(string path, string line) { bool own=false; Mutex mutex=null; try { if(!SafePath(path))return false; Directory.CreateDirectory(Path.GetDirectoryName(path)); if(!SafePath(path))return false; mutex=new Mutex(false,@"Local\AlvaTraLog-"+HashPath(path)); try{own=mutex.WaitOne(500);}catch(AbandonedMutexException){own=true;} if(!own)return false; SafeFileHandle first=Open(path);if(first==null)return false;
 // Past the limit, the file is closed and moved to client.previous.log, then client.log is
 // reopened and the current line is written there, so the line that triggered rotation is kept.
 using(var file=new FileStream(first,FileAccess.Write)){ if(file.Length>Limit){ file.Dispose(); string previous=Path.Combine(Path.GetDirectoryName(path),"client.previous.log"); if(!SafePath(previous)||!MoveFileEx(path,previous,1))return false; using(var second=Open(path)){ if(second==null)return false; using(var writer=new StreamWriter(new FileStream(second,FileAccess.Write),new UTF8Encoding(false))) if(line!=null)writer.WriteLine(line); } } else if(line!=null)using(var writer=new StreamWriter(file,new UTF8Encoding(false)))writer.WriteLine(line); }
 return true; } catch { return false; } finally { if(own) try { mutex.ReleaseMutex(); } catch {} if(mutex!=null)mutex.Dispose(); } }
 internal static string AppendFirst(IEnumerable<string> paths, string line) { foreach(string path in paths) if(TryAppend(path,line))return path; return null; }
 /// <summary>
 /// CR, LF and NUL become spaces and the text is cut to 6000 characters, so each record stays one
 /// line. If the current log fails, a successful fallback write switches chosen and the exported
 /// folder for later records.
 /// </summary>
 internal static void Record(string message) { lock(Sync) { try { message=(message??"").Replace('\r',' ').Replace('\n',' ').Replace('\0',' '); if(message.Length>6000)message=message.Substring(0,6000); string full=DateTime.UtcNow.ToString("o")+" pid="+Process.GetCurrentProcess().Id+" run="+Run+" component=launcher "+message; if(!TryAppend(LogPath,full)){ string fallback=Path.Combine(FallbackFolder(root),"client.log"); if(TryAppend(fallback,full)){chosen=fallback;Environment.SetEnvironmentVariable("ALVATRA_LOG_ROOT",Path.GetDirectoryName(fallback));}}} catch {} } }
 /// <summary>
 /// The exit flag is set before any file work, so it holds even if the snapshot write fails.
 /// </summary>
 internal static void Snapshot(string stage, int pid, string detail) { string temp=null; bool complete=false; lock(Sync) { try { if(stage.StartsWith("GAME_PROCESS_EXIT",StringComparison.Ordinal))specificGameExit=true; string folder=Path.GetDirectoryName(LogPath), final=Path.Combine(folder,"last-launch.txt"); if(!SafePath(final))return; temp=Path.Combine(folder,".status-"+Guid.NewGuid().ToString("N")+".tmp");
 // The status goes to a uniquely named temp file, which File.Replace or File.Move then swaps into
 // last-launch.txt. complete marks a temp file that still needs deleting and is cleared once the
 // swap succeeds.
 using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){complete=true;using(var writer=new StreamWriter(stream,new UTF8Encoding(false))){writer.WriteLine("ALVATRA startup status"); writer.WriteLine("updated_utc="+DateTime.UtcNow.ToString("o")); writer.WriteLine("session="+Run); writer.WriteLine("stage="+stage.Replace('\r',' ').Replace('\n',' ')); writer.WriteLine("game_pid="+pid); writer.WriteLine("detail="+detail.Replace('\r',' ').Replace('\n',' ')); writer.WriteLine("log="+LogPath);}} if(!SafePath(final))return; if(File.Exists(final))File.Replace(temp,final,null); else File.Move(temp,final); complete=false; } catch {} finally { if(complete && temp!=null)try{File.Delete(temp);}catch{} } } }
}
