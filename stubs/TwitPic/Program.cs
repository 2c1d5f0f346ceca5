// Stand-in for TwitPic's API and image host, which are gone: it serves a user's image list and the
// images' bytes from a data folder (<username>.json and <short_id>.<type>).
// Start: dotnet run --project stubs/TwitPic -- <data folder> <port>
using System.Text.Json.Nodes;

String folder = args[0];
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:" + args[1]);
var app = builder.Build();

// 20 images a page, page 1 first; a page past the end is empty.
app.MapGet("/2/users/show.json", (String username, int page) =>
{
    String path = Path.Combine(folder, username + ".json");
    if (!File.Exists(path)) return Results.NotFound();
    var images = JsonNode.Parse(File.ReadAllText(path)).AsArray().Skip((page - 1) * 20).Take(20);
    return Results.Json(new { images });
});

app.MapGet("/show/full/{short_id}", (String short_id) =>
{
    String[] files = Directory.GetFiles(folder, short_id + ".*");
    return files.Length == 0 ? Results.NotFound() : Results.Bytes(File.ReadAllBytes(files[0]));
});

app.Run();
