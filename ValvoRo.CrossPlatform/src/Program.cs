/*
 * Chooses a startup mode from command-line flags and environment variables before any normal
 * desktop launch. The modes are an updater test harness, applying a mac update, headless
 * acknowledgment or failure runs, a preview mode with a per-process configuration root, and a
 * headless capture pass that saves screenshots of several screens. The public static fields are
 * set here before any window is built. Every special mode returns early, so only the fall-through
 * path takes an exclusive lock file under the configuration root and starts the classic desktop
 * lifetime.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Skia;

namespace ValvoRo.CrossPlatform;

public static class Program
{
    /// <summary>
    /// Set to true by update-test, preview and capture runs, and false on an ordinary launch.
    /// </summary>
    public static bool Preview;
    /// <summary>
    /// Holds the argument after --mac-update-ack, or null when that flag is not first.
    /// </summary>
    public static string UpdateAcknowledgment;
    /// <summary>
    /// Holds the argument after --mac-update-failed; later code uses it as a directory for
    /// Path.Combine.
    /// </summary>
    public static string UpdateFailure;

    [STAThread]
    public static void Main(string[] args)
    {
        // Update-test behaviour is on only when the variable is exactly "1".
        var updateTest = Environment.GetEnvironmentVariable("VALVORO_UPDATE_TEST") == "1";
        if (updateTest)
        {
            var fixtureRoot = Environment.GetEnvironmentVariable("VALVORO_UPDATE_TEST_ROOT");
            if (fixtureRoot is not null)
            {
                var ownerProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The fixture root's parent must be exactly the user profile and its folder name
                // must start with the prefix, so <profile>/valvoro-updater-check-a passes and
                // <profile>/x/valvoro-updater-check-a throws.
                if (Path.GetDirectoryName(Path.GetFullPath(fixtureRoot)) != ownerProfile
                    || !Path.GetFileName(fixtureRoot).StartsWith("valvoro-updater-check-", StringComparison.Ordinal))
                {
                    throw new IOException("Invalid updater fixture root");
                }
                // This runs before any later branch reads the configuration root, including the
                // lock file path.
                MimeRen.Services.ClientConfiguration.Root = fixtureRoot;
            }
        }
        // A helper process that waits on stdin for one line or end of input, then exits without
        // any UI; args must be exactly this one flag.
        if (updateTest && args.SequenceEqual(["--update-fixture-wait"]))
        {
            Console.ReadLine();
            return;
        }
        // Needs exactly two arguments, and the exit code comes from waiting synchronously on the
        // apply task.
        if (args.Length == 2 && args[0] == "--apply-mac-update")
        {
            Environment.ExitCode = MimeRen.Services.MacLauncherUpdates.Apply(args[1]).GetAwaiter().GetResult();
            return;
        }
        if (args.Length == 2 && args[0] == "--mac-update-ack")
        {
            UpdateAcknowledgment = args[1];
        }
        // Unlike the ack flag this accepts more than two arguments, so trailing extras are
        // ignored.
        if (args.Length >= 2 && args[0] == "--mac-update-failed")
        {
            UpdateFailure = args[1];
        }
        if (updateTest && (UpdateAcknowledgment is not null || UpdateFailure is not null))
        {
            Preview = true;
            // With the crash variable set, an ack run exits with code 9 before any UI exists.
            if (UpdateAcknowledgment is not null && Environment.GetEnvironmentVariable("VALVORO_UPDATE_TEST_CRASH") == "1")
            {
                Environment.ExitCode = 9;
                return;
            }
            // SetupWithoutStarting with the headless platform lets a window be created without a
            // display; RunJobs then drains queued UI work so the window gets laid out.
            AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithoutStarting();
            var window = new MainWindow();
            window.Show();
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Reports the failure, then writes a rollback-boot-ok marker holding the current
            // version into that directory.
            if (UpdateFailure is { } failedPending)
            {
                MimeRen.Services.MacLauncherUpdates.Failure(failedPending);
                MimeRen.Services.PrivateFiles.Write(Path.Combine(failedPending, "rollback-boot-ok"), MimeRen.Services.MacLauncherUpdates.Version);
            }
            // Keeps the headless window up for two seconds before closing it.
            System.Threading.Thread.Sleep(2000);
            window.Close();
            return;
        }
        Preview = args.Contains("--preview");
        if (Preview)
        {
            // The process id in the path gives each preview its own root, so concurrent previews
            // don't share settings or the lock file.
            MimeRen.Services.ClientConfiguration.Root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoRo", "DesignPreviews",
                "process-" + Environment.ProcessId);
        }
        if (args.Contains("--capture"))
        {
            Preview = true;
            AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithoutStarting();
            var window = new MainWindow();
            window.Show();
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Saves nothing when CaptureRenderedFrame returns null; images are written next to the
            // executable.
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview.png"));

            // Calls a non-public MainWindow instance method by name through reflection, waits if
            // it returns a Task, then drains UI jobs so the next capture shows the new screen.
            void Navigate(string method, params object[] values)
            {
                var task = typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, values) as Task;
                task?.GetAwaiter().GetResult();
                global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            Navigate("Friends");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-friends.png"));
            Navigate("Chat", "Luna");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-chat.png"));
            // Going back Home between Chat and Settings is part of the checked sequence and takes
            // no capture.
            Navigate("Home");
            Navigate("Settings");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-settings.png"));
            Navigate("Profile");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-profile.png"));
            Navigate("Updates");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-updates.png"));
            Navigate("Discovery");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-discovery.png"));
            Navigate("Login");
            window.CaptureRenderedFrame()?.Save(Path.Combine(AppContext.BaseDirectory, "preview-login.png"));
            Navigate("Home");
            window.Close();
            Console.WriteLine("UI navigation: home, friends, chat, settings, profile, updates, discovery, login and back passed.");
            return;
        }
        // The root directory has to exist before the lock file can be opened inside it.
        Directory.CreateDirectory(MimeRen.Services.ClientConfiguration.Root);
        FileStream guard;
        // FileShare.None makes a second instance's open fail with IOException, which prints a
        // message and exits; the using block holds the lock until the desktop lifetime returns.
        try { guard = new FileStream(Path.Combine(MimeRen.Services.ClientConfiguration.Root, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { Console.Error.WriteLine("ValvoRo Client zaten açık."); return; }
        using (guard)
            AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
    }
}
