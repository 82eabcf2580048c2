// Stands in for the game's skin texture host (https://textures.minecraft.net/texture/{id}): each account's
// 64x64 skin PNG, drawn from its colours in accounts.json; the id is the SHA-256 of the PNG (Account.SkinTexture).
namespace ValvoRo.Stubs;

public static class SkinTextures
{
    public static void Map(WebApplication app, StubState state)
    {
        app.MapGet("/texture/{id}", (string id) => state.Accounts.FirstOrDefault(a => a.SkinTexture == id) is { } account
            ? Results.File(account.SkinPng, "image/png")
            : Results.NotFound()).RequireHost(Hosts.Textures);
    }

    /// <summary>A plain 64x64 skin in the standard layout: head, torso, arms, legs; the overlay layer left clear.</summary>
    public static byte[] Draw(SkinColours colours)
    {
        var pixels = new byte[64 * 64 * 4];
        void Fill(int x, int y, int w, int h, string colour)
        {
            var rgba = Png.Colour(colour);
            for (var row = y; row < y + h; row++)
                for (var col = x; col < x + w; col++) rgba.CopyTo(pixels, (row * 64 + col) * 4);
        }
        Fill(0, 0, 32, 16, colours.Skin);      // head: all sides
        Fill(8, 0, 8, 8, colours.Hair);        // top of the head
        Fill(0, 8, 32, 2, colours.Hair);       // hair line around the head
        Fill(24, 10, 8, 6, colours.Hair);      // back of the head
        Fill(9, 12, 2, 1, "#ffffff"); Fill(13, 12, 2, 1, "#ffffff");
        Fill(10, 12, 1, 1, colours.Eyes); Fill(13, 12, 1, 1, colours.Eyes);
        Fill(11, 14, 2, 1, colours.Hair);      // mouth
        Fill(16, 16, 24, 16, colours.Shirt);   // torso
        Fill(40, 16, 16, 16, colours.Skin);    // right arm
        Fill(40, 16, 16, 8, colours.Shirt);    // its sleeve
        Fill(32, 48, 16, 16, colours.Skin);    // left arm
        Fill(32, 48, 16, 8, colours.Shirt);    // its sleeve
        Fill(0, 16, 16, 16, colours.Pants);    // right leg
        Fill(16, 48, 16, 16, colours.Pants);   // left leg
        return Png.Encode(64, 64, pixels);
    }
}
