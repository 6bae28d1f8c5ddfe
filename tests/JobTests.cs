/*
 * These tests run the bundled setup, uninstaller and main program as child processes and check
 * their exit codes, output, error text and the files they leave. Each test starts in its own temp
 * folder from Folder, and Run launches the program with that folder as working directory. Extract
 * and Install wrap the setup's test mode, which prints the installed program's path. The window
 * test instead loads the window type in-process and follows its runtime through the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    /// <summary>
    /// The folder the tests run from, where the setup and Ixdaro.exe are looked up.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private const string Setup = "Ixdaro-Setup-0.2.0-win-x64.exe";

    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string target, string link);

    /// <summary>A fresh folder that holds the \\?\ link, so the programs' long paths resolve under Mono.</summary>
    private static string Folder()
    {
        // A fresh GUID per call, so tests never share an install root.
        string folder = Path.Combine(Path.GetTempPath(), "ixdaro-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The link is named literally \\?\ and points at "/", so a path like \\?\/tmp/x, taken
        // relative to this working folder, lands back on the real absolute path.
        symlink("/", Path.Combine(folder, @"\\?\"));
        return folder;
    }

    /// <summary>Runs a program as its user does, from the given working folder.</summary>
    private static (int code, string output, string error) Run(string program, string arguments, string folder, string input = "")
    {
        var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            // Reading stderr in the background before writing input or reading stdout keeps a
            // child that fills one pipe from blocking while the other is read.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin gives the child end of input, which the protect commands need to
            // finish reading.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    private static (int code, string output, string error) Extract(string folder, string root)
    {
        return Run(Path.Combine(Bin, Setup), "--extract-for-test \"" + root + "\"", folder);
    }

    private static string Install(string folder, string root)
    {
        var result = Extract(folder, root);
        // On failure the child's stderr becomes the assertion message.
        Assert.True(result.code == 0, result.error);
        return result.output;
    }

    [Fact]
    public void InstallPutsAVerifiedVersionInPlaceAndReusesIt()
    {
        string folder = Folder(), root = Path.Combine(folder, "root");
        // The setup prints the installed program's path, so its folder is the version folder.
        string app = Install(folder, root);
        Assert.True(File.Exists(app));
        Assert.Equal(Path.GetDirectoryName(app), File.ReadAllText(Path.Combine(root, "current.txt")));
        Assert.True(File.Exists(Path.Combine(root, "Uninstall.exe")));
        // A second install into the same root must return the same path rather than a new version.
        Assert.Equal(app, Install(folder, root));
        // No staging folder may outlive either install.
        Assert.Empty(Directory.GetDirectories(root, "staging-*"));
    }

    [Fact]
    public void InstallRefusesATamperedVersionFolder()
    {
        string folder = Folder(), root = Path.Combine(folder, "root");
        string version = Path.GetDirectoryName(Install(folder, root));
        // An extra file in the version folder must be rejected before any content check.
        File.WriteAllText(Path.Combine(version, "stray.txt"), "");
        var stray = Extract(folder, root);
        Assert.Equal((1, "Unexpected payload files."), (stray.code, stray.error));
        // The stray file is removed first, so the next refusal can only come from the changed
        // content of server.mjs.
        File.Delete(Path.Combine(version, "stray.txt"));
        File.AppendAllText(Path.Combine(version, "server.mjs"), "//");
        var changed = Extract(folder, root);
        Assert.Equal((1, "Payload verification failed: server.mjs"), (changed.code, changed.error));
    }

    [Fact]
    public void UninstallRemovesTheProgramAndKeepsOrRemovesTheData()
    {
        string folder = Folder(), root = Path.Combine(folder, "root");
        // The same root is reused: each pass reinstalls, so the second pass also shows that an
        // uninstalled root can be installed again.
        foreach (string mode in new[] { "keep-data", "remove-data" })
        {
            Install(folder, root);
            // The data folder is what the mode decides on, so it has to exist before uninstalling.
            Directory.CreateDirectory(Path.Combine(root, "data"));
            var result = Run(Path.Combine(root, "Uninstall.exe"), "--test \"" + root + "\" " + mode, folder);
            Assert.Equal((0, "uninstalled"), (result.code, result.output));
            Assert.False(Directory.Exists(Path.Combine(root, "versions")));
            Assert.False(File.Exists(Path.Combine(root, "current.txt")));
            Assert.False(File.Exists(Path.Combine(root, "Uninstall.exe")));
            Assert.Equal(mode == "keep-data", Directory.Exists(Path.Combine(root, "data")));
        }
    }

    [Theory]
    [InlineData("marker outside versions")]
    [InlineData("link in versions")]
    [InlineData("root is a link")]
    public void UninstallRefusesAndRemovesNothing(string fault)
    {
        // target is the root handed to the uninstaller; only the link case points it elsewhere.
        string folder = Folder(), root = Path.Combine(folder, "root"), target = root;
        string version = Path.GetDirectoryName(Install(folder, root));
        if (fault == "marker outside versions")
        {
            string outside = Path.Combine(root, "outside");
            Directory.CreateDirectory(outside);
            File.Copy(Path.Combine(version, "payload-manifest.json"), Path.Combine(outside, "payload-manifest.json"));
            // current.txt now names a folder that has a manifest but lies outside versions.
            File.WriteAllText(Path.Combine(root, "current.txt"), outside);
        }
        if (fault == "link in versions") symlink(folder, Path.Combine(root, "versions", "link"));
        if (fault == "root is a link")
        {
            // current.txt names the version through the link, so only the link check is left to refuse.
            symlink(root, target = Path.Combine(folder, "link"));
            File.WriteAllText(Path.Combine(root, "current.txt"), Path.Combine(target, "versions", Path.GetFileName(version)));
        }
        // Every fault expects exit code 1. The asserts that follow check that the version,
        // current.txt and the uninstaller are all still in place.
        var result = Run(Path.Combine(root, "Uninstall.exe"), "--test \"" + target + "\" keep-data", folder);
        Assert.Equal(1, result.code);
        Assert.True(File.Exists(Path.Combine(version, "Ixdaro.exe")));
        Assert.True(File.Exists(Path.Combine(root, "current.txt")));
        Assert.True(File.Exists(Path.Combine(root, "Uninstall.exe")));
    }

    [Fact]
    public void ProtectRoundTripsAndRefusesWhatIsNotBase64()
    {
        string folder = Folder(), ixdaro = Path.Combine(Bin, "Ixdaro.exe");
        // The main program reads base64 from stdin and writes the protected form to stdout; that
        // output is fed back to --unprotect.
        var protect = Run(ixdaro, "--protect", folder, "c2VjcmV0");
        Assert.Equal(0, protect.code);
        var unprotect = Run(ixdaro, "--unprotect", folder, protect.output);
        Assert.Equal((0, "c2VjcmV0"), (unprotect.code, unprotect.output));
        Assert.Equal(1, Run(ixdaro, "--protect", folder, "not base64!").code);
    }

    [Fact]
    public void WindowStartsTheRuntimeAndStopsItOnClose()
    {
        string data = Path.Combine(Folder(), "data"), log = Path.Combine(data, "runtime.log");
        // The window is built in this process with the data folder as its only constructor
        // argument.
        var window = (Form)Activator.CreateInstance(Assembly.Load("Ixdaro").GetType("IxdaroWindow"), data);
        var ui = new Thread(() => Application.Run(window));
        // WinForms needs a single-threaded apartment for its message loop.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Up to 30 seconds for the runtime to log a line naming the data folder.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(data), 30000), "the runtime wrote no start line");
        // Under Mono the browser cannot be opened, so Start shows a message box; it is closed first.
        Func<int> forms = () => (int)window.Invoke((Func<int>)(() => Application.OpenForms.Count));
        // The form count is read on the UI thread through Invoke, since WinForms state belongs to
        // that thread.
        SpinWait.SpinUntil(() => forms() > 1, 10000);
        // The list is copied before closing, because closing a form changes OpenForms.
        window.Invoke((Action)(() => { foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList()) form.Close(); }));
        SpinWait.SpinUntil(() => forms() == 1, 10000);
        window.Invoke((Action)window.Close);
        // The UI thread ends only once the window's message loop returns after Close.
        Assert.True(ui.Join(15000));
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(log).Contains("stopped on request"), 5000), "the runtime was not asked to stop");
    }
}
