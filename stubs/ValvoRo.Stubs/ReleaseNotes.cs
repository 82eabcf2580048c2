// Stands in for the ValvoRo API's release-notes service (https://api.valvoro.example/api/updates/notes):
// the launcher's version history from notes.json, newest first, in the shape the Updates page reads.
using System.Text.Json.Serialization;

namespace ValvoRo.Stubs;

public static class ReleaseNotes
{
    public sealed record Note(string Version, string Title, string Content, [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

    public static void Map(WebApplication app, StubState state)
    {
        var notes = state.ReadData<Note[]>("notes.json");
        app.MapGet("/api/updates/notes", () => notes.OrderByDescending(n => n.CreatedAt)).RequireHost(Hosts.Api);
    }
}
