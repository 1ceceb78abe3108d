/*
 * Each test starts the built program under mono in a fresh temporary home, passing that home, the
 * Python command and a test flag through environment variables. It then judges the outcome from
 * the outside: files left in the home, windows found through xdotool, requests seen by a local
 * HTTP listener, and process states read from /proc. Every run must end within its time limit with
 * exit code 0.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share one X display (xvfb-run): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built T-Nesting.exe under mono, with stubs/ first on PATH (taskkill) as the README says.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class ShellTests
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Exe = Path.Combine(Root, "src", "_build", "bin", "Debug", "net48", "T-Nesting.exe");

    [Fact]
    public void SplashPreviewWritesTheEntranceFrames()
    {
        string dir = Directory.CreateTempSubdirectory("tnest-").FullName;
        using (var p = Start(dir, "python3", "--splash-preview", Path.Combine(dir, "f.png")))
            ExitsCleanly(p, 30);
        // The file names are built from these exact strings, so the program must write "1.0" and
        // not "1". The 0.5 s and 4.0 s frames must also differ, so the frames cannot all be the
        // same image.
        foreach (string t in new[] { "0.5", "1.0", "1.5", "2.0", "2.6", "3.4", "4.0" })
            Assert.True(File.Exists(Path.Combine(dir, "f_" + t + ".png")), "f_" + t + ".png");
        Assert.NotEqual(File.ReadAllBytes(Path.Combine(dir, "f_0.5.png")), File.ReadAllBytes(Path.Combine(dir, "f_4.0.png")));
    }

    [Fact]
    public void StartsTheServerShowsItsPageAndStopsItOnClose()
    {
        string home = Directory.CreateTempSubdirectory("tnest-").FullName;
        using (var p = Start(home, "python3", "--auto-close", "4"))
        {
            // xdotool prints the ids of windows whose names match, so empty output means no such
            // window yet.
            Assert.True(WaitFor(() => Xdotool("search", "--name", "stand-in server") != "", 20), "no window named with the page's title");
            ExitsCleanly(p, 30);
        }
        string log = File.ReadAllText(Path.Combine(home, "backend.log"));
        // Group 1 is the port and group 2 the data directory, which must be the home given to the
        // program.
        Match start = Regex.Match(log, @"^T-Nesting \d{4}-\d\d-\d\d \d\d:\d\d:\d\d port (\d+) data (.+)$", RegexOptions.Multiline);
        Assert.True(start.Success, log);
        Assert.Equal(home, start.Groups[2].Value);
        Assert.Contains("\"GET / HTTP", log);
        Assert.Contains("\"POST /api/v1/app/clean-exit HTTP", log);
        Assert.True(Directory.Exists(Path.Combine(home, "data")));
        Assert.False(Listening(int.Parse(start.Groups[1].Value)), "the server still listens");
    }

    [Fact]
    public void ReattachesToARunningServerAndSignalsItOnClose()
    {
        string home = Directory.CreateTempSubdirectory("tnest-").FullName;
        // Binding to port 0 lets the OS pick a free port, which is then released for the
        // HttpListener to take.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        var requests = new ConcurrentQueue<string>();
        // Records the method and path of each request and answers it empty. GetContext throws once
        // the server is stopped, which ends the loop.
        Task.Run(delegate
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = server.GetContext();
                    requests.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
                    c.Response.Close();
                }
            }
            catch (Exception) { }   // stopped
        });
        try
        {
            using (var p = Start(home, "python3", "--port", port.ToString(), "--auto-close", "3"))
                ExitsCleanly(p, 30);
        }
        finally { server.Stop(); }
        // No log in the home shows that the program reused the listener on that port instead of
        // starting its own server.
        Assert.False(File.Exists(Path.Combine(home, "backend.log")), "a server was started");
        Assert.Contains("POST /api/v1/app/clean-exit", requests);
    }

    [Fact]
    public void ClosingKillsTheServersWholeTree()
    {
        string home = Directory.CreateTempSubdirectory("tnest-").FullName;
        string py = Path.Combine(home, "py.sh");
        // The script records its own pid and that of a background sleeper, runs python3 with the
        // program's arguments, then sleeps. The server's process tree therefore holds two
        // long-lived processes besides Python, and both must be gone after close.
        File.WriteAllText(py, "#!/bin/sh\n"
            + "echo $$ > '" + home + "/script.pid'\n"
            + "sleep 300 &\n"
            + "echo $! > '" + home + "/child.pid'\n"
            + "python3 \"$@\"\n"
            + "sleep 300\n");
        File.SetUnixFileMode(py, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        int[] pids = null;
        try
        {
            using (var p = Start(home, py, "--auto-close", "3"))
                ExitsCleanly(p, 30);
            pids = new[] { "script.pid", "child.pid" }.Select(f => int.Parse(File.ReadAllText(Path.Combine(home, f)))).ToArray();
            Assert.False(Alive(pids[0]), "the server's script is alive");
            Assert.False(Alive(pids[1]), "the script's child is alive");
        }
        finally
        {
            // pids stays null if the run failed before the pid files were read. Any process still
            // alive is killed so that no 300 s sleeper outlives the test.
            foreach (int pid in pids ?? new int[0]) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }
    }

    [Theory]
    [InlineData("false")]                   // the server exits during start-up
    [InlineData("/nonexistent/python")]     // the server cannot be started at all
    public void AServerThatFailsAtStartShowsItsMessage(string py)
    {
        string home = Directory.CreateTempSubdirectory("tnest-").FullName;
        using (var p = Start(home, py))
        {
            // The anchors match only a window named exactly T-Nesting, while the next line
            // requires that no window named T-Nesting Studio is open.
            Assert.True(WaitFor(() => Xdotool("search", "--name", "^T-Nesting$") != "", 20), "no message box");
            Assert.Equal("", Xdotool("search", "--name", "T-Nesting Studio"));
            // Return dismisses the box, after which the program must still exit with 0.
            Xdotool("key", "Return");
            ExitsCleanly(p, 15);
        }
    }

    // ------------------------------------------------------------------ helpers

    static Process Start(string home, string py, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        psi.ArgumentList.Add(Exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["TNEST_TEST"] = "1";
        psi.Environment["TNEST_HOME"] = home;
        psi.Environment["TNEST_PY"] = py;
        // Entries from stubs are found before the system's own.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi);
    }

    static void ExitsCleanly(Process p, int seconds)
    {
        bool exited = p.WaitForExit(seconds * 1000);
        // The whole tree is killed on timeout so that nothing outlives the test. The assertion
        // follows the kill so the failure reports the timeout rather than the exit code.
        if (!exited) p.Kill(true);
        Assert.True(exited, "T-Nesting did not exit in " + seconds + " s");
        Assert.Equal(0, p.ExitCode);
    }

    static bool WaitFor(Func<bool> done, int seconds)
    {
        // done is checked before the first 200 ms sleep, so a condition that is already true
        // returns at once.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            if (done()) return true;
        return false;
    }

    static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using (var p = Process.Start(psi))
        {
            // Output is read to the end before waiting, so a full pipe cannot block xdotool.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }
    }

    static bool Listening(int port)
    {
        try
        {
            // Connecting succeeds only if something listens. A refusal throws SocketException.
            using (var c = new TcpClient()) c.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    // Alive: exists and is not a zombie.
    static bool Alive(int pid)
    {
        string stat = Path.Combine("/proc", pid.ToString(), "stat");
        if (!File.Exists(stat)) return false;
        string s = File.ReadAllText(stat);
        // The stat line reads as pid, then (name), then state. The name may hold spaces or
        // parentheses, so the state is taken two characters after the last ')'. For example, "812
        // (sleep) Z 1 …" gives 'Z'.
        return s[s.LastIndexOf(')') + 2] != 'Z';
    }

    /// <summary>
    /// Walks up from the test output folder to the first folder holding the project file. If no
    /// folder on the way has it, GetDirectoryName reaches null and Path.Combine throws.
    /// </summary>
    static string FindRoot(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "src", "_build", "T-Nesting.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
