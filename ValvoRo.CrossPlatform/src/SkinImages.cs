using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MimeRen.Services;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Net.Http;

namespace ValvoRo.CrossPlatform;

public static class SkinImages
{
    private static readonly ConcurrentDictionary<string, Task<byte[]>> cache = new();
    private static readonly SemaphoreSlim slots = new(3);

    private static async Task<byte[]> Read(string texture)
    {
        // Allows at most three downloads at once; the release in finally frees the slot even when
        // a request fails.
        await slots.WaitAsync();
        try
        {
            using var http = SignedUpdates.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(8);
            using var response = await http.GetAsync(
                $"https://textures.minecraft.net/texture/{texture}",
                HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            // Caps the body at 256 KiB (262,144 bytes).
            return await SignedUpdates.ReadLimitedAsync(stream, 256 * 1024,
                CancellationToken.None);
        }
        finally
        {
            slots.Release();
        }
    }

    public static Task<Bitmap> Head(string texture, CancellationToken token) =>
        Render(texture, false, token);

    public static Task<Bitmap> Body(string texture, CancellationToken token) =>
        Render(texture, true, token);

    static async Task<Bitmap> Render(string texture, bool body,
        CancellationToken token)
    {
        // Caching the task rather than the bytes lets concurrent requests for one texture share a
        // single download. A failed download leaves the cache, so a later request tries again.
        var download = cache.GetOrAdd(texture, Read);
        byte[] bytes;
        try { bytes = await download; }
        catch { cache.TryRemove(KeyValuePair.Create(texture, download)); throw; }
        // Cancellation is checked only after the shared download, which runs with no token, so one
        // caller cancelling cannot abort it for others.
        token.ThrowIfCancellationRequested();
        using var data = SKData.CreateCopy(bytes);
        using var source = SKImage.FromEncodedData(data);
        // The face and overlay regions read up to x=48, y=16, so smaller images cannot supply
        // them.
        if (source is null || source.Width < 64 || source.Height < 32)
            throw new InvalidDataException("Unsupported skin texture.");

        const int head = 40;
        int width = body ? 128 : head;
        int height = body ? 176 : head;
        using var target = new SKBitmap(width, height, SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using (var canvas = new SKCanvas(target))
        {
            canvas.Clear(SKColors.Transparent);
            // The texture's size does not tell the slim model: a legacy 64x32 skin has classic arms.
            bool slim = false;
            // A legacy skin has no left arm and leg of its own; they repeat the right ones.
            bool legacy = source.Height < 64;
            int arm = slim ? 3 : 4;
            // The figure is seen from the front: the right arm left of the torso, the left arm right of it.
            int armLeft = 48 - arm * 4;
            int rightArmLeft = 80;
            // In the body picture the face sits centred over the torso.
            int face = body ? 48 : 8;

            Draw(8, 8, 8, 8, face, 8, 32, 32);
            // The overlay layer is drawn over the face at the same 4x scale.
            Draw(40, 8, 8, 8, face, 8, 32, 32);
            if (body)
            {
                // Body parts use the head's 4x scale below it: the 8x12 torso becomes 32x48.
                Draw(20, 20, 8, 12, 48, 40, 32, 48);
                Draw(44, 20, arm, 12, armLeft, 40, arm * 4, 48);
                Draw(legacy ? 44 : 36, legacy ? 20 : 52, arm, 12, rightArmLeft, 40, arm * 4, 48);
                Draw(4, 20, 4, 12, 48, 88, 16, 48);
                Draw(legacy ? 4 : 20, legacy ? 20 : 52, 4, 12, 64, 88, 16, 48);
                Draw(20, 36, 8, 12, 48, 40, 32, 48);
                Draw(44, 36, arm, 12, armLeft, 40, arm * 4, 48);
                Draw(52, 52, arm, 12, rightArmLeft, 40, arm * 4, 48);
            }
            token.ThrowIfCancellationRequested();

            // Nearest sampling keeps enlarged pixels hard-edged.
            void Draw(int x, int y, int w, int h, int left, int top, int dw, int dh)
            {
                canvas.DrawImage(source, new SKRect(x, y, x + w, y + h),
                    new SKRect(left, top, left + dw, top + dh),
                    new SKSamplingOptions(SKFilterMode.Nearest), null);
            }
        }
        using var encoded = target.Encode(SKEncodedImageFormat.Png, 100);
        await using var stream = encoded.AsStream();
        return new Bitmap(stream);
    }
}
