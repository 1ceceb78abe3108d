/*
 * Launches a local Python web backend as a child process, shows a splash while it boots, and then
 * hosts the backend's page in a WebView2 window. Main sets DPI awareness, and Run picks a writable
 * home folder and parses arguments. Run then either renders splash frames to PNG or starts a
 * background boot thread. The boot thread and a 40 ms UI timer share the ready and failure flags
 * and the backend handle; the timer builds the main form once ready is set, or shows the failure
 * and exits. The main window fades in on a "ready" message or a fallback timer, and its close and
 * the process exit both end the backend through KillTree.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

// T-Nesting native shell.
//
//  * High-DPI aware from the very first statement: on a scaled display the window is rendered
//    crisp at native resolution instead of being bitmap-stretched.
//  * User data lives in a writable folder chosen at start-up (TNEST_HOME overrides it).
//  * A native splash is shown from the first frame; the main window fades in once the UI is ready.
//  * The backend runs as a child process we own end to end; closing the window kills the whole
//    tree by PID.
//
//  TNEST_TEST=1        automation mode: splash and window are kept off-screen
//  --splash-preview P  render the real splash to PNG frames P_0.5.png..P_4.0.png and exit
internal class Program
{
    /// <summary>
    /// Set once in Run before the boot thread starts, then appended to by Log from the backend's
    /// output and error reader threads.
    /// </summary>
    static string logPath;
    private static readonly object logLock = new object();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// Read on every access; any value other than exactly "1" means normal mode.
    /// </summary>
    static bool TestMode { get { return Environment.GetEnvironmentVariable("TNEST_TEST") == "1"; } }

    [STAThread]
    static void Main(string[] args)
    {
        // Called outside the try so it runs before anything else, including the crash message box.
        EnableHighDpi();
        try { Run(args); }
        catch (Exception ex)
        {
            // Each reporting step is tried on its own, so a failed crash file still leaves the
            // console line and the message box.
            string t = ex.ToString();
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "T-Nesting-crash.txt"), t); } catch { }
            Console.Error.WriteLine(t);
            MessageBox.Show("T-Nesting gặp lỗi khi khởi động:\n" + ex.Message, "T-Nesting");
        }
    }

    /// <summary>
    /// Returns the trimmed first line of VERSION.txt beside the executable, or an empty string when
    /// the file is missing, its first line is blank, or reading throws.
    /// </summary>
    static string ReadVersion(string exeDir)
    {
        try
        {
            string v = Path.Combine(exeDir, "VERSION.txt");
            if (File.Exists(v))
            {
                string[] ls = File.ReadAllLines(v);
                if (ls.Length > 0 && ls[0].Trim().Length > 0) return ls[0].Trim();
            }
        }
        catch { }
        return "";
    }

    static void Run(string[] args)
    {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        string explicitHome = Environment.GetEnvironmentVariable("TNEST_HOME");
        // Without TNEST_HOME the candidates are tried in order: the LocalApplicationData
        // subfolder, then userdata beside the executable, then the temp folder. With TNEST_HOME
        // only that folder is tried, and it is returned even when not writable.
        string home = String.IsNullOrEmpty(explicitHome)
            ? WritableDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "T-Nesting-Manual-FlyCut"),
                          Path.Combine(exeDir, "userdata"),
                          Path.Combine(Path.GetTempPath(), "T-Nesting-Manual-FlyCut"))
            : WritableDir(explicitHome);
        logPath = Path.Combine(home, "backend.log");

        int port = 0;
        double autoClose = 0;
        string preview = null;
        // Each flag consumes the next argument. A flag given last, or a value that does not parse,
        // throws and is reported by Main's catch.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--auto-close") autoClose = double.Parse(args[++i]);
            else if (args[i] == "--splash-preview") preview = args[++i];
        }
        // Zero means no --port was given, so the OS is asked for a free loopback port.
        if (port == 0) port = FreePort();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string ico = Path.Combine(exeDir, "icon.ico");
        var splash = new SplashForm(ico, Path.Combine(exeDir, "icon.png"), ReadVersion(exeDir).Replace("T-Nesting Studio ", "v"));

        // ---------------------------------------------------------------- preview mode
        if (preview != null)
        {
            splash.Opacity = 1;
            splash.Show();
            // ChangeExtension with null drops the extension, so a path "out/frame.png" yields
            // files "out/frame_0.5.png" through "out/frame_4.0.png".
            string stem = Path.ChangeExtension(preview, null);
            foreach (double t in new[] { 0.5, 1.0, 1.5, 2.0, 2.6, 3.4, 4.0 })
            {
                // Each listed time is assigned to Frozen before the repaint, and the painted form
                // is then copied into a bitmap.
                splash.Frozen = t;
                splash.Refresh();
                using (var bmp = new Bitmap(splash.Width, splash.Height))
                {
                    splash.DrawToBitmap(bmp, new Rectangle(0, 0, splash.Width, splash.Height));
                    // Invariant culture keeps the dot separator in file names on locales that use
                    // a comma.
                    bmp.Save(stem + "_" + t.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ".png", System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }

        if (TestMode)                               // automated runs: keep it off-screen
        {
            splash.StartPosition = FormStartPosition.Manual;
            // A location this far negative lies outside any monitor, so the window exists and
            // paints but cannot be seen.
            splash.Location = new Point(-30000, -30000);
            splash.ShowInTaskbar = false;
        }
        splash.Show();
        splash.Refresh();                           // put the first frame on screen right away

        // Written by the boot thread and read by the poll timer on the UI thread on each tick.
        Process backend = null;
        string failure = null;
        bool ready = false;

        var bootThread = new Thread(delegate ()
        {
            // When something already answers on the port, no process is started and backend stays
            // null, so the later KillTree calls return at once.
            if (PortOpen(port)) { ready = true; return; }   // an instance is already running; reattach
            string backendDir = Path.Combine(exeDir, "backend");
            string py = Path.Combine(exeDir, "runtime", "python.exe");
            // Interpreter lookup order: the bundled runtime, then TNEST_PY, then plain "python"
            // found by name.
            if (!File.Exists(py)) py = Environment.GetEnvironmentVariable("TNEST_PY") ?? "python";
            try
            {
                var psi = new ProcessStartInfo(py, "\"" + Path.Combine(backendDir, "run.py") + "\" --no-browser --port " + port)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = backendDir,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                psi.EnvironmentVariables["TNEST_DATA"] = Path.Combine(home, "data");
                psi.EnvironmentVariables["TNEST_AME_PATH"] = backendDir;
                psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                Log("T-Nesting " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " port " + port + " data " + home);
                backend = Process.Start(psi);
                // Handlers are attached before the asynchronous reads begin, so no early line is
                // lost; the null Data that ends each stream is ignored by Log.
                backend.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { Log(e.Data); };
                backend.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { Log(e.Data); };
                backend.BeginOutputReadLine();
                backend.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                failure = "Không khởi động được máy chủ T-Nesting:\n" + ex.Message;
                return;
            }
            // Up to 300 rounds, each a connect attempt of at most 200 ms plus a 100 ms sleep, so
            // roughly 30 to 90 seconds. ready is set after the loop whether or not the port
            // opened.
            for (int i = 0; i < 300; i++)
            {
                if (PortOpen(port)) break;
                // An early exit is reported with the process exit code and the log path.
                if (backend.HasExited) { failure = "Máy chủ T-Nesting dừng khi khởi động (mã " + backend.ExitCode + ").\nXem nhật ký: " + logPath; return; }
                Thread.Sleep(100);
            }
            ready = true;
        });
        // A background thread does not keep the process alive once the message loop ends.
        bootThread.IsBackground = true;
        bootThread.Start();

        // The splash starts as the context's main form; BuildMainForm later replaces it, so
        // closing the splash no longer ends the loop.
        var ctx = new ApplicationContext(splash);
        var poll = new Timer { Interval = 40 };
        int ticks = 0;
        poll.Tick += delegate
        {
            ticks++;
            // 25 ticks of 40 ms is about one second before the status text changes.
            if (ticks == 25) splash.Status = "Khởi động máy chủ…";
            // failure is checked before ready, so a boot error is never masked by a later UI
            // build.
            if (failure != null)
            {
                poll.Stop();
                MessageBox.Show(failure, "T-Nesting");
                splash.Close();
                ctx.ExitThread();
                return;
            }
            if (!ready) return;
            poll.Stop();
            splash.Status = "Nạp giao diện…";
            // The backend is passed as a getter so the form's handlers read the variable when they
            // run rather than its value now.
            try { BuildMainForm(ctx, splash, home, exeDir, ico, port, autoClose, delegate { return backend; }); }
            catch (Exception ex)
            {
                splash.Close();
                MessageBox.Show("T-Nesting gặp lỗi khi mở cửa sổ:\n" + ex.Message, "T-Nesting");
                ctx.ExitThread();
            }
        };
        poll.Start();

        Application.Run(ctx);
        // Runs after the message loop returns; KillTree ignores a null or already exited process.
        KillTree(backend);
    }

    static void BuildMainForm(ApplicationContext ctx, SplashForm splash, string home, string exeDir,
                              string ico, int port, double autoClose, BackendGetter getBackend)
    {
        // Opacity 0 keeps the shown window invisible until doReveal fades it in.
        var form = new Form
        {
            Text = "T-Nesting Studio",
            Width = 1600, Height = 1000, MinimumSize = new Size(1200, 720),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(9, 11, 16),
            WindowState = FormWindowState.Maximized,
            Opacity = 0
        };
        if (File.Exists(ico)) form.Icon = new Icon(ico);
        if (TestMode)
        {
            // Normal state is needed because a maximized window ignores the off-screen location.
            form.WindowState = FormWindowState.Normal;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-30000, -30000);
            form.ShowInTaskbar = false;
        }

        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(9, 11, 16) };
        form.Controls.Add(web);

        // These two flags make reveal act once: revealed after the fade starts, scheduled while a
        // delayed reveal is pending.
        bool revealed = false, scheduled = false;

        // Reveal = fade the main window in and dismiss the splash. Idempotent.
        Action doReveal = delegate
        {
            if (revealed) return;
            revealed = true;
            var tm = new Timer { Interval = 15 };
            tm.Tick += delegate
            {
                // Each 15 ms tick adds 0.09, so the window goes from 0 to the 0.995 cap in 12
                // ticks, about 180 ms.
                form.Opacity = Math.Min(0.995, form.Opacity + 0.09);
                if (form.Opacity >= 0.995) tm.Stop();
            };
            tm.Start();
            splash.FadeOut(null);
        };

        Action reveal = delegate
        {
            if (revealed || scheduled) return;
            // The splash holds a fixed beat so its entrance animation is never cut short.
            double remaining = 2.7 - splash.Elapsed;
            // For example, with Elapsed at 1.2 s the remaining 1.5 s becomes a 1500 ms timer; at
            // 0.05 s or less the reveal happens now.
            if (remaining <= 0.05) { doReveal(); return; }
            scheduled = true;
            var wt = new Timer { Interval = (int)(remaining * 1000) };
            wt.Tick += delegate { wt.Stop(); doReveal(); };
            wt.Start();
        };

        form.Load += async delegate
        {
            try
            {
                // WebView2 profile data goes under the home folder; the null browser folder
                // selects the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("TNEST_DEVTOOLS") == "1";
                core.Settings.IsStatusBarEnabled = false;
                core.DocumentTitleChanged += delegate { form.Text = core.DocumentTitle; };
                core.WebMessageReceived += delegate(object o, CoreWebView2WebMessageReceivedEventArgs a)
                {
                    // A non-string message makes TryGetWebMessageAsString throw; the catch leaves
                    // m null so it is ignored.
                    string m = null; try { m = a.TryGetWebMessageAsString(); } catch { }
                    if (m == "ready") reveal();
                };
                core.NavigationCompleted += delegate
                {
                    // Each completed navigation starts another 8 s timer; reveal ignores calls
                    // after the first.
                    var fb = new Timer { Interval = 8000 };
                    fb.Tick += delegate { fb.Stop(); reveal(); };   // never trap the user behind the splash
                    fb.Start();
                };
                // External links leave the app; downloads are saved through a dialog like any
                // native application.
                core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
                {
                    // Marking the request handled stops WebView2 opening its own window. Only
                    // http, https and mailto are handed to the shell; other schemes and unparsable
                    // URIs are dropped.
                    a.Handled = true;
                    try
                    {
                        var u = new Uri(a.Uri);
                        if (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto")
                            Process.Start(new ProcessStartInfo(a.Uri) { UseShellExecute = true });
                    }
                    catch { }
                };
                core.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs a)
                {
                    // For "plan.dxf" the filter becomes "DXF|*.dxf|Tất cả|*.*"; a name without an
                    // extension gets only the all-files entry.
                    string name = Path.GetFileName(a.ResultFilePath);
                    string ext = Path.GetExtension(name);
                    using (var sfd = new SaveFileDialog
                    {
                        FileName = name,
                        Filter = (ext.Length > 1 ? ext.Substring(1).ToUpper() + "|*" + ext + "|" : "") + "Tất cả|*.*",
                        OverwritePrompt = true
                    })
                    {
                        if (sfd.ShowDialog(form) == DialogResult.OK)
                        {
                            // Handled suppresses WebView2's own download UI; cancelling the dialog
                            // cancels the download.
                            a.ResultFilePath = sfd.FileName;
                            a.Handled = true;
                        }
                        else a.Cancel = true;
                    }
                };
                // Navigation starts only after every handler is attached, so the first "ready"
                // message and NavigationCompleted are not missed.
                web.Source = new Uri("http://127.0.0.1:" + port + "/");
            }
            catch (Exception ex)
            {
                // Reveal comes first so the splash is not left covering the error; closing the
                // form then ends the application context.
                reveal();
                MessageBox.Show("Không mở được WebView2 (cần Microsoft Edge WebView2 Runtime):\n" + ex.Message, "T-Nesting");
                form.Close();
            }
        };

        // Closing the window: hide at once, tell the server to exit cleanly, then kill the
        // whole tree.
        form.FormClosing += delegate
        {
            // Hiding first makes the window vanish while the clean-exit request blocks this thread
            // for up to its 1.5 s timeouts.
            try { form.Hide(); } catch { }
            SignalCleanExit(port);
        };
        form.FormClosed += delegate
        {
            // Both this handler and ProcessExit may run; KillTree returns early on a null or
            // exited process.
            KillTree(getBackend());
        };
        AppDomain.CurrentDomain.ProcessExit += delegate { KillTree(getBackend()); };

        // Automation auto-close is the same path a user's window-close takes.
        if (autoClose > 0)
        {
            // autoClose is in seconds, so 2.5 becomes a 2500 ms timer.
            var t = new Timer { Interval = (int)(autoClose * 1000) };
            t.Tick += delegate { t.Stop(); form.Close(); };
            t.Start();
        }

        // Making the form the main form ties the context's lifetime to it instead of the splash.
        ctx.MainForm = form;
        form.Show();
    }

    // ------------------------------------------------------------------ helpers

    delegate Process BackendGetter();

    // Apply per-monitor DPI awareness before any window exists, so WebView2 and the OS
    // upscale never run and the layout matches the physical panel pixels.
    static void EnableHighDpi()
    {
        // Each call is tried only when the one before reports failure or throws, as when the
        // function is absent from the DLL; SetProcessDpiAwareness returns an HRESULT where 0 is
        // success.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { } // PMv2
        try { if (SetProcessDpiAwareness(2) == 0) return; } catch { }               // PerMonitor
        try { SetProcessDPIAware(); } catch { }                                     // System
    }

    /// <summary>
    /// Returns the first folder where creating, writing and deleting a test file all succeed; if
    /// none does, the first folder is returned anyway.
    /// </summary>
    static string WritableDir(params string[] dirs)
    {
        foreach (string d in dirs)
        {
            try
            {
                Directory.CreateDirectory(d);
                string t = Path.Combine(d, ".write-test");
                File.WriteAllText(t, "ok");
                File.Delete(t);
                return d;
            }
            catch { }
        }
        return dirs[0];
    }

    static void Log(string line)
    {
        if (line == null) return;
        // The lock serializes the two reader threads; write errors are swallowed so logging never
        // stops the backend readers.
        lock (logLock) { try { File.AppendAllText(logPath, line + Environment.NewLine); } catch { } }
    }

    static void KillTree(Process p)
    {
        try
        {
            // taskkill /T /F ends the PID and its descendants; the wait is capped at 5 s before
            // Kill is tried on the parent.
            if (p == null || p.HasExited) return;
            // Stop the whole process tree first, then kill the process itself if it is still alive.
            var tk = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id)
            {
                UseShellExecute = false, CreateNoWindow = true
            });
            if (tk != null) tk.WaitForExit(5000);
            if (!p.HasExited) p.Kill();
        }
        catch { }
    }

    static void SignalCleanExit(int port)
    {
        try
        {
            // An empty POST with 1.5 s timeouts; any error, including an error status that makes
            // GetResponse throw, is ignored.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                "http://127.0.0.1:" + port + "/api/v1/app/clean-exit");
            req.Method = "POST";
            req.ContentLength = 0;
            req.Timeout = 1500;
            req.ReadWriteTimeout = 1500;
            using (req.GetResponse()) { }
        }
        catch { }
    }

    static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port, read back from the endpoint
        // before the listener is stopped.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }
    static bool PortOpen(int p)
    {
        // Wait returns true only if the connect finishes within 200 ms; a refused connection
        // faults the task, Wait throws, and the catch returns false.
        try { using (var c = new TcpClient()) return c.ConnectAsync("127.0.0.1", p).Wait(200); }
        catch { return false; }
    }
}
