/*
 * Loads Minecraft version metadata through CmlLib by trying two manifest URLs in order, using a
 * shared client with a 15-second timeout unless one is injected. Only network failures and
 * timeouts not caused by the caller move on to the next URL. When both fail, a
 * version_manifest_v2.json under the versions folder is read through a client whose handler always
 * fails, so the loader falls back to that file. Without the file, the collected failures are
 * thrown inside a user-facing HttpRequestException.
 */
using System.Net.Http;
using CmlLib.Core;
using CmlLib.Core.VersionLoader;
using CmlLib.Core.VersionMetadata;

namespace MimeRen.Services;

/// <summary>Uses Mojang's live version manifest first, offline mode uses a cached local manifest before surfacing the
/// underlying connection error. The cached manifest contains the installed Minecraft version metadata, allowing the game to be launched without internet access.</summary>
internal sealed class ResilientVersionLoader(MinecraftPath path, HttpClient? manifestClient = null) : IVersionLoader
{
    private static readonly HttpClient ManifestClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private sealed class OfflineHandler : HttpMessageHandler {
        /// <summary>
        /// Every request fails at once, so the loader configured below turns to its local manifest.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromException<HttpResponseMessage>(new HttpRequestException("Use cached Mojang manifest."));
    }

    public async ValueTask<VersionMetadataCollection> GetVersionMetadatasAsync(CancellationToken cancellationToken = default)
    {
        var failures = new List<Exception>();
        foreach (var url in new[] { MojangServer.VersionV2, "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json" }) {
            try { return await new MojangJsonVersionLoaderV2(path, manifestClient ?? ManifestClient, url).GetVersionMetadatasAsync(cancellationToken); }
            catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            { failures.Add(exception); }
        }
        // Keeps a cancellation that arrives after the last attempt from falling through to the
        // cached manifest.
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(Path.Combine(path.Versions, "version_manifest_v2.json")))
        {
            using var offlineClient = new HttpClient(new OfflineHandler());
            return await new MojangJsonVersionLoaderV2(path, offlineClient) { UseLocalManifestWhenError = true }
                .GetVersionMetadatasAsync(cancellationToken);
        }
        throw new HttpRequestException("Minecraft sürüm bilgisine bu ağdan ulaşılamadı. İlk kurulum için internet bağlantısı gerekiyor. VPN/proxy veya ağ filtresini kontrol edip tekrar deneyin.", new AggregateException(failures));
    }
}
