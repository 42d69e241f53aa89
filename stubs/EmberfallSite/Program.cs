// Stand-in for the launcher's website, www.emberfall.example, which can't be had here. It serves
// one site folder (--Root) as static files and computes the launcher's three JSON files from the
// files in it at each request. HTTPS comes from Kestrel's settings (--urls, --Kestrel:Certificates).
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string root = Path.GetFullPath(app.Configuration["Root"] ?? throw new InvalidOperationException("--Root <folder> is required."));
string launcherFolder = Path.Combine(root, "launcher");

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    // Patches (.MPQ), the client ZIP and the launcher EXE are all served as they are.
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

// Every file under the root but launcher/, which the launcher downloads from root + "/" + path.
app.MapGet("/launcher/manifest.json", () => Results.Json(new
{
    files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(file => !file.StartsWith(launcherFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        .Order(StringComparer.Ordinal)
        .Select(file => new
        {
            path = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'),
            size = new FileInfo(file).Length,
            sha256 = Sha256(file)
        })
}));

app.MapGet("/launcher/client-download.json", (HttpRequest request) =>
{
    string? zip = Directory.Exists(launcherFolder)
        ? Directory.EnumerateFiles(launcherFolder, "*.zip").Order(StringComparer.Ordinal).FirstOrDefault()
        : null;
    return zip == null ? Results.NotFound() : Results.Json(Describe(request, zip));
});

// 404 without a version or an EXE: the launcher reads that as "not published".
app.MapGet("/launcher/launcher-update.json", (HttpRequest request) =>
{
    string exe = Path.Combine(launcherFolder, "TorroTo.Launcher.exe");
    string? version = app.Configuration["LauncherVersion"];
    if (string.IsNullOrWhiteSpace(version) || !File.Exists(exe)) return Results.NotFound();
    var file = Describe(request, exe);
    return Results.Json(new { version, file.url, file.size, file.sha256 });
});

app.Run();

// The URL names the host the request came to, so the launcher downloads from the same site.
static FileDescription Describe(HttpRequest request, string file) =>
    new("https://" + request.Host + "/launcher/" + Path.GetFileName(file), new FileInfo(file).Length, Sha256(file));

static string Sha256(string file)
{
    using var stream = File.OpenRead(file);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}

record FileDescription(string url, long size, string sha256);
