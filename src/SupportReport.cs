using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
/// <summary>Packs the launch status and logs once the game has ended, for a player to send to support.</summary>
static class SupportReport {
 /// <summary>
 /// Starts a --support-automatic run of this launcher and does not wait for it. The child inherits the
 /// log session.
 /// </summary>
 internal static void Schedule(string gameRoot,int pid){ using(Process.Start(new ProcessStartInfo(AutoUpdate.ExecutablePath,"--support-automatic \""+gameRoot+"\" "+pid){UseShellExecute=false})){} }
 /// <summary>
 /// HasExited is polled rather than WaitForExit, which does not wait under Mono for a process this one
 /// did not start. A game that is already gone counts as ended. An older report is replaced.
 /// </summary>
 internal static void Collect(int pid){
  try{ using(Process game=Process.GetProcessById(pid)) while(!game.HasExited) System.Threading.Thread.Sleep(1000); }catch(ArgumentException){}
  string folder=Path.GetDirectoryName(LauncherDiagnostics.LogPath), report=Path.Combine(folder,"support-report.zip");
  using(ZipArchive zip=new ZipArchive(File.Create(report),ZipArchiveMode.Create)) foreach(string name in new[]{"last-launch.txt","client.log","client.previous.log"}){ string path=Path.Combine(folder,name); if(!File.Exists(path)) continue;
   // The logs stay open for writing by other launcher runs, so they are read with shared access.
   using(FileStream source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(Stream entry=zip.CreateEntry(name).Open()) source.CopyTo(entry); }
  LauncherDiagnostics.Record("SUPPORT_REPORT path="+report);
 }
}
