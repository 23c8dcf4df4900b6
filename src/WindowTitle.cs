/*
 * Keeps one game window's caption set to a fixed text while the game runs, then quits once the
 * game is gone. Given one argument naming an install folder, it polls every half second for a
 * visible window whose title mentions RADMIR or GTA and whose executable lies under that folder.
 * On a match it records the process id, slows polling to three seconds and installs a WinEvent
 * hook that rewrites the caption after each change. If no match appears within 120 seconds, or the
 * tracked process ends, the message loop stops and the hook is released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class WindowTitle
{
    private delegate bool EnumCallback(IntPtr window, IntPtr parameter);
    private delegate void EventCallback(IntPtr hook, uint type, IntPtr window, int objectId, int child, uint thread, uint time);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumCallback callback, IntPtr parameter);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr window, string text);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, EventCallback callback, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);
    /// <summary>
    /// Normalised folder with exactly one trailing separator, so "C:\Game\" cannot prefix-match
    /// "C:\Game2\run.exe".
    /// </summary>
    private static string root;
    /// <summary>
    /// Zero while searching; once set, Scan switches to tracking only this process.
    /// </summary>
    private static uint gamePid;
    private static IntPtr gameWindow;
    private static IntPtr hook;
    /// <summary>
    /// Held in a static field so the garbage collector cannot reclaim the delegate while native
    /// code may still call it.
    /// </summary>
    private static EventCallback callback;
    private static Timer timer;
    private static DateTime started;

    /// <summary>
    /// Returns false when the process cannot be opened or its path cannot be read; the handle is
    /// closed on every path.
    /// </summary>
    private static bool Matches(uint pid)
    {
        // Query through a limited handle so any user can identify the game.
        const uint ProcessQueryLimitedInformation = 0x1000;
        IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return false;
        try
        {
            // Sized for the longest extended-length Windows path; size goes in as capacity and
            // comes back as the written length.
            StringBuilder name = new StringBuilder(32_768);
            int size = name.Capacity;
            return QueryFullProcessImageName(process, 0, name, ref size)
                && Path.GetFullPath(name.ToString()).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseHandle(process); }
    }

    private static void Rename(IntPtr window)
    {
        // Comparing first stops the hook's own SetWindowText from raising a name-change event that
        // would rename again endlessly.
        if (window == IntPtr.Zero || !IsWindowVisible(window)) return;
        StringBuilder current = new StringBuilder(512);
        GetWindowText(window, current, current.Capacity);
        if (current.ToString() != "MAYBE BONUS") SetWindowText(window, "MAYBE BONUS");
    }

    private static void Scan(object sender, EventArgs args)
    {
        // A lookup that throws because the id no longer exists is treated as an exited game.
        if (gamePid != 0)
        {
            try
            {
                using (Process game = Process.GetProcessById((int)gamePid))
                    if (game.HasExited) { Application.Exit(); return; }
            }
            catch { Application.Exit(); return; }
        }
        else if ((DateTime.UtcNow - started).TotalSeconds > 120) { Application.Exit(); return; }

        EnumWindows((window, parameter) =>
        {
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            // Returning true moves on to the next window; once tracking, other processes are
            // skipped.
            if (!IsWindowVisible(window) || (gamePid != 0 && pid != gamePid)) return true;

            StringBuilder text = new StringBuilder(512);
            GetWindowText(window, text, text.Capacity);
            string title = text.ToString();
            if (title.IndexOf("RADMIR", StringComparison.OrdinalIgnoreCase) < 0
                && title.IndexOf("GTA", StringComparison.OrdinalIgnoreCase) < 0
                && title != "MAYBE BONUS") return true;
            // The path check runs only while searching; afterwards the pid filter suffices.
            if (gamePid == 0 && !Matches(pid)) return true;

            gameWindow = window;
            Rename(window);
            if (gamePid == 0)
            {
                gamePid = pid;
                timer.Interval = 3000;
                callback = (h, type, current, objectId, child, thread, time) =>
                {
                    // Object 0 with child 0 means the window itself, so caption changes on its
                    // child objects are ignored.
                    if (current == gameWindow && objectId == 0 && child == 0) Rename(current);
                };
                // Reapply immediately after the game or its overlays set the caption.
                hook = SetWinEventHook(0x800C, 0x800C, IntPtr.Zero, callback, gamePid, 0, 0);
            }
            // Returning false ends enumeration at the first matching window.
            return false;
        }, IntPtr.Zero);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Anything other than exactly one argument exits at once.
            if (args.Length != 1) return;
            root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            started = DateTime.UtcNow;
            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += Scan;
            timer.Start();
            // Runs the message loop with no form until Scan calls Application.Exit; both the timer
            // ticks and the out-of-context hook callbacks depend on this loop.
            Application.Run();
            timer.Stop();
            if (hook != IntPtr.Zero) UnhookWinEvent(hook);
        }
        catch { }
    }
}
