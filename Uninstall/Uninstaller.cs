/*
 * Removes an Ixdaro installation under a root directory, but only after the root and its contents
 * pass checks. The root must not be a drive root, the user profile or a link, and current.txt must
 * point inside versions to a folder containing payload-manifest.json. All checks, including the
 * link scans, run before the first deletion. Main runs a console test mode, relaunches itself from
 * the temp folder when started inside the install root, or otherwise shows UninstallWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

class Uninstaller
{
    private static string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxdaroDesktop";

    /// <summary>
    /// Converts a path to the \\?\ extended-length form so long paths can be handled. A UNC path
    /// such as \\server\share\x becomes \\?\UNC\server\share\x, and a path that already has the
    /// prefix is returned unchanged.
    /// </summary>
    private static string Io(string path)
    {
        if (path.StartsWith(@"\\?\")) return path;
        path = Path.GetFullPath(path);
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }

    /// <summary>
    /// Walks breadth-first through the given directory and all of its subdirectories and throws at
    /// the first reparse point. A missing directory passes, and files are not inspected.
    /// </summary>
    private static void CheckTree(string directory)
    {
        if (!Directory.Exists(Io(directory))) return;
        var pending = new Queue<string>();
        pending.Enqueue(directory);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            // Directory junctions are reparse points; refusing them keeps all
            // recursive deletion strictly inside the install or data prefix.
            if ((File.GetAttributes(Io(current)) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Remove filesystem links from the installation before uninstalling.");
            foreach (var child in Directory.GetDirectories(Io(current))) pending.Enqueue(child);
        }
    }

    public static void Remove(string root, bool deleteData, bool profile)
    {
        // Trimming the trailing separator lets the guard below match drive roots, for example
        // "C:\" becomes "C:", which equals the trimmed path root.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (root == Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar) || root == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) throw new Exception("Invalid installation root.");
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new Exception("Installation root must not be a filesystem link.");
        var versions = Path.Combine(root, "versions");
        var current = Path.Combine(root, "current.txt");
        // current.txt must exist. Resolving its text to a full path removes ".." segments, and the
        // separator in the prefix test rejects a sibling such as "versions2".
        var target = Path.GetFullPath(File.ReadAllText(current).Trim());
        if (!target.StartsWith(versions + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(target, "payload-manifest.json"))) throw new Exception("A verified Ixdaro installation marker is required.");
        // The scans run here so that a link found anywhere aborts the uninstall with nothing yet
        // deleted.
        CheckTree(versions);
        if (deleteData) CheckTree(Path.Combine(root, "data"));

        if (profile) {
            try {
                var identity = WindowsIdentity.GetCurrent().User.Value;
                // The mutex name is tied to the current user's SID. If no such mutex exists, the
                // exception is caught and Ixdaro is treated as not running.
                using (var mutex = Mutex.OpenExisting(@"Local\IxdaroDesktop-" + identity))
                {
                    if (!mutex.WaitOne(0)) throw new Exception("Close Ixdaro before uninstalling.");
                    mutex.ReleaseMutex();
                }
            } catch (WaitHandleCannotBeOpenedException) { }
        }

        // Deletion order is versions, optional data, then the current.txt marker, then
        // Uninstall.exe.
        Directory.Delete(Io(versions), true);
        if (deleteData && Directory.Exists(Io(Path.Combine(root, "data")))) Directory.Delete(Io(Path.Combine(root, "data")), true);
        File.Delete(current);
        File.Delete(Path.Combine(root, "Uninstall.exe"));
        if (profile) {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ixdaro.lnk"));
            var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixdaro");
            File.Delete(Path.Combine(programs, "Ixdaro.lnk"));
            // The Start menu folder is removed only when it is empty.
            if (Directory.Exists(programs) && Directory.GetFileSystemEntries(programs).Length == 0) Directory.Delete(programs);
            // Passing false means a missing registry key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // These switches turn off legacy path handling and allow long paths on .NET Framework.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        try
        {
            // Usage is "--test <root> remove-data". Any other third argument keeps the data.
            // Profile is false, so the mutex check, shortcuts and registry are left alone.
            if (args.Length == 3 && args[0] == "--test")
            {
                Remove(args[1], args[2] == "remove-data", false);
                Console.Out.Write("uninstalled");
                return 0;
            }
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaroDesktop");
            var here = Assembly.GetExecutingAssembly().Location;
            // Only a copy running outside the root reaches the window, and that copy still targets
            // the same LocalApplicationData root.
            if (here.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // A running Windows executable cannot remove its own installation
                // root. Copy the uninstaller to a temporary location first.
                var copy = Path.Combine(Path.GetTempPath(), "IxdaroUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(here, copy);
                Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UninstallWindow(root));
            return 0;
        }
        catch (Exception error)
        {
            // Startup and test-mode failures go to standard error, and the process exits with 1.
            Console.Error.Write(error.Message);
            return 1;
        }
    }
}
