/*
 * Launches a bundled Node runtime (node.exe running server.mjs) against a per-user data directory,
 * reads a one-line JSON handshake from its standard output that gives a loopback origin and a
 * token, and then enables buttons that open the browser workspace with that token in the URL
 * fragment. A UI timer polls the child each second and disables the buttons once it exits. Closing
 * the window asks the runtime to shut down and kills it if that fails. The entry point also offers
 * a stdin/stdout mode wrapping current-user DPAPI, and otherwise allows one window per Windows
 * user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class IxdaroWindow : Form
{
  private Process runtime;
  private string origin;
  private string token;
  private string data;
  private Label status = new Label(){ Dock = DockStyle.Top, Height = 95, Padding = new Padding(20), Text = "Starting your Temple…" };
  private Button open = new Button(){ Text = "Open workspace", Dock = DockStyle.Top, Height = 50, Enabled = false };
  private Button connect = new Button(){ Text = "Connect an assistant", Dock = DockStyle.Top, Height = 50, Enabled = false };

  public IxdaroWindow(string selectedData = null)
  {
    // The default is LocalApplicationData\IxdaroDesktop\data; a path passed via --data replaces it
    // after being made absolute.
    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaroDesktop", "data");
    if (selectedData != null) data = Path.GetFullPath(selectedData);
    Text = "Ixdaro · My Temple";
    Width = 460;
    Height = 330;
    StartPosition = FormStartPosition.CenterScreen;
    Controls.Add(new Label(){ Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(20), Text = "Temple · Ixdaro · Claimipedia Lite\nKeep this window open for MCP access." });
    Controls.Add(connect);
    Controls.Add(open);
    Controls.Add(status);
    open.Click += delegate { Browse(false); };
    connect.Click += delegate { Browse(true); };
    Shown += async delegate { await Start(); };
    FormClosed += delegate { Stop(); };
  }

  private void Browse(bool connection)
  {
    Process.Start(new ProcessStartInfo(origin + "/#token=" + token + (connection ? "&tab=connection" : "")) { UseShellExecute = true });
  }

  /// <summary>
  /// Wraps a value in double quotes for a command line, doubling any trailing backslashes so the
  /// closing quote is not escaped; for example C:\dir\ becomes "C:\dir\\".
  /// </summary>
  private static string Quote(string value)
  {
    string trimmed = value.TrimEnd('\\');
    return "\"" + value + new string('\\', value.Length - trimmed.Length) + "\"";
  }

  private async Task Start()
  {
    try
    {
      Directory.CreateDirectory(data);
      string directory = AppDomain.CurrentDomain.BaseDirectory;
      string node = Path.Combine(directory, "node.exe");
      ProcessStartInfo startup = new ProcessStartInfo(node, Quote(Path.Combine(directory, "server.mjs")) + " --data " + Quote(data));
      startup.WorkingDirectory = directory;
      startup.UseShellExecute = false;
      startup.CreateNoWindow = true;
      startup.RedirectStandardOutput = true;
      startup.RedirectStandardError = true;
      runtime = Process.Start(startup);
      runtime.ErrorDataReceived += OnErrorDataReceived;
      // Standard error is drained asynchronously into runtime.log while standard output is kept
      // for the handshake.
      runtime.BeginErrorReadLine();
      // Only the first stdout line is read, so the runtime must print its JSON handshake as one
      // line before anything else.
      Task<string> handshake = runtime.StandardOutput.ReadLineAsync();
      // On timeout the child is not killed here; Stop handles it when the window closes.
      if ((await Task.WhenAny(handshake, Task.Delay(30000))) != handshake) throw new Exception("The local runtime did not start within 30 seconds.");
      Dictionary<string, object> handoff = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await handshake);
      origin = (string)handoff["origin"];
      token = (string)handoff["token"];
      // The origin is checked for the loopback prefix before the token is ever handed to the
      // browser.
      if (!origin.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)) throw new Exception("Invalid local endpoint.");
      open.Enabled = connect.Enabled = true;
      status.Text = "Your Temple is ready.\nLocal claims and evidence · MCP available";
      // A Forms timer ticks on the UI thread, so the handler can update controls directly.
      System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer(){ Interval = 1000 };
      monitor.Tick += delegate
      {
        if (!runtime.HasExited) return;
        monitor.Stop();
        open.Enabled = connect.Enabled = false;
        status.Text = "The runtime stopped. Close and reopen Ixdaro.\nDiagnostics: " + Path.Combine(data, "runtime.log");
      };
      monitor.Start();
      Browse(false);
    }
    catch (Exception caught)
    {
      status.Text = "Ixdaro could not start.\n" + caught.Message;
      MessageBox.Show(caught.Message + "\n\nDiagnostics: " + Path.Combine(data, "runtime.log"), "Ixdaro", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  private void Stop()
  {
    // Nothing to stop if Start never created the process or it has already exited.
    if (runtime == null || runtime.HasExited) return;
    try
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + "/api/shutdown");
      request.Method = "POST";
      request.ContentType = "application/json";
      request.Headers["Authorization"] = "Bearer " + token;
      request.Timeout = 2000;
      byte[] bytes = Encoding.UTF8.GetBytes("{}");
      request.ContentLength = bytes.Length;
      using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
      using (WebResponse ignored = request.GetResponse()) {}
      // The runtime gets five seconds to exit after acknowledging shutdown. Any failure before
      // this, such as the 2000 ms request timeout or a null origin when no handshake arrived,
      // falls through to Kill.
      if (!runtime.WaitForExit(5000)) runtime.Kill();
    }
    catch
    {
      try { runtime.Kill(); } catch {}
    }
  }

  private void OnErrorDataReceived(object sender, DataReceivedEventArgs output)
  {
    // A null Data marks the end of the stream; write failures to the log are ignored.
    if (output.Data != null) try { File.AppendAllText(Path.Combine(data, "runtime.log"), output.Data + Environment.NewLine); } catch {}
  }
}

internal static class Entry
{
  [STAThread]
  private static int Main(string[] args)
  {
    // These switches turn off legacy path handling and the long-path block so deep data
    // directories can be used.
    AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
    AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    // Reads base64 from stdin, writes the DPAPI result as base64 to stdout, and returns 1 on any
    // failure. It runs before the mutex, so it works while a window is open.
    if (args.Length == 1 && (args[0] == "--protect" || args[0] == "--unprotect"))
    {
      try
      {
        byte[] input = Convert.FromBase64String(Console.In.ReadToEnd().Trim());
        byte[] result = args[0] == "--protect" ? ProtectedData.Protect(input, null, DataProtectionScope.CurrentUser) : ProtectedData.Unprotect(input, null, DataProtectionScope.CurrentUser);
        Console.Out.Write(Convert.ToBase64String(result));
        return 0;
      }
      catch { return 1; }
    }
    bool owner;
    // The mutex name includes the user's SID, so each Windows user gets one instance.
    using (Mutex mutex = new Mutex(true, @"Local\IxdaroDesktop-" + WindowsIdentity.GetCurrent().User.Value, out owner))
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      if (!owner)
      {
        MessageBox.Show("Ixdaro is already running. Open its window to access your workspace.", "Ixdaro");
        return 0;
      }
      // Only no arguments or exactly "--data <directory>" are accepted.
      if (args.Length != 0 && !(args.Length == 2 && args[0] == "--data"))
      {
        MessageBox.Show("Use --data followed by a recovered Temple directory.", "Ixdaro");
        return 1;
      }
      Application.Run(new IxdaroWindow(args.Length == 2 ? args[1] : null));
    }
    return 0;
  }
}
