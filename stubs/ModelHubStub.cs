// Stand-in for the model hub (not the real service): serves a local folder as hub repositories,
// <folder>/<owner>/<repo>/<path>, for the two calls the provisioners make. Any revision serves
// the folder as it is.
//   dotnet run stubs/ModelHubStub.cs -- <absolute folder path> --urls http://127.0.0.1:5102
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false

// The folder comes first and is kept from the host's own arguments.
var folderGiven = args.Length > 0 && !args[0].StartsWith("--");
var root = Path.GetFullPath(folderGiven ? args[0] : ".");
var app = WebApplication.CreateBuilder(folderGiven ? args[1..] : args).Build();

// Tree listing: one folder level, as the hub's API gives it.
app.MapGet("/api/models/{owner}/{repo}/tree/{revision}/{**path}", (string owner, string repo, string revision, string? path) =>
{
    var repoDir = Path.Combine(root, owner, repo);
    var dir = Path.Combine(repoDir, path ?? "");
    if (!Directory.Exists(dir)) return Results.NotFound(new { error = "Entry not found" });

    string Relative(string full) => Path.GetRelativePath(repoDir, full).Replace('\\', '/');
    var entries = Directory.GetDirectories(dir).Order()
        .Select(d => new { type = "directory", path = Relative(d), size = 0L })
        .Concat(Directory.GetFiles(dir).Order().Select(f => new { type = "file", path = Relative(f), size = new FileInfo(f).Length }));
    return Results.Json(entries);
});

app.MapGet("/{owner}/{repo}/resolve/{revision}/{**path}", (string owner, string repo, string revision, string path) =>
{
    var file = Path.Combine(root, owner, repo, path);
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

app.Run();
