/*
 * Watches a launched game process and reports how its startup went. CreateObservation duplicates
 * the process handle, and Observe polls that handle every 500 ms. While polling, it uses
 * VisibleGameWindow to look for a qualifying window and logs through LauncherDiagnostics. It
 * publishes a window-ready, timeout or failed receipt line through Publish, which writes to
 * ReceiptOverride or to standard output. On the reading side, BackendResult consumes a backend's
 * output: it passes phase and PatchProgress lines to callbacks and turns the first receipt it sees
 * into a result code through ReceiptResult.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.Runtime.InteropServices; using System.Text;
// Detached watcher: a duplicated handle keeps the game process observable after the creating Process object is released.
internal static class GameStartupMonitor {
 /// <summary>
 /// Holds the duplicated handle and the pid. Dispose closes the handle and zeroes it, so a second
 /// Dispose does nothing. Access is the rights mask requested from DuplicateHandle.
 /// </summary>
 internal sealed class Observation : IDisposable { internal const uint Access = 0x00100000 | 0x00001000; internal IntPtr Handle; internal int Id; public void Dispose() { if (Handle != IntPtr.Zero) { CloseHandle(Handle); Handle = IntPtr.Zero; } } }
 internal static Action<string> ReceiptOverride;
 internal static Observation CreateObservation(Process game, bool releaseCreator) {
  var current = GetCurrentProcess(); int pid = game.Id;
  // Copies game.Handle into this process with only the Access rights; failure throws with the
  // Win32 error and leaves the Process open.
  IntPtr handle; if (!DuplicateHandle(current, game.Handle, current, out handle, Observation.Access, false, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
  // With releaseCreator, the Process object is closed and only the returned Observation keeps the
  // process reachable; without it, both stay open.
  if (releaseCreator) game.Close(); return new Observation { Handle = handle, Id = pid };
 }
 // Exclude the startup splash; only visible, unowned, game-sized windows of the process count.
 internal static IntPtr VisibleGameWindow(int id, bool requireSingle = false) { IntPtr found = IntPtr.Zero;
  // With requireSingle false, the callback returns false on the first match, which stops
  // enumeration and returns that window. With requireSingle true, enumeration continues, and a
  // second match clears found and stops, so the result is nonzero only when exactly one window
  // qualifies.
  EnumWindows((window, state) => { uint owner; GetWindowThreadProcessId(window, out owner);
   NativeRectangle rect;
   // Size is judged on the client area: a 1280x720 client passes, while a 600x400 one fails the
   // 640 width minimum.
   if ((int)owner == id && IsWindowVisible(window) && GetWindow(window, 4) == IntPtr.Zero && GetClientRect(window, out rect) && rect.Right - rect.Left >= 640 && rect.Bottom - rect.Top >= 360) {
    var className = new System.Text.StringBuilder(256); GetClassName(window, className, className.Capacity);
    if (!GameWindowClassAllowed(className.ToString())) return true;
    if (found != IntPtr.Zero) { found = IntPtr.Zero; return false; }
    found = window; return requireSingle; }
   return true; }, IntPtr.Zero); return found;
 }
 internal static bool GameWindowClassAllowed(string name) {
  // Null or empty class names are refused, as well as the one splash class, which is compared
  // ordinally and case-sensitively.
  return !string.IsNullOrEmpty(name) && !name.Equals("SO3D.CrystalShield.Splash", StringComparison.Ordinal);
 }
 internal static void Publish(string receipt) {
  if (ReceiptOverride != null) { ReceiptOverride(receipt); return; }
  if (!AutoUpdate.WatchAfterLaunch) return;
  // Flushing sends the line to a reading parent at once; if the pipe is gone, the failure is
  // logged instead of escaping the monitor.
  try { Console.WriteLine(receipt); Console.Out.Flush(); }
  catch (System.IO.IOException) { LauncherDiagnostics.Record("GAME_MONITOR_UI_DISCONNECTED"); }
  catch (ObjectDisposedException) { LauncherDiagnostics.Record("GAME_MONITOR_UI_DISCONNECTED"); }
 }
 internal static int ReceiptResult(string receipt) {
  // prefixes and results are parallel arrays. The text after a matched prefix must be digits only,
  // because NumberStyles.None rejects signs and spaces, and must be a positive pid. For example,
  // "SEAL_GAME_STARTUP_TIMEOUT pid=4120" gives 13, while "SEAL_GAME_WINDOW_READY pid=0" or an
  // unmatched line gives -1.
  string[] prefixes = { "SEAL_GAME_WINDOW_READY pid=", "SEAL_GAME_STARTUP_TIMEOUT pid=", "SEAL_GAME_STARTUP_FAILED pid=", "SEAL_UPDATE_WORKER_READY pid=" };
  int[] results = { 0, 13, 12, 10 };
  for (int i = 0; i < prefixes.Length; i++) if (receipt.StartsWith(prefixes[i], StringComparison.Ordinal)) { int pid;
    return int.TryParse(receipt.Substring(prefixes[i].Length), NumberStyles.None, CultureInfo.InvariantCulture, out pid) && pid > 0 ? results[i] : -1; }
  return -1;
 }
 internal static bool IsPhase(string value) { return value == "checking" || value == "checking-game" || value == "waiting-updater" || value == "downloading" || value == "updating" || value == "restarting-launcher" || value == "verifying" || value == "launching"; }
 // Keep reading backend lifecycle output until a receipt supplies the result or the backend exits.
 internal static int BackendResult(System.Diagnostics.Process process, bool monitor, string mode, Action<string> onPhase = null, Action<PatchProgress> onProgress = null) {
  if (monitor) { string line;
   while ((line = process.StandardOutput.ReadLine()) != null) {
    if (line.StartsWith("SEAL_LAUNCH_PHASE ", StringComparison.Ordinal)) { string value = line.Substring("SEAL_LAUNCH_PHASE ".Length); if (IsPhase(value) && onPhase != null) onPhase(value); continue; }
    PatchProgress progress; if (PatchProgress.TryParse(line, out progress)) { if (onProgress != null) onProgress(progress); continue; }
    int receiptResult = ReceiptResult(line);
    // A receipt ends reading at once and is returned without waiting for the backend to exit.
    if (receiptResult >= 0) { LauncherDiagnostics.Record("BACKEND_HANDOFF mode=" + mode + " " + line + " monitor_pid=" + process.Id); return receiptResult; }
  } }
  process.WaitForExit(); LauncherDiagnostics.Record("BACKEND_EXIT mode=" + mode + " code=" + process.ExitCode);
  // A clean monitored exit of a launching mode becomes 2: mode "--apply" exiting 0 returns 2,
  // while "--check" exiting 0, or any nonzero code, returns the code unchanged. Unmonitored runs
  // return the raw exit code.
  return monitor && mode != "--update-only" && mode != "--check" && mode != "--verify-local" && process.ExitCode == 0 ? 2 : process.ExitCode;
 }
 internal static string ExitDescription(uint code) {
  switch (code) {
   case 0: return "normal_exit";
   case 0xC0000005: return "access_violation";
   case 0xC0000135: return "missing_runtime_or_dll";
   case 0xC000007B: return "invalid_image_or_architecture";
   case 0xC0000142: return "dll_initialization_failed";
   case 0xE0526401: return "patch_closed_unresponsive_game";
   default: return "inspect_guard_and_game_events";
  }
 }
 internal static void Observe(Process game) {
  using (Observation owned = CreateObservation(game, false)) Observe(owned);
 }
 internal static bool TryGetCreationTime(IntPtr handle, out long created) {
  long exited, kernel, user; return GetProcessTimes(handle, out created, out exited, out kernel, out user);
 }
 static void RecordExit(int pid, IntPtr handle, long elapsedMilliseconds, bool window) {
  uint code; if (!GetExitCodeProcess(handle, out code)) throw new Win32Exception(Marshal.GetLastWin32Error());
  string detail = "code=0x" + code.ToString("X8") + " reason=" + ExitDescription(code) + " elapsed_ms=" + elapsedMilliseconds + " window_observed=" + window;
  LauncherDiagnostics.Record("GAME_PROCESS_EXIT pid=" + pid + " " + detail);
  // A snapshot with stage GAME_PROCESS_EXIT makes LauncherDiagnostics.Failure stop writing
  // snapshots, so later errors do not overwrite this exit status.
  LauncherDiagnostics.Snapshot("GAME_PROCESS_EXIT", pid, detail);
 }
 internal static int ObserveExit(int pid, IntPtr handle, long created, bool window) {
  if (WaitForSingleObject(handle, uint.MaxValue) != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
  // Elapsed time runs from the process creation FILETIME to now and is clamped at zero, so a
  // creation time ahead of the clock gives 0 ms.
  TimeSpan elapsed = DateTime.UtcNow - DateTime.FromFileTimeUtc(created);
  RecordExit(pid, handle, Math.Max(0, (long)elapsed.TotalMilliseconds), window);
  return 0;
 }
 internal static void Observe(Observation game, int startupTimeoutMilliseconds = 60000, Func<Observation, bool, bool> detach = null) {
  var stopwatch = Stopwatch.StartNew(); bool sawWindow = false, reportedTimeout = false, windowProblem = false;
  try {
   LauncherDiagnostics.Record("GAME_MONITOR_BEGIN pid=" + game.Id);
   LauncherDiagnostics.Snapshot("GAME_STARTED", game.Id, "Waiting for a visible game window; login is not yet confirmed.");
   SupportReport.Schedule(LauncherDiagnostics.GameRoot, game.Id);
   uint wait;
   // The loop runs while the 500 ms wait times out (258), and ends when the process exits or the
   // wait fails.
   while ((wait = WaitForSingleObject(game.Handle, 500)) == 258) {
    // The window search runs until a window is seen and is abandoned after its first exception;
    // exit monitoring carries on either way.
    if (!sawWindow && !windowProblem) try { if (VisibleGameWindow(game.Id, false) != IntPtr.Zero) {
      sawWindow = true; LauncherDiagnostics.Record("GAME_WINDOW_OBSERVED pid=" + game.Id + " elapsed_ms=" + stopwatch.ElapsedMilliseconds);
      LauncherDiagnostics.Snapshot("GAME_WINDOW_OBSERVED", game.Id, "A game-sized window exists; login is not yet confirmed.");
      // A window found after the timeout receipt is still logged but not published, so the reader
      // gets no second receipt.
      if (!reportedTimeout) Publish("SEAL_GAME_WINDOW_READY pid=" + game.Id);
      // When detach returns true, observation ends without waiting for exit, and the Observation
      // is not disposed here.
      if (detach != null && detach(game, true)) return; } }
    catch (Exception windowError) { windowProblem = true; LauncherDiagnostics.Record("GAME_WINDOW_STATUS_UNAVAILABLE pid=" + game.Id + " type=" + windowError.GetType().Name + "; process exit monitoring continues"); }
    // The timeout is reported once, and only while no window has been seen. With the default 60000
    // ms, a process still windowless after a minute gets the timeout receipt and goes on being
    // watched unless detach returns true.
    if (!sawWindow && !reportedTimeout && stopwatch.ElapsedMilliseconds >= startupTimeoutMilliseconds) {
     reportedTimeout = true;
     LauncherDiagnostics.Record("GAME_NO_VISIBLE_WINDOW pid=" + game.Id + " elapsed_ms=" + stopwatch.ElapsedMilliseconds);
     LauncherDiagnostics.Snapshot("GAME_NO_VISIBLE_WINDOW", game.Id, "Process is still running without a game-sized window. Read client.log.");
     Publish("SEAL_GAME_STARTUP_TIMEOUT pid=" + game.Id);
     if (detach != null && detach(game, false)) return;
    }
   }
   if (wait != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
   RecordExit(game.Id, game.Handle, stopwatch.ElapsedMilliseconds, sawWindow);
   // A failed receipt goes out only when neither window-ready nor timeout did, for example when
   // the process exits after 3 seconds without a window.
   if (!sawWindow && !reportedTimeout) Publish("SEAL_GAME_STARTUP_FAILED pid=" + game.Id);
  } catch (Exception error) { LauncherDiagnostics.Failure("game_monitor", error); if (!sawWindow && !reportedTimeout) Publish("SEAL_GAME_STARTUP_FAILED pid=" + game.Id); }
 }
 [StructLayout(LayoutKind.Sequential)] struct NativeRectangle { internal int Left, Top, Right, Bottom; }
 [DllImport("kernel32.dll", SetLastError = true)] static extern bool DuplicateHandle(IntPtr fromProcess, IntPtr handle, IntPtr toProcess, out IntPtr duplicate, uint access, bool inherit, uint options);
 [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
 [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
 [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(IntPtr handle, out uint code);
 [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr handle, out long created, out long exited, out long kernel, out long user);
 [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
 [DllImport("user32.dll")] static extern bool EnumWindows(WindowCallback callback, IntPtr state);
 [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
 [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out NativeRectangle rectangle);
 [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint command);
 [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);
 delegate bool WindowCallback(IntPtr window, IntPtr state);
}
