using System.Diagnostics;
using System.Text.Json;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>The Mac self-update as far as it runs here: Prepare against the stand-in's signed releases, the helper's
/// refusal and rollback (no hdiutil, and the product key never verifies the stand-in's envelope), Acknowledge, Failure.</summary>
public class MacUpdateTests
{
    /// <summary>Adds the stand-in's test parameters (offer, fault) to the release request Prepare makes.</summary>
    sealed class Query(string query) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/release")) request.RequestUri = new Uri(request.RequestUri + "&" + query);
            return base.SendAsync(request, token);
        }
    }

    sealed class Reports : IProgress<double> { public readonly List<double> Values = []; public void Report(double value) => Values.Add(value); }

    static async Task<string> StandInKey()
    {
        using var http = SignedUpdates.CreateClient();
        return await http.GetStringAsync(new Uri(ClientConfiguration.Origin, "/stub/mac-release-key"));
    }

    static Task<MacUpdateCandidate?> Prepare(string key, string query = "", IProgress<double>? progress = null, MacUpdateCandidate? current = null) =>
        MacLauncherUpdates.Prepare(new HttpClient(new Query(query)), key, progress, CancellationToken.None, current);

    /// <summary>A stand-in bundle whose executable (named as this process's, as the helper names it) records its arguments.</summary>
    static string Bundle(string root)
    {
        var app = Path.Combine(root, "Apps", "ValvoRo.app");
        var executable = Path.Combine(app, "Contents", "MacOS", Path.GetFileName(Environment.ProcessPath!));
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started\"\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return app;
    }

    [Fact]
    public async Task PrepareHandsBackAVerifiedDownload()
    {
        Stand.NewRoot();
        var key = await StandInKey();
        var progress = new Reports();
        var candidate = await Prepare(key, progress: progress);
        Assert.NotNull(candidate);
        Assert.Equal("0.3.2", candidate.Release.Version);
        var dmg = Path.Combine(candidate.Job, candidate.Release.FileName);
        Assert.StartsWith(ClientConfiguration.Root, candidate.Job);
        Assert.Equal(candidate.Release.Sha256, SignedUpdates.Hash(dmg));
        Assert.True(File.Exists(Path.Combine(candidate.Job, "release.envelope")));
        Assert.Equal(1, progress.Values[^1]);
        // The same signed release again: the candidate as it is, no new download.
        File.SetLastWriteTimeUtc(dmg, new DateTime(2020, 1, 1));
        Assert.Same(candidate, await Prepare(key, current: candidate));
        Assert.Equal(2020, File.GetLastWriteTimeUtc(dmg).Year);
        // A first address that fails leaves the fallback; nothing newer gives null.
        Assert.NotNull(await Prepare(key, "fault=download"));
        Assert.Null(await Prepare(key, "offer=0.3.1"));
    }

    [Fact]
    public async Task PrepareRefusesBadReleases()
    {
        Stand.NewRoot();
        var key = await StandInKey();
        Assert.Contains("imzası", (await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(key, "fault=signature"))).Message);
        Assert.Contains("süresi dolmuş", (await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(key, "fault=expired"))).Message);
        Assert.Contains("doğrulanamadı", (await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(key, "fault=hash"))).Message);
        // The product's own key did not sign the stand-in's release.
        await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(ClientConfiguration.PublicKey));
    }

    [Fact]
    public async Task HelperRefusesAnEnvelopeItCannotVerifyAndReportsIt()
    {
        var root = Stand.NewRoot();
        var candidate = (await Prepare(await StandInKey()))!;
        // This process runs from no .app bundle: StartHelper writes no plan and starts nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MacLauncherUpdates.StartHelper(candidate, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(candidate.Job, "plan.json")));

        // The plan StartHelper would write, for a stand-in bundle and a parent that exits after a second.
        var app = Bundle(root);
        using var parent = Process.Start("sleep", "1");
        var dmg = Path.Combine(candidate.Job, candidate.Release.FileName);
        var planPath = Path.Combine(candidate.Job, "plan.json");
        PrivateFiles.Write(planPath, JsonSerializer.Serialize(new MacUpdatePlan(app, dmg, Path.Combine(candidate.Job, "release.envelope"), "0.3.1", parent.Id), JsonSerializerOptions.Web));
        var watch = Stopwatch.StartNew();
        Assert.Equal(1, await MacLauncherUpdates.Apply(planPath));
        Assert.True(parent.HasExited && watch.ElapsedMilliseconds >= 500);
        // The bundle was not touched; the old one is started with the failure report, which holds the reason.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(app, "Contents", "MacOS", "started")); i++) await Task.Delay(100);
        Assert.Equal($"--mac-update-failed {candidate.Job}", File.ReadAllText(Path.Combine(app, "Contents", "MacOS", "started")).Trim());
        Assert.False(File.Exists(dmg));
        var message = MacLauncherUpdates.Failure(candidate.Job);
        Assert.Contains("ValvoRo Client 0.3.1", message);
        Assert.Contains("imzası doğrulanamadı", message);
        Assert.False(Directory.Exists(candidate.Job));
        // The window and the update test both call Failure for one folder; the second finds it gone.
        Assert.StartsWith("Güncelleme uygulanamadı", MacLauncherUpdates.Failure(candidate.Job));
    }

    [Fact]
    public void AcknowledgeRemovesTheKeptBundleOnlyWhileTheJobIsPending()
    {
        var root = Stand.NewRoot();
        var app = Bundle(root);
        var kept = Path.Combine(root, "Apps", ".ValvoRo.app.previous");
        string job(string name, bool pending)
        {
            var folder = Path.Combine(root, "updates", "mac", name);
            PrivateFiles.Write(Path.Combine(folder, "plan.json"), JsonSerializer.Serialize(new MacUpdatePlan(app, "x.dmg", "release.envelope", "0.3.1", 1), JsonSerializerOptions.Web));
            if (pending) PrivateFiles.Write(Path.Combine(folder, "pending"), "0.3.2");
            Directory.CreateDirectory(Path.Combine(kept, "Contents"));
            return folder;
        }
        // The helper already rolled back: the acknowledgment comes too late and touches nothing.
        var late = job("late", false);
        Assert.Throws<InvalidOperationException>(() => MacLauncherUpdates.Acknowledge(late));
        Assert.True(Directory.Exists(kept) && Directory.Exists(late));
        var ok = job("0.3.2", true);
        MacLauncherUpdates.Acknowledge(ok);
        Assert.False(Directory.Exists(kept) || Directory.Exists(ok));
        Assert.True(Directory.Exists(app));
    }
}
