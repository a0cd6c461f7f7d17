/// <summary>
/// Gives one launcher UI per install root: a named mutex marks the owning process, and a named
/// auto-reset event lets other launchers ask it to come forward; disposing releases ownership.
/// </summary>
internal sealed class LauncherWindowLease : System.IDisposable {
    private readonly System.Threading.Mutex mutex;
    private readonly System.Threading.EventWaitHandle activate;
    internal bool Owner { get; private set; }
    internal LauncherWindowLease(string root) {
        string hash;
        // Full path, trailing slashes trimmed and lower-cased, so "C:\App\" and "c:\app" hash to
        // the same names.
        using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create()) hash = System.BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.Unicode.GetBytes(System.IO.Path.GetFullPath(root).TrimEnd('\\', '/').ToLowerInvariant()))).Replace("-", "");
        mutex = new System.Threading.Mutex(false, "Local\\AlvaTraLauncherUi-" + hash);
        activate = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\AlvaTraLauncherFocus-" + hash);
        // A zero timeout never blocks, and an abandoned mutex still counts as acquired.
        try { Owner = mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { Owner = true; }
    }
    internal void RequestActivation() { activate.Set(); }
    /// <summary>
    /// Auto-reset, so a true result consumes the signal.
    /// </summary>
    internal bool ActivationRequested() { return activate.WaitOne(0); }
    public void Dispose() {
        if (Owner) { mutex.ReleaseMutex(); Owner = false; }
        activate.Dispose(); mutex.Dispose();
    }
}
