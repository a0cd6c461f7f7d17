/*
 * Tests how the launcher reads line receipts from its backend: progress receipts, mapping receipts
 * to result codes, the publish hook, and reading a running backend's output. Backend starts a
 * shell script with standard output redirected, so BackendResult reads the echoed lines as it
 * would read them from a real backend.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

public class ReceiptTests {
 /// <summary>
 /// The script sits inside double quotes after sh -c, so scripts passed here cannot contain double
 /// quotes themselves.
 /// </summary>
 static Process Backend(string script) { return Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true }); }

 [Fact] public void ProgressReceiptRoundTrips() {
  PatchProgress parsed;
  // 512 of 2048 gives 25 percent, and the parsed receipt must carry that back along with the
  // phase.
  Assert.True(PatchProgress.TryParse(new PatchProgress("downloading", 512, 2048).ToReceipt(), out parsed));
  Assert.Equal("downloading", parsed.Phase); Assert.Equal(25, parsed.Percent);
 }

 [Fact] public void ProgressRefusesMalformedReceipts() {
  PatchProgress parsed;
  // Each case breaks one rule: an unknown phase, a count above the total, a zero total, a negative
  // count, an extra field, a lowercase tag, and an 80-digit total.
  foreach (string receipt in new[] { "SEAL_PATCH_PROGRESS launching 1 2", "SEAL_PATCH_PROGRESS downloading 3 2", "SEAL_PATCH_PROGRESS downloading 1 0", "SEAL_PATCH_PROGRESS downloading -1 2", "SEAL_PATCH_PROGRESS downloading 1 2 3", "seal_patch_progress downloading 1 2", "SEAL_PATCH_PROGRESS downloading 1 " + new string('2', 80) })
   Assert.False(PatchProgress.TryParse(receipt, out parsed), receipt);
 }

 [Fact] public void ReceiptResultAcceptsOnlyPlainPositivePids() {
  // Each known tag has its own code: window ready 0, update worker ready 10, startup failed 12,
  // timeout 13.
  Assert.Equal(0, GameStartupMonitor.ReceiptResult("SEAL_GAME_WINDOW_READY pid=4312"));
  Assert.Equal(13, GameStartupMonitor.ReceiptResult("SEAL_GAME_STARTUP_TIMEOUT pid=4312"));
  Assert.Equal(12, GameStartupMonitor.ReceiptResult("SEAL_GAME_STARTUP_FAILED pid=4312"));
  Assert.Equal(10, GameStartupMonitor.ReceiptResult("SEAL_UPDATE_WORKER_READY pid=4312"));
  // Anything but a plain positive pid right after pid= gives -1, as does a line with no receipt
  // tag.
  foreach (string line in new[] { "SEAL_GAME_STARTUP_TIMEOUT pid= 4312", "SEAL_GAME_STARTUP_TIMEOUT pid=0", "SEAL_GAME_STARTUP_TIMEOUT pid=+4312", "GAME_ROOT /games" })
   Assert.Equal(-1, GameStartupMonitor.ReceiptResult(line));
 }

 [Fact] public void PublishHandsReceiptToOverride() {
  // ReceiptOverride is static, so it is cleared in finally to keep later tests from publishing
  // through this lambda.
  string seen = null; GameStartupMonitor.ReceiptOverride = r => seen = r;
  try { GameStartupMonitor.Publish("SEAL_GAME_WINDOW_READY pid=4312"); } finally { GameStartupMonitor.ReceiptOverride = null; }
  Assert.Equal("SEAL_GAME_WINDOW_READY pid=4312", seen);
 }

 [Fact] public void BackendResultPassesPhaseAndProgressThenReturnsReceiptCode() {
  var phases = new List<string>(); var percents = new List<int>();
  // Only the known phase reaches the phase callback, progress arrives already parsed, and the last
  // receipt, a timeout, makes the result 13.
  using (Process backend = Backend("echo SEAL_LAUNCH_PHASE downloading; echo SEAL_LAUNCH_PHASE unknown; echo SEAL_PATCH_PROGRESS downloading 512 2048; echo SEAL_GAME_STARTUP_TIMEOUT pid=4312"))
   Assert.Equal(13, GameStartupMonitor.BackendResult(backend, true, "--monitor-game", phases.Add, p => percents.Add(p.Percent)));
  Assert.Equal(new[] { "downloading" }, phases); Assert.Equal(new[] { 25 }, percents);
 }

 [Fact] public void BackendExitWithoutReceiptGivesTwoExceptInCheck() {
  // A backend that ends with no result receipt gives 2 in monitor mode, while in --check mode a
  // backend that exits with 0 gives 0.
  using (Process backend = Backend("echo SEAL_LAUNCH_PHASE checking")) Assert.Equal(2, GameStartupMonitor.BackendResult(backend, true, "--monitor-game"));
  using (Process backend = Backend("exit 0")) Assert.Equal(0, GameStartupMonitor.BackendResult(backend, true, "--check"));
 }
}
