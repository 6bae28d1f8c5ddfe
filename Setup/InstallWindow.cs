/*
 * Installs an embedded zip payload into a per-user folder and launches it. Install hashes the
 * payload.zip resource to name a versions folder, extracts into a random staging folder, and
 * checks the files with Verify. It then moves staging into place, or keeps an existing matching
 * folder. Outside test mode it adds shortcuts and a per-user uninstall registry entry, then
 * records the folder in current.txt. The window runs Install when shown, and Main can run it
 * headless for tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class InstallWindow : Form {
  Label status;
  public InstallWindow() {
    status = new Label {
      Dock = DockStyle.Fill,
      Padding = new Padding(25),
      Text = "Installing Ixdaro…\nTemple · Ixdaro · Claimipedia Lite"
    };
    Text = "Install Ixdaro";
    Width = 460; Height = 175;
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false; ControlBox = false;
    Controls.Add(status);
    // Install runs on a thread-pool thread so the window keeps painting. The window closes either
    // way: after launching the installed exe, or after showing the error.
    Shown += async delegate {
      try {
        string app = await Task.Run(delegate { return Install(null); });
        Process.Start(app);
        Close();
      } catch (Exception e) {
        MessageBox.Show(e.Message, "Ixdaro installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
      }
    };
  }

  /// <summary>
  /// Produces lowercase hex with no separators, e.g. {0xAB, 0x0C} gives "ab0c". Verify compares
  /// manifest values against exactly this form.
  /// </summary>
  static string Hex(byte[] bytes) {
    return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// Adds the extended-length prefix so long paths work: C:\a becomes \\?\C:\a and \\srv\share\a
  /// becomes \\?\UNC\srv\share\a. Paths that already have the prefix are returned unchanged.
  /// </summary>
  static string Io(string path) {
    if (path.StartsWith(@"\\?\")) return path;
    path = Path.GetFullPath(path);
    return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
  }
  static string Install(string testRoot = null) {
    string localRoot = testRoot == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaroDesktop") : Path.GetFullPath(testRoot);
    Directory.CreateDirectory(Io(localRoot));
    string fingerprint;
    using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using (SHA256 hash = SHA256.Create()) fingerprint = Hex(hash.ComputeHash(payload));
    // The folder is named after the first 24 hex digits (96 bits) of the payload hash, so the same
    // payload always maps to the same folder.
    string final = Path.Combine(localRoot, "versions", fingerprint.Substring(0, 24));
    // Each run extracts into its own staging folder, which keeps unverified files out of versions.
    string staging = Path.Combine(localRoot, "staging-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Io(staging));
    try {
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
      using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
        foreach (ZipArchiveEntry entry in zip.Entries) {
          string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
          // Rejects any entry that resolves outside staging, such as one whose name contains "..".
          // The trailing separator stops a sibling folder name that merely starts with the same
          // text from passing.
          if (!dest.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid bundled payload path.");
          // An entry with an empty Name is a directory entry, because its FullName ends in /.
          if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(Io(dest));
          else {
            Directory.CreateDirectory(Io(Path.GetDirectoryName(dest)));
            using (Stream input = entry.Open())
            using (Stream output = File.Create(Io(dest))) input.CopyTo(output);
          }
        }
      }
      Verify(staging);
      // If this version already exists, the existing copy is verified and kept, and the new
      // extraction is discarded.
      if (Directory.Exists(Io(final))) { Verify(final); Directory.Delete(Io(staging), true); }
      else { Directory.CreateDirectory(Io(Path.GetDirectoryName(final))); Directory.Move(Io(staging), Io(final)); }

      string app = Path.Combine(final, "Ixdaro.exe");
      string uninstaller = Path.Combine(localRoot, "Uninstall.exe");
      // The uninstaller is copied to the root, so the registry entry points outside any versions
      // folder. An existing copy is overwritten.
      File.Copy(Io(Path.Combine(final, "Uninstall.exe")), Io(uninstaller), true);
      // Test runs do only the file work and touch no shortcuts or registry.
      if (testRoot == null) {
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixdaro");
        Directory.CreateDirectory(menu);
        Shortcut(Path.Combine(menu, "Ixdaro.lnk"), app);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ixdaro.lnk"), app);
        using (Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxdaroDesktop")) {
          r.SetValue("DisplayName", "Ixdaro · Temple and Claimipedia Lite");
          r.SetValue("DisplayVersion", "0.2.0");
          r.SetValue("Publisher", "Ixdaro");
          r.SetValue("InstallLocation", localRoot);
          r.SetValue("UninstallString", "\"" + uninstaller + "\"");
          r.SetValue("NoModify", 1); r.SetValue("NoRepair", 1);
        }
      }
      // This is written last, so it names a folder only after that folder has been verified and is
      // in place.
      File.WriteAllText(Io(Path.Combine(localRoot, "current.txt")), final);
      return app;
    } finally {
      if (Directory.Exists(Io(staging))) Directory.Delete(Io(staging), true);
    }
  }

  /// <summary>
  /// The manifest maps relative paths, written with /, to lowercase SHA-256 hex. A listed file that
  /// is missing makes OpenRead throw.
  /// </summary>
  static void Verify(string root) {
    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    Dictionary<string, string> manifest = serializer.Deserialize<Dictionary<string, string>>(
      File.ReadAllText(Io(Path.Combine(root, "payload-manifest.json"))));
    foreach (KeyValuePair<string, string> item in manifest) {
      string path = Path.GetFullPath(Path.Combine(root, item.Key.Replace('/', Path.DirectorySeparatorChar)));
      if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid manifest path.");
      using (SHA256 hash = SHA256.Create())
      using (FileStream stream = File.OpenRead(Io(path)))
        if (Hex(hash.ComputeHash(stream)) != item.Value) throw new Exception("Payload verification failed: " + item.Key);
    }
    // The +1 counts payload-manifest.json itself. Any extra file the manifest does not list raises
    // the count and fails the check.
    if (Directory.GetFiles(Io(root), "*", SearchOption.AllDirectories).Length != manifest.Count + 1) throw new Exception("Unexpected payload files.");
  }

  /// <summary>
  /// Creates a .lnk file through late-bound calls on the WScript.Shell COM object. The shortcut's
  /// working directory is set to the target's folder.
  /// </summary>
  static void Shortcut(string file, string target) {
    object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    object shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
    shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
    shortcut.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(target) });
    shortcut.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "Temple, Ixdaro and Claimipedia Lite" });
    shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
  }

  [STAThread]
  static int Main(string[] args) {
    // These switches let System.IO accept long paths and the \\?\ prefixes that Io builds. They
    // are set before any file work.
    AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
    AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    // Test mode installs under args[1] and prints the exe path to stdout. On failure it writes the
    // error to stderr and exits with code 1.
    if (args.Length == 2 && args[0] == "--extract-for-test") {
      try { Console.Out.Write(Install(args[1])); return 0; }
      catch (Exception e) { Console.Error.Write(e.Message); return 1; }
    }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new InstallWindow()); return 0;
  }
}
