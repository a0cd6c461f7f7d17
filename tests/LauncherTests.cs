/*
 * Drives the launcher's Windows Forms dialogs and its support-automatic mode end to end. Dialog
 * tests arm OnShown before the blocking call, so that a timer can act on the dialog once it is
 * showing. The language test also writes to the current user's registry. The support test starts
 * the built launcher as a child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class LauncherTests {
 /// <summary>Acts on the newest open form once the dialog that is about to open is showing.</summary>
 static void OnShown(Action<Form> act) { var timer = new Timer { Interval = 200, Enabled = true }; timer.Tick += delegate { timer.Dispose(); act(Application.OpenForms[Application.OpenForms.Count - 1]); }; }

 [Fact] public void SelectPicksEnglishAndRemembersIt() {
  // PreferenceKey is a private constant read by reflection so the test uses the same registry path
  // as LaunchLanguage; seeding th first shows that choosing English overwrites an earlier value.
  string preference = (string)typeof(LaunchLanguage).GetField("PreferenceKey", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
  using (RegistryKey key = Registry.CurrentUser.CreateSubKey(preference)) key.SetValue("ClientLanguage", "th");
  OnShown(form => { form.Controls.OfType<RadioButton>().Single(r => r.Text.StartsWith("English")).Checked = true; ((Button)form.AcceptButton).PerformClick(); });
  Assert.Equal("en", LaunchLanguage.Select(false));
  using (RegistryKey key = Registry.CurrentUser.OpenSubKey(preference)) Assert.Equal("en", key.GetValue("ClientLanguage"));
 }

 [Fact] public void NoticeAnswersNoToEnterAndEscape() {
  foreach (Keys pressed in new[] { Keys.Enter, Keys.Escape }) using (var notice = new ProgramSharingNotice()) {
   // ProcessDialogKey is protected, so reflection stands in for a real key press; both Enter and
   // Escape must close the notice with No.
   OnShown(form => typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { pressed }));
   Assert.Equal(DialogResult.No, notice.ShowDialog());
  }
 }

 [Fact] public void SupportAutomaticPacksStatusOnceGameHasEnded() {
  string root = DiagnosticsTests.NewFolder(), logs = LauncherDiagnostics.FallbackFolder(root); Directory.CreateDirectory(logs);
  File.WriteAllText(Path.Combine(logs, "last-launch.txt"), "stage=GAME_PROCESS_EXIT");
  // Waiting for the process before reading its Id gives a pid whose process has already ended, so
  // support mode sees the game as finished.
  int pid; using (Process ended = Process.Start("true")) { ended.WaitForExit(); pid = ended.Id; }
  // Waits at most sixty seconds; afterwards the archive must hold only the status file written
  // above.
  using (Process run = Process.Start(new ProcessStartInfo(AutoUpdate.ExecutablePath, "--support-automatic \"" + root + "\" " + pid) { UseShellExecute = false })) Assert.True(run.WaitForExit(60000));
  using (var zip = new ZipArchive(File.OpenRead(Path.Combine(logs, "support-report.zip"))))
   Assert.Equal(new[] { "last-launch.txt" }, zip.Entries.Select(e => e.FullName));
 }
}
