/*
 * Runs the built program as a child `dotnet` process and checks what it prints, writes and returns
 * in three start modes: the single-instance lock, the UI capture and the updater fixture. Each
 * test gets its own data folder through XDG_DATA_HOME, so the configuration root the program
 * derives from it lands in a temporary directory that Dispose deletes. Start builds the process
 * with all three standard streams redirected. Run waits for that process and returns its trimmed
 * output, its trimmed error text and its exit code.
 */
using System.Diagnostics;
using ValvoRo.CrossPlatform;

namespace ValvoRo.Tests;

/// <summary>The program as a process, in the start modes Program picks from its arguments and environment.</summary>
public sealed class ProgramTests : IDisposable
{
    // LocalApplicationData, and so the default configuration root, follows XDG_DATA_HOME on Linux.
    readonly string data = Directory.CreateTempSubdirectory("valvoro-data").FullName;
    /// <summary>
    /// The test assembly references the program, so this is the path of the program's own DLL,
    /// which `dotnet` is then asked to run.
    /// </summary>
    static readonly string program = typeof(Program).Assembly.Location;

    public void Dispose() => Directory.Delete(data, true);

    Process Start(string[] args, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        // The program path goes first so that dotnet treats it as the application and every later
        // entry as that application's arguments.
        foreach (var arg in args.Prepend(program)) start.ArgumentList.Add(arg);
        // Set before the caller's pairs, so a test could still override it through the environment
        // list.
        start.Environment["XDG_DATA_HOME"] = data;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }
    (string Output, string Error, int Code) Run(string[] args, params (string, string)[] environment)
    {
        using var process = Start(args, environment);
        // Stderr is drained asynchronously while stdout is read to its end; reading them one after
        // the other could stall if the child filled the stderr pipe while the test blocked on
        // stdout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Sixty seconds bounds a hung child; the assertion fails the test instead of reading
        // ExitCode from a process that is still running.
        Assert.True(process.WaitForExit(60_000));
        return (output.Trim(), error.Result.Trim(), process.ExitCode);
    }

    [Fact]
    public void SecondStartWhileTheLockIsHeldSaysSoAndExits()
    {
        // The test takes `ValvoRo` under the XDG data folder as the program's configuration root
        // and puts the lock file there.
        var root = Directory.CreateDirectory(Path.Combine(data, "ValvoRo")).FullName;
        // The running instance's hold on the lock, as Program takes it.
        using var running = new FileStream(Path.Combine(root, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // While this FileShare.None handle is open, the second start must write only its notice to
        // stderr, nothing to stdout, and still exit with 0.
        Assert.Equal(("", "ValvoRo Client zaten açık.", 0), Run([]));
    }

    [Fact]
    public void CaptureWritesThePreviewsBesideTheProgram()
    {
        var folder = Path.GetDirectoryName(program)!;
        try
        {
            var (output, _, code) = Run(["--capture"]);
            Assert.Equal(("UI navigation: home, friends, chat, settings, profile, updates, discovery, login and back passed.", 0), (output, code));
            var shots = Directory.GetFiles(folder, "preview*.png").Select(Path.GetFileName).Order().ToArray();
            // Eight files are expected, one per captured page plus the plain preview.png, compared
            // after an ordinal-style sort of the file names.
            Assert.Equal(["preview-chat.png", "preview-discovery.png", "preview-friends.png", "preview-login.png", "preview-profile.png", "preview-settings.png", "preview-updates.png", "preview.png"], shots);
            // A PNG file starts with the byte 0x89 followed by ASCII "PNG"; the end-exclusive
            // range 1..4 picks exactly those three letters.
            Assert.All(shots, shot => Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, shot!))[1..4]));
        }
        finally { foreach (var shot in Directory.GetFiles(folder, "preview*.png")) File.Delete(shot); }
    }

    [Fact]
    public void UpdateFixtureModeReportsTheRollbackAndWaitsForInput()
    {
        // The fixture root is placed under the user profile because the program refuses roots
        // anywhere else, as the last case below shows.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "valvoro-updater-check-" + Guid.NewGuid().ToString("N"));
        var pending = Directory.CreateDirectory(Path.Combine(root, "pending")).FullName;
        try
        {
            (string, string)[] fixture = [("VALVORO_UPDATE_TEST", "1"), ("VALVORO_UPDATE_TEST_ROOT", root)];
            // The failed-update mode is expected to leave a rollback-boot-ok marker in the pending
            // folder, holding the version string 0.3.1.
            Assert.Equal(0, Run(["--mac-update-failed", pending], fixture).Code);
            Assert.Equal("0.3.1", File.ReadAllText(Path.Combine(pending, "rollback-boot-ok")));

            using var waiting = Start(["--update-fixture-wait"], fixture);
            // Still running after one second shows that the mode is waiting; closing its stdin is
            // what lets it finish.
            Assert.False(waiting.WaitForExit(1000));
            waiting.StandardInput.Close();
            Assert.True(waiting.WaitForExit(30_000));
            Assert.Equal(0, waiting.ExitCode);
            // A fixture root outside the user profile is refused before anything runs.
            var refused = Run(["--update-fixture-wait"], ("VALVORO_UPDATE_TEST", "1"), ("VALVORO_UPDATE_TEST_ROOT", Path.Combine(data, "valvoro-updater-check-x")));
            Assert.NotEqual(0, refused.Code);
            Assert.Contains("Invalid updater fixture root", refused.Error);
        }
        finally { Directory.Delete(root, true); }
    }
}
