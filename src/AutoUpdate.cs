using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
/// <summary>The launcher's start: one game per run, watched by a second run of this program.</summary>
static class AutoUpdate {
 /// <summary>
 /// Taken from this assembly rather than the entry one, so it also holds inside a test host.
 /// </summary>
 internal static readonly string ExecutablePath=typeof(AutoUpdate).Assembly.Location;
 /// <summary>
 /// Set by the --monitor-game run, whose standard output the launcher that started it reads.
 /// </summary>
 internal static bool WatchAfterLaunch;
 [STAThread]
 static int Main(string[] args){
  AppDomain.CurrentDomain.UnhandledException+=(sender,e)=>LauncherDiagnostics.Failure("unhandled",e.ExceptionObject as Exception);
  LauncherDiagnostics.Start(args); string mode=LauncherDiagnostics.Mode(args);
  if(mode=="--monitor-game"){ WatchAfterLaunch=true; using(Process game=Process.GetProcessById(int.Parse(args[2]))) GameStartupMonitor.Observe(game); return 0; }
  if(mode=="--support-automatic"){ SupportReport.Collect(int.Parse(args[2])); return 0; }
  using(LauncherWindowLease lease=new LauncherWindowLease(LauncherDiagnostics.GameRoot)){
   if(!lease.Owner){ lease.RequestActivation(); return 0; }
   string language;
   using(Timer timer=new Timer{Interval=250,Enabled=true}){
    timer.Tick+=delegate{ if(lease.ActivationRequested()) foreach(Form form in Application.OpenForms) form.Activate(); };
    Application.EnableVisualStyles();
    if(!ProgramSharingPreference.Remembered()){ using(ProgramSharingNotice notice=new ProgramSharingNotice()) if(notice.ShowDialog()!=DialogResult.Yes) return 0; ProgramSharingPreference.Remember(); }
    // Preview shows the dialog only: nothing is saved and no game starts.
    language=LaunchLanguage.Select(mode=="--preview-launcher"); if(language==null||mode=="--preview-launcher") return 0;
   }
   string root=LauncherDiagnostics.GameRoot; int pid;
   ProcessStartInfo client=new ProcessStartInfo(Path.Combine(root,"SO3D.exe")){UseShellExecute=false,WorkingDirectory=root}; LaunchLanguage.Apply(client,language);
   using(Process game=Process.Start(client)) pid=game.Id;
   // The watching run goes on after this one returns, as GameStartupMonitor.Publish expects.
   Process monitor=Process.Start(new ProcessStartInfo(ExecutablePath,"--monitor-game \""+root+"\" "+pid){UseShellExecute=false,RedirectStandardOutput=true});
   return GameStartupMonitor.BackendResult(monitor,true,"--monitor-game");
  }
 }
}
