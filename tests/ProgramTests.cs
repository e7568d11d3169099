/*
 * Runs the built Setup.exe, Uninstall.exe and PttHelper.exe under Mono as child processes and
 * checks their printed output, the failure messages they log, the files they leave and, through
 * xdotool, their windows and key handling. Each test gets its own HOME and TMPDIR folders, which
 * Start passes to the child and Dispose deletes. Run treats the appearance of the install log as
 * failure and reads the message from it. Call loads the Installer type from Setup.exe to test its
 * private static path rules directly.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

// The programs share one X display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests : IDisposable {
    /// <summary>
    /// Four levels up from the test output directory; Setup and Uninstall are expected in that
    /// build folder.
    /// </summary>
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../build"));
    static readonly string Setup = Path.Combine(Build, "Setup.exe");
    static readonly string Uninstall = Path.Combine(Build, "Uninstall.exe");
    /// <summary>
    /// Fresh per test instance, and xUnit creates one instance per test, so installs never see
    /// another test's files.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("home").FullName;
    readonly string temp = Directory.CreateTempSubdirectory("temp").FullName;
    /// <summary>
    /// The programs write their failure text here; Run polls for it, since a failing program stays
    /// open and never exits.
    /// </summary>
    string Log => Path.Combine(temp, "muliao-install.log");
    string DefaultRoot => Path.Combine(home, ".local/share/Programs/ArmoredStaff-CN");

    public void Dispose() {
        Directory.Delete(home, true);
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// HOME and TMPDIR send the program's install root and log into the test folders, and
    /// LD_LIBRARY_PATH lets the loader find native libraries placed in Build.
    /// </summary>
    Process Start(string exe, params string[] args) {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(exe);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = home;
        info.Environment["TMPDIR"] = temp;
        info.Environment["LD_LIBRARY_PATH"] = Build;
        return Process.Start(info)!;
    }

    // Runs a program to its end. A failure logs its message, then waits in a message box: the
    // message is taken from the log and the process ended.
    (string output, string? failure) Run(string exe, params string[] args) {
        using Process process = Start(exe, args);
        // Read asynchronously from the start so the child cannot block on a full output pipe while
        // the test waits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        WaitFor(() => process.HasExited || File.Exists(Log));
        if (process.HasExited) {
            Assert.Equal(0, process.ExitCode);
            return (output.Result, null);
        }
        // The program is sitting in its message box, so it is killed rather than waited for.
        process.Kill();
        string failure = File.ReadAllText(Log);
        // Deleted so a later Run in the same test does not find this log at once and report a
        // stale failure.
        File.Delete(Log);
        // Drops everything up to the first space, e.g. "tag message\n" becomes "message"; with no
        // space, IndexOf gives -1 and the whole text is kept.
        return (output.Result, failure.Substring(failure.IndexOf(' ') + 1).TrimEnd());
    }

    /// <summary>
    /// Polls every 100 ms; once 60 seconds pass, the failing assert throws and ends the test.
    /// </summary>
    static void WaitFor(Func<bool> condition) {
        for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out");
    }

    static string Shell(string command) {
        using Process process = Process.Start(new ProcessStartInfo("sh", new[] { "-c", command }) { RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The regex "." matches every window with a non-empty name, giving one name per line.
    /// </summary>
    static string WindowNames() => Shell("for w in $(xdotool search --name .); do xdotool getwindowname $w; done");

    [Fact]
    public void VersionAndAgreementArePrinted() {
        Assert.Equal("0.2.13\n", Run(Setup, "--version").output);
        Assert.StartsWith("peer-relay-reporting-music-v2\n安装协议\r\n", Run(Setup, "--agreement").output);
    }

    [Fact]
    public void InstallFlagsAreChecked() {
        Assert.Equal("必须先明确同意安装协议，再传入 --accept-agreement", Run(Setup, "--install").failure);
        Assert.Equal("安装参数无效", Run(Setup, "--install", "--accept-agreement", "--accept-agreement").failure);
        Assert.Equal("安装参数无效", Run(Setup, "--install", "--accept-agreement", "--quiet").failure);
        Assert.Equal("未知参数", Run(Setup, "--quiet").failure);
        Assert.False(Directory.Exists(DefaultRoot));
    }

    // Under Mono the install stops at its shortcut step (no COM), after the folder is in place.
    [Fact]
    public void InstallLaysThePayloadAndReplacesOnlyItsOwnFolder() {
        Directory.CreateDirectory(DefaultRoot);
        File.WriteAllText(Path.Combine(DefaultRoot, "notes.txt"), "");
        // A folder holding files without the install marker is refused.
        Assert.Equal("目标目录已有其他文件，不能覆盖", Run(Setup, "--install", "--accept-agreement").failure);
        // An empty folder is taken as the target.
        File.Delete(Path.Combine(DefaultRoot, "notes.txt"));
        Assert.NotNull(Run(Setup, "--install", "--accept-agreement").failure);
        // The payload is already laid out, because the folder is put in place before the failing
        // shortcut step.
        foreach (string file in new[] { ".armored-staff-install", "ArmoredStaff.exe", "Uninstall.exe", "resources/app/src/server.mjs", "resources/app/desktop/PttHelper.exe", "安装协议.txt" })
            Assert.True(File.Exists(Path.Combine(DefaultRoot, file)), file);
        Assert.StartsWith("Agreement: peer-relay-reporting-music-v2\nAcceptedUtc: ", File.ReadAllText(Path.Combine(DefaultRoot, "agreement-consent.txt")));

        // Now the marker is present, so the folder counts as the program's own: it is replaced,
        // the foreign file goes, and no second folder is left beside it.
        File.WriteAllText(Path.Combine(DefaultRoot, "notes.txt"), "");
        Assert.NotNull(Run(Setup, "--install", "--accept-agreement").failure);
        Assert.False(File.Exists(Path.Combine(DefaultRoot, "notes.txt")));
        Assert.True(File.Exists(Path.Combine(DefaultRoot, "ArmoredStaff.exe")));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(DefaultRoot)!));
    }

    [Fact]
    public void VerifyCountsAndExtractTestWritesANewFolder() {
        Assert.Equal("Verified files: 4\n", Run(Setup, "--verify").output);
        string folder = Path.Combine(temp, "extract");
        // The target must not exist yet; the second call into the same folder fails.
        Assert.Null(Run(Setup, "--extract-test", folder).failure);
        Assert.True(File.Exists(Path.Combine(folder, "resources/app/desktop/PttHelper.exe")));
        Assert.Equal("验证目录必须不存在", Run(Setup, "--extract-test", folder).failure);
    }

    [Fact]
    public void UninstallerHasNoPayload() {
        Assert.Equal("该程序仅用于卸载，缺少安装资源", Run(Uninstall, "--install", "--accept-agreement").failure);
        Assert.Equal("未知参数", Run(Uninstall, "--quiet").failure);
    }

    /// <summary>
    /// Exceptions from the invoked method arrive wrapped in TargetInvocationException, so returning
    /// the inner message lets each test compare a result or an error with one Assert.Equal.
    /// </summary>
    static object? Call(string method, params object[] args) {
        Type installer = Assembly.LoadFrom(Setup).GetType("Installer")!;
        try {
            return installer.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        } catch (TargetInvocationException error) {
            return error.InnerException!.Message;
        }
    }

    [Fact]
    public void PathRules() {
        // Only these two shipped names pass; other .pem files, .git and .env paths and key-like
        // names are flagged.
        Assert.Equal(false, Call("UnsafeName", "resources/app/desktop/update-public.pem"));
        Assert.Equal(false, Call("UnsafeName", "resources/app/src/server.mjs"));
        foreach (string name in new[] { "resources/other.pem", "app/.git/config", "app/.env.local", "id_rsa.pub", "my-private.key.txt" })
            Assert.Equal(true, Call("UnsafeName", name));

        string root = Path.Combine(temp, "App");
        Assert.Equal(Path.Combine(root, "a", "b"), Call("CheckTarget", root, "a/b"));
        Assert.Equal("安装文件路径无效", Call("CheckTarget", root, "/etc/passwd"));
        Assert.Equal("安装文件路径无效", Call("CheckTarget", root, "c:x"));
        // This resolves to a sibling whose name begins with "App", and it must still count as
        // outside root.
        Assert.Equal("安装文件超出目标目录", Call("CheckTarget", root, "../AppX/file"));

        // Missing or empty folders are used as they are, a folder with foreign files gets a Muliao
        // subfolder, and the marker makes it usable again.
        Assert.Equal(root, Call("ChooseTarget", root));
        Directory.CreateDirectory(root);
        Assert.Equal(root, Call("ChooseTarget", root));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "");
        Assert.Equal(Path.Combine(root, "Muliao"), Call("ChooseTarget", root));
        File.WriteAllText(Path.Combine(root, ".armored-staff-install"), "");
        Assert.Equal(root, Call("ChooseTarget", root));
        Assert.Equal("/Muliao", Call("ChooseTarget", "/"));
    }

    [Fact]
    public void HelperReportsTheTalkKeyAndTheSecondKey() {
        using Process helper = Start(Path.Combine(Build, "PttHelper.exe"));
        // The pause gives the helper time to apply the command before the next xdotool event.
        void Say(string line) {
            helper.StandardInput.WriteLine(line);
            Thread.Sleep(300);
        }
        string Next() {
            Task<string?> line = helper.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(10000), "no output");
            return line.Result!;
        }
        void Expect(string xdotool, string line) {
            Shell("xdotool " + xdotool);
            Assert.Equal(line, Next());
        }
        // The default talk key is the middle mouse button.
        Expect("mousedown 2", "1");
        Expect("mouseup 2", "0");
        // After "b 65", pressing a reports 1 and 0, so the talk key now follows a.
        Say("b 65");
        Expect("keydown a", "1");
        Expect("keyup a", "0");
        Say("66");
        Say("c 67");
        // The second key reports "c" on press; its release prints nothing, so it is not read.
        Expect("keydown c", "c");
        Shell("xdotool keyup c");
        Expect("keydown b", "1");
        Expect("keyup b", "0");
        // "c 0" and a second key equal to the talk key print nothing; bad lines change nothing.
        Say("c 0");
        Shell("xdotool keydown c; sleep 0.15; xdotool keyup c");
        Say("c 66");
        // Out-of-range and non-numeric lines leave the talk key at b.
        Say("b 300");
        Say("talk");
        Expect("keydown b", "1");
        Expect("keyup b", "0");
        // End of input makes the helper exit with code 0.
        helper.StandardInput.Close();
        Assert.True(helper.WaitForExit(10000));
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void InstallerWindowOpens() {
        using Process setup = Start(Setup);
        // The trailing newline makes the match end with a whole window name.
        WaitFor(() => WindowNames().Contains("幕僚测试版 安装\n"));
        setup.Kill();
    }

    [Fact]
    public void UninstallAnsweredYesRemovesTheInstall() {
        // The failure at the shortcut step is ignored; only the installed folder is needed.
        Run(Setup, "--install", "--accept-agreement");
        using Process uninstall = Start(Path.Combine(DefaultRoot, "Uninstall.exe"), "--uninstall");
        // Waits for a window whose name ends in "Yes", then Return accepts the dialog.
        WaitFor(() => WindowNames().Contains("Yes\n"));
        Shell("xdotool key Return");
        Assert.True(uninstall.WaitForExit(10000));
        // The folder may be removed after the process exits, so this polls instead of checking
        // once.
        WaitFor(() => !Directory.Exists(DefaultRoot));
    }

    [Fact]
    public void RemoveOwnedRefusesAnUnmarkedFolder() {
        // Without the marker, --remove-owned refuses, and home must survive.
        Assert.Equal("拒绝删除未经标记的目录", Run(Uninstall, "--remove-owned", home).failure);
        Assert.True(Directory.Exists(home));
    }
}
