/*
 * Exercises the launcher's diagnostics helpers and its window lease: picking a mode from
 * arguments, the status snapshot kept beside the log, the path check, and single ownership with an
 * activation handed across threads. Tests that touch the disk get their own folder from NewFolder.
 * SetGameRoot is called before LogPath is read, because the status file's location is taken from
 * LogPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class DiagnosticsTests {
 /// <summary>
 /// Only builds a unique path under the temp directory from a dash-free GUID; callers create the
 /// folder themselves when they need it.
 /// </summary>
 internal static string NewFolder() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

 /// <summary>
 /// The mode follows a fixed precedence, not argument position: --apply beats an earlier --check,
 /// and a trailing --support-automatic beats a leading --monitor-game; with no known flag the
 /// result is interactive.
 /// </summary>
 [Fact] public void ModeTakesFixedOrderNotArgumentOrder() {
  Assert.Equal("--apply", LauncherDiagnostics.Mode(new[] { "--check", "--apply" }));
  Assert.Equal("--support-automatic", LauncherDiagnostics.Mode(new[] { "--monitor-game", "/games", "1", "--support-automatic" }));
  Assert.Equal("interactive", LauncherDiagnostics.Mode(new[] { "/games" }));
 }

 /// <summary>
 /// Once a snapshot records the game's exit, a later Failure must leave the status file exactly as
 /// written.
 /// </summary>
 [Fact] public void SnapshotWritesStatusThatLaterFailureLeavesAfterGameExit() {
  LauncherDiagnostics.SetGameRoot(NewFolder());
  string status = Path.Combine(Path.GetDirectoryName(LauncherDiagnostics.LogPath), "last-launch.txt");
  LauncherDiagnostics.Snapshot("GAME_PROCESS_EXIT", 4312, "code=0x00000000 reason=normal_exit");
  string written = File.ReadAllText(status);
  Assert.Contains("stage=GAME_PROCESS_EXIT" + Environment.NewLine, written);
  Assert.Contains("game_pid=4312" + Environment.NewLine, written);
  Assert.Contains("detail=code=0x00000000 reason=normal_exit" + Environment.NewLine, written);
  LauncherDiagnostics.Failure("game_monitor", new InvalidOperationException("late"));
  Assert.Equal(written, File.ReadAllText(status));
 }

 [Fact] public void SafePathRefusesRelativeAndLinkedPaths() {
  string folder = NewFolder(), link = folder + "-link"; Directory.CreateDirectory(folder);
  // The link is made with the ln tool, so this test needs a Unix-like host; its target is a real
  // absolute folder, so only the link makes the last path fail.
  using (Process ln = Process.Start("ln", "-s " + folder + " " + link)) ln.WaitForExit();
  Assert.True(LauncherDiagnostics.SafePath(Path.Combine(folder, "client.log")));
  Assert.False(LauncherDiagnostics.SafePath(Path.Combine("logs", "client.log")));
  Assert.False(LauncherDiagnostics.SafePath(Path.Combine(link, "client.log")));
 }

 [Fact] public void SecondLeaseIsNotOwnerAndItsActivationIsSeenOnce() {
  string root = NewFolder();
  using (var first = new LauncherWindowLease(root)) {
   bool secondOwner = true;
   // The second lease is opened on another thread while the first is still held, and Join makes
   // sure its Owner value and request are in place before the asserts.
   var other = new Thread(() => { using (var second = new LauncherWindowLease(root)) { secondOwner = second.Owner; second.RequestActivation(); } });
   other.Start(); other.Join();
   Assert.True(first.Owner); Assert.False(secondOwner);
   // A single request is reported once: the first read returns true and the next false.
   Assert.True(first.ActivationRequested()); Assert.False(first.ActivationRequested());
  }
 }
}
