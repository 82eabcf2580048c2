/*
 * Checks the launcher's services one at a time by calling each directly with crafted input:
 * remembered sign-in outcomes, transport frames and the game handshake parser, path containment
 * for Java and installed content, mod conflicts, settings clamping, sealed private files, loopback
 * socket ownership and the version manifest's offline fallback. Tests that touch files start with
 * Stand.NewRoot, so every service that writes under the configuration root gets a fresh folder.
 * Jar is the shared helper that builds a minimal mod archive.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeRen.Models;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>The rules the services rest on, each through the first commit's own code.</summary>
public class ServicesTests
{
    /// <summary>
    /// Builds a zip holding only a fabric.mod.json with the given id and version, which is all the
    /// code reading a mod's identity needs, and returns the archive's path. The folder is created
    /// first, so callers can name a folder that does not exist yet.
    /// </summary>
    internal static string Jar(string folder, string name, string id, string version)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The $$ raw string keeps single braces literal for the JSON while {{id}} and {{version}}
        // interpolate. The inner using disposes the writer, and so flushes the entry, before the
        // archive itself closes.
        using (var writer = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open())) writer.Write($$"""{"id":"{{id}}","version":"{{version}}"}""");
        return path;
    }

    [Fact]
    public async Task RememberedLoginOutcomes()
    {
        var saved = new RememberedAccount("Steve", "old-refresh");
        // read always yields the saved account; reply builds a refresh callback that ignores its
        // argument and returns the fixed response.
        Task<RememberedAccount?> read() => Task.FromResult<RememberedAccount?>(saved);
        Func<string, Task<LoginResponse?>> reply(LoginResponse? response) => _ => Task.FromResult(response);

        // With no saved account there is nothing to try, and every field of the result stays empty
        // or false.
        Assert.Equal(new RememberedLoginResult(null, null, false, null), await RememberedLogin.Restore(() => Task.FromResult<RememberedAccount?>(null), reply(null)));
        // A 401 from the refresh marks the session as expired and gives no response.
        var expired = await RememberedLogin.Restore(read, reply(new LoginResponse { StatusCode = 401 }));
        Assert.True(expired.Expired); Assert.Null(expired.Response);
        // A successful reply for a different user name, Alex for a saved Steve, is turned into a
        // notice, not accepted.
        var other = await RememberedLogin.Restore(read, reply(new LoginResponse { Success = true, Token = "t", Username = "Alex" }));
        Assert.StartsWith("Kayıtlı oturum doğrulanamadı", other.Notice);
        // The name check ignores case ("steve" matches "Steve"), and the accepted response carries
        // the saved refresh token.
        var ok = await RememberedLogin.Restore(read, reply(new LoginResponse { Success = true, Token = "t", Username = "steve" }));
        Assert.Equal("old-refresh", ok.Response!.RefreshToken);
        // The read takes 5 s but readTimeout is 50 ms, so Restore returns the timeout notice
        // instead of waiting for the account.
        var slow = await RememberedLogin.Restore(() => Task.Delay(5000).ContinueWith(_ => (RememberedAccount?)saved), reply(null), readTimeout: TimeSpan.FromMilliseconds(50));
        Assert.Contains("zaman aşımına", slow.Notice);
        // An IOException from the read becomes a notice naming the keychain, not a thrown error.
        var locked = await RememberedLogin.Restore(() => Task.FromException<RememberedAccount?>(new IOException()), reply(null));
        Assert.Contains("Anahtar Zinciri", locked.Notice);
    }

    [Fact]
    public async Task TransportFramesAndHandshake()
    {
        var stream = new MemoryStream();
        await TransportProtocol.Write(stream, new { ticket = "abc" }, default);
        stream.Position = 0;
        using (var document = await TransportProtocol.Read(stream, default)) Assert.Equal("abc", document.RootElement.GetProperty("ticket").GetString());
        // A payload of 3000 characters is refused on write, so a frame has a size cap below that.
        await Assert.ThrowsAsync<InvalidDataException>(() => TransportProtocol.Write(new MemoryStream(), new { big = new string('x', 3000) }, default));
        // A frame with a four-byte length prefix of 2 and the body "[]" is refused on read.
        await Assert.ThrowsAsync<InvalidDataException>(() => TransportProtocol.Read(new MemoryStream([0, 0, 0, 2, (byte)'[', (byte)']']), default));

        // Packet 0, protocol 772, host "a", port 25565, next state 2.
        byte[] body = [0, 0x84, 0x06, 1, (byte)'a', 0x63, 0xDD, 2];
        // The stream is one length byte (8) followed by the body; the raw bytes returned include
        // that prefix, so they are 8 + 1 = 9 long.
        var (raw, next) = await TransportProtocol.Handshake(new MemoryStream([(byte)body.Length, .. body]), default);
        Assert.Equal(2, next); Assert.Equal(body.Length + 1, raw.Length);
        byte[] trailing = [0, 0x84, 0x06, 1, (byte)'a', 0x63, 0xDD, 2, 9];
        // One byte past the declared fields makes the packet fail, so the parser insists on
        // consuming the length exactly.
        await Assert.ThrowsAsync<InvalidDataException>(() => TransportProtocol.Handshake(new MemoryStream([(byte)trailing.Length, .. trailing]), default));
        byte[] state = [0, 0x84, 0x06, 1, (byte)'a', 0x63, 0xDD, 3];
        // The same packet with next state 3 is refused, where next state 2 was accepted.
        await Assert.ThrowsAsync<InvalidDataException>(() => TransportProtocol.Handshake(new MemoryStream([(byte)state.Length, .. state]), default));
    }

    [Fact]
    public void JavaPathsStayInsideTheRoot()
    {
        var root = Stand.NewRoot();
        // Each name tries to leave the root: a parent reference, an absolute path, a backslash
        // separator and a drive-style prefix.
        foreach (var name in new[] { "../outside", "/etc/passwd", "a\\b", "C:x" })
            Assert.Throws<InvalidDataException>(() => ManagedJava.Resolve(root, name));
        Assert.Equal(Path.Combine(root, "jdk", "bin", "java"), ManagedJava.Resolve(root, "jdk/bin/java"));

        var archive = Path.Combine(root, "evil.tar.gz");
        using (var file = File.Create(archive))
        using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gzip))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "../escaped") { DataStream = new MemoryStream([1]) });
        var target = Path.Combine(root, "extracted");
        Assert.Throws<InvalidDataException>(() => ManagedJava.Extract(archive, target, default));
        // Extraction must throw before anything is written outside the target.
        Assert.False(File.Exists(Path.Combine(root, "escaped")));
    }

    [Fact]
    public void InstallationIndexAndSafeNames()
    {
        var root = Stand.NewRoot();
        var installations = new DiscoveryInstallations(ClientConfiguration.GameDirectory);
        // An entry whose file name climbs out of the folder is refused.
        Assert.Throws<InvalidDataException>(() => installations.Record(new InstalledContent("p", "mod", "../x.jar", "", "v")));
        // The pair of kind "shader" with a .jar file name is refused as well.
        Assert.Throws<InvalidDataException>(() => installations.Record(new InstalledContent("p", "shader", "pack.jar", "", "v")));
        Jar(installations.Folder("mod"), "sodium.jar", "sodium", "1.0");
        installations.Record(new InstalledContent("AANobbMI", "mod", "sodium.jar", "", "v1"));
        // Recording the same project and kind twice keeps only the last version.
        installations.Record(new InstalledContent("AANobbMI", "mod", "sodium.jar", "", "v2"));
        Assert.Equal("v2", installations.Find("AANobbMI", "mod")!.VersionId);
        // Without an index entry the jar is still found by its fabric.mod.json id.
        Jar(installations.Folder("mod"), "lithium.jar", "lithium", "1.0");
        Assert.Equal("lithium.jar", installations.Find("gvQqBUqZ", "mod", "lithium")!.FileName);
        // A fabric id that matches no jar finds nothing, even though lithium.jar is there.
        Assert.Null(installations.Find("gvQqBUqZ", "mod", "other"));
        Assert.NotNull(root);
    }

    [Fact]
    public void CompatibilityConflicts()
    {
        var game = Path.Combine(Stand.NewRoot(), "game");
        var mods = Path.Combine(game, "mods");
        Jar(mods, "yacl.jar", "yet_another_config_lib_v3", "3.9.7+26.2-fabric");
        Jar(mods, "flashback-old.jar", "flashback", "0.43.3+26.2");
        Jar(mods, "flashback-new.jar", "flashback", "0.43.4");
        File.WriteAllText(Path.Combine(mods, "broken.jar"), "not a zip");
        var conflicts = ModCompatibility.FindConflicts(game);
        // The broken.jar, which is not a zip, is skipped without throwing; exactly two conflicts
        // are found, and the ordinal sort makes the comparison independent of the order the files
        // are listed in.
        Assert.Equal([ModCompatibility.YaclVersion, ModCompatibility.FlashbackVersion], conflicts.Select(c => c.VersionId).Order(StringComparer.Ordinal));
        // Of the two flashback jars, only the 0.43.3 file is reported; 0.43.4 is not.
        Assert.EndsWith("flashback-old.jar", conflicts.Single(c => c.ModId == "flashback").FilePath);
    }

    [Fact]
    public void SettingsLoadAndValidate()
    {
        var root = Stand.NewRoot();
        // With no settings file, Load gives the defaults.
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load());
        new LauncherSettings(MemoryMb: 99999, Width: 10, FriendLayout: "list", AutoConnect: false).Save();
        var loaded = LauncherSettings.Load();
        // Out-of-range values are clamped on load: 99999 MB comes back as 16384 and a width of 10
        // as 640.
        Assert.Equal((16384, 640, "list", false), (loaded.MemoryMb, loaded.Width, loaded.FriendLayout, loaded.AutoConnect));
        // An unknown friend layout such as "grid" falls back to "cards".
        Assert.Equal("cards", LauncherSettings.Validate(loaded with { FriendLayout = "grid" }).FriendLayout);
        File.WriteAllText(Path.Combine(root, "settings.json"), "null");
        // A file holding JSON null loads as the defaults instead of throwing.
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load());
        File.WriteAllText(Path.Combine(root, "settings.json"), "{\"MemoryMb\":8192," + new string(' ', 17000) + "}");
        // A file of about 17000 bytes is ignored whole: its 8192 is not read, and the default 4096
        // comes back.
        Assert.Equal(4096, LauncherSettings.Load().MemoryMb);
    }

    [Fact]
    public void PrivateFilesRoundTrip()
    {
        var root = Stand.NewRoot();
        var sealedText = PrivateFiles.Protect("device secret");
        // The sealed text is a three-character "v1:" prefix before base64; the decoded bytes must
        // not contain the plaintext.
        Assert.DoesNotContain("device secret", Encoding.UTF8.GetString(Convert.FromBase64String(sealedText[3..])));
        Assert.Equal("device secret", PrivateFiles.Unprotect(sealedText));
        // Flipping one bit of the last sealed byte must make Unprotect throw, so tampering is
        // detected, not decoded into other text.
        var tampered = Convert.FromBase64String(sealedText[3..]); tampered[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => PrivateFiles.Unprotect("v1:" + Convert.ToBase64String(tampered)));
        var path = Path.Combine(root, "a", "b.txt");
        // The second write replaces the first, and the missing folder "a" is created on the way.
        PrivateFiles.Write(path, "one"); PrivateFiles.Write(path, "two");
        Assert.Equal("two", File.ReadAllText(path));
        // The written file is readable and writable by its owner alone, mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }

    [Fact]
    public async Task SocketOwnershipOnLoopback()
    {
        // Port 0 lets the system pick any free loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        try
        {
            using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var server = await listener.AcceptTcpClientAsync();
            int clientPort = ((IPEndPoint)client.Client.LocalEndPoint!).Port, serverPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Both ends of the connection live in this process, so ownership holds for this
            // process id and not for the sleeping child's.
            Assert.True(ProcessSocketOwnership.Owns(clientPort, serverPort, Environment.ProcessId));
            using var other = System.Diagnostics.Process.Start("sleep", "5");
            Assert.False(ProcessSocketOwnership.Owns(clientPort, serverPort, other.Id));
            other.Kill();
        }
        finally { listener.Stop(); }
    }

    sealed class Refusing : HttpMessageHandler
    {
        /// <summary>
        /// Every request throws, as if the machine were offline.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => throw new HttpRequestException("offline");
    }

    [Fact]
    public async Task VersionManifestFallsBackToTheCachedCopy()
    {
        var path = new CmlLib.Core.MinecraftPath(Path.Combine(Stand.NewRoot(), "game"));
        using var offline = new HttpClient(new Refusing());
        // With no cached manifest, the loader throws its own HttpRequestException whose message
        // replaces the transport's "offline".
        var error = await Assert.ThrowsAsync<HttpRequestException>(async () => await new ResilientVersionLoader(path, offline).GetVersionMetadatasAsync());
        Assert.StartsWith("Minecraft sürüm bilgisine", error.Message);
        Directory.CreateDirectory(path.Versions);
        // A manifest already saved under the versions folder is what the loader falls back to when
        // the request fails.
        File.WriteAllText(Path.Combine(path.Versions, "version_manifest_v2.json"), """{"latest":{"release":"26.2"},"versions":[{"id":"26.2","type":"release","url":"https://piston-meta.mojang.com/v1/packages/x/26.2.json"}]}""");
        var versions = await new ResilientVersionLoader(path, offline).GetVersionMetadatasAsync();
        Assert.Equal("26.2", versions.GetVersionMetadata("26.2").Name);
    }
}
