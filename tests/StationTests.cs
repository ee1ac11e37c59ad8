using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Each test runs the built FingerprintConsole.exe under mono in its own working folder; the scanner/ folder
// there is the scanner (SDK stand-in) and the upload stand-in runs on a free loopback port.
public class StationTests : IDisposable
{
    /// <summary>
    /// FindRepo walks up parent folders from the test binaries until one contains
    /// src/FingerprintConsole.csproj.
    /// </summary>
    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    static readonly string Exe = Path.Combine(Repo, "src", "bin", "Debug", "net48", "FingerprintConsole.exe");
    /// <summary>
    /// Saved PNGs land beside the exe rather than in the temporary work folder, so Dispose removes
    /// them by the 77 account prefix that every test here uses.
    /// </summary>
    static readonly string Fingerprints = Path.Combine(Path.GetDirectoryName(Exe)!, "fingerprints");

    readonly string work = Directory.CreateTempSubdirectory("station").FullName;
    readonly List<Process> started = new();
    readonly StringBuilder output = new();

    static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "src", "FingerprintConsole.csproj")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    static int FreePort()
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped at once so the
        // server or the station can use that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    Process Run(string file, string args, string dir)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["TERM"] = "xterm";
        var process = Process.Start(info)!;
        started.Add(process);
        // Station and server lines share this one buffer, so WaitFor and Count search across both;
        // the lock is there because the handlers run on other threads.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    static Process Type(Process process, string keys)
    {
        process.StandardInput.Write(keys);
        process.StandardInput.Flush();
        return process;
    }

    Process Station(string answers) => Type(Run("mono", Exe, work), answers);

    // the upload stand-in, serving http://127.0.0.1:<port>/upload from <work>/server
    int Server()
    {
        int port = FreePort();
        string dir = Directory.CreateDirectory(Path.Combine(work, "server")).FullName;
        Run("dotnet", $"{Path.Combine(Repo, "stubs", "UploadServer", "bin", "Debug", "net10.0", "UploadServer.dll")} --urls http://127.0.0.1:{port}", dir);
        WaitFor("Application started");
        return port;
    }

    string Output { get { lock (output) return output.ToString(); } }

    /// <summary>
    /// Splitting on the text gives one more piece than there are occurrences: "a-a" split on "a"
    /// gives three pieces, so the count is two.
    /// </summary>
    int Count(string text) => Output.Split(text).Length - 1;

    void WaitFor(string text, int times = 1)
    {
        var clock = Stopwatch.StartNew();
        while (Count(text) < times)
        {
            // After 30 seconds the test fails and prints the whole buffer to show what did appear.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), $"no '{text}' x{times} in:\n{Output}");
            Thread.Sleep(100);
        }
    }

    void PressFinger(string name)
    {
        string raw = Path.Combine(work, name);
        // The image has 120000 bytes, one 300 x 400 press. Pixel i gets column plus row, wrapped
        // by the byte cast, so i = 301 (row 1, column 1) is 2. The file is written outside
        // scanner/ and then moved in, so it appears there only once it is complete.
        File.WriteAllBytes(raw, Enumerable.Range(0, 300 * 400).Select(i => (byte)(i % 300 + i / 300)).ToArray());
        File.Move(raw, Path.Combine(work, "scanner", name));
    }

    public void Dispose()
    {
        foreach (var process in started)
            if (!process.HasExited) process.Kill(true);
        if (Directory.Exists(Fingerprints))
            foreach (var png in Directory.GetFiles(Fingerprints, "fingerprint_77*"))
                File.Delete(png);
        Directory.Delete(work, true);
    }

    [Fact]
    public void FirstStartAsksAndSavesAccountAndUrlLaterStartsReadThem()
    {
        // The leading empty line answers the account prompt with nothing, which must bring up the
        // empty-account message before 7701 is accepted.
        var first = Station("\n7701\nhttp://127.0.0.1:1/upload\n");
        WaitFor("Using API URL");
        Assert.Contains("Account Number cannot be empty", Output);
        first.Kill();
        Assert.Equal("7701", File.ReadAllText(Path.Combine(work, "account.txt")));
        Assert.Equal("http://127.0.0.1:1/upload", File.ReadAllText(Path.Combine(work, "url.txt")));

        // The second start types nothing. Seeing the URL line twice shows the second run got that
        // far, and a single account prompt in all shows it read account.txt.
        Station("");
        WaitFor("Using API URL", 2);
        Assert.Contains("Using Account No: 7701", Output);
        Assert.Contains("Using API URL: http://127.0.0.1:1/upload", Output);
        Assert.Equal(1, Count("Enter your Account Number"));
    }

    [Fact]
    public void ConnectsOnceTheScannerIsThere()
    {
        Station("7702\nhttp://127.0.0.1:1/upload\n");
        WaitFor("No fingerprint device found");
        Assert.DoesNotContain("connected successfully", Output);
        Directory.CreateDirectory(Path.Combine(work, "scanner"));
        WaitFor("Fingerprint device connected successfully!");
    }

    [Fact]
    public void EachFingerIsSavedAsPngAndUploaded()
    {
        Directory.CreateDirectory(Path.Combine(work, "scanner"));
        Station($"7703\nhttp://127.0.0.1:{Server()}/upload\n");
        PressFinger("a.raw");
        WaitFor("Fingerprint uploaded successfully!");
        Thread.Sleep(1000);
        PressFinger("b.raw");
        WaitFor("Fingerprint uploaded successfully!", 2);

        var pngs = Directory.GetFiles(Fingerprints, "fingerprint_7703_*.png");
        Assert.Equal(2, pngs.Length);
        foreach (var png in pngs)
        {
            byte[] bytes = File.ReadAllBytes(png);
            // PNG bytes 16 to 24 hold the IHDR width and height, big-endian, then the bit depth:
            // 0,0,1,44 is 300 and 0,0,1,144 is 400.
            Assert.Equal(new byte[] { 0, 0, 1, 44, 0, 0, 1, 144, 8 }, bytes[16..25]); // IHDR: 300 x 400, 8 bits
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(work, "server", "uploads", "7703", Path.GetFileName(png))));
        }
    }

    [Theory]
    [InlineData(true, "Upload failed: Unknown error")]
    [InlineData(false, "Upload error:")]
    public void UploadErrorsAreReportedAndTheNextFingerIsAwaited(bool serverUp, string report)
    {
        Directory.CreateDirectory(Path.Combine(work, "scanner"));
        // With the server up, /nothere has no route, so the failure message is expected; with it
        // down, the free port has nothing listening, so the error message is expected.
        Station($"7704\nhttp://127.0.0.1:{(serverUp ? Server() : FreePort())}/nothere\n");
        PressFinger("a.raw");
        WaitFor(report);
        WaitFor("Place your finger on the scanner for next capture...");
    }

    [Fact]
    public void QOnTheTerminalClosesTheDeviceAndTerminatesTheSdk()
    {
        Directory.CreateDirectory(Path.Combine(work, "scanner"));
        // script runs mono under a pseudo-terminal so that a single q keystroke reaches the
        // station; -e makes script exit with the child's exit code.
        var terminal = Type(Run("script", $"-qec \"mono {Exe}\" /dev/null", work), "7705\nhttp://127.0.0.1:1/upload\n");
        WaitFor("Waiting for finger...");
        Type(terminal, "q");
        WaitFor("Quitting by user request.");
        WaitFor("Device closed.");
        WaitFor("SDK terminated.");
        Type(terminal, "\n");
        Assert.True(terminal.WaitForExit(10000));
        Assert.Equal(0, terminal.ExitCode);
    }
}
