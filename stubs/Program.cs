// Stand-in for what the launcher reads over the network and cannot be had here: its content
// server (versions, manifests, client zip, mod zips, HD pack, distribution packs, news, events,
// launcher updates), the alpha access, Thunderstore's package downloads and the game server's
// status. It builds every zip at start from the plain folders in data/, computes the manifests and
// their SHA-256 from the packs it built, and serves them with HEAD, byte ranges and ETag.
//
// ZALTEVO_SERVER_URL: the address the launcher uses (default http://localhost:5080); the stand-in
// listens on 127.0.0.1 at its port. ZALTEVO_ALPHA_PASSWORD: the only accepted alpha password;
// without it every alpha request is refused.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

var baseUrl = (Environment.GetEnvironmentVariable("ZALTEVO_SERVER_URL") ?? "http://localhost:5080").TrimEnd('/');
var alphaPassword = Environment.GetEnvironmentVariable("ZALTEVO_ALPHA_PASSWORD");
var data = Path.Combine(AppContext.BaseDirectory, "data");
var www = Path.Combine(AppContext.BaseDirectory, "www");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
string[] layers = ["base", "music", "mods", "admin"];

// "path size" lines: blank placeholders served at a real game file's size.
var blankSizes = File.ReadLines(Path.Combine(data, "blank-files.txt"))
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .Where(parts => parts.Length == 2)
    .ToDictionary(parts => Path.GetFullPath(Path.Combine(data, parts[0])), parts => long.Parse(parts[1]));

void Zip(string sourceFolder, string zipPath, string prefix)
{
    Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
    using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
    foreach (var file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        // Stored, not compressed, so that a pack keeps the size of the files it holds.
        var entry = archive.CreateEntry(prefix + Path.GetRelativePath(sourceFolder, file).Replace('\\', '/'), CompressionLevel.NoCompression);
        using var target = entry.Open();
        if (blankSizes.TryGetValue(Path.GetFullPath(file), out var size))
        {
            var zeros = new byte[1024 * 1024];
            for (long written = 0; written < size; written += zeros.Length)
                target.Write(zeros, 0, (int)Math.Min(zeros.Length, size - written));
        }
        else
        {
            using var source = File.OpenRead(file);
            source.CopyTo(target);
        }
    }
}

void WriteJson(string relative, object value)
{
    var path = Path.Combine(www, relative);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, JsonSerializer.Serialize(value, json));
}

void CopyFolder(string source, string target)
{
    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
        var destination = Path.Combine(target, Path.GetRelativePath(source, file));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(file, destination, overwrite: true);
    }
}

if (Directory.Exists(www)) Directory.Delete(www, recursive: true);
// Plain files (versions, news, events, status, admin mods manifest, launcher releases) are served
// as the data holds them.
CopyFolder(Path.Combine(data, "public"), www);

// The live client: its zip holds Valheim/valheim.exe, the launcher's own packages hold one root
// folder named after the package, Thunderstore packages sit at their download address.
Zip(Path.Combine(data, "client", "game"), Path.Combine(www, "client", "zaltevo-client.zip"), "");
Zip(Path.Combine(data, "client", "hd-pack"), Path.Combine(www, "client", "hd-pack.zip"), "");
var modPackages = new List<object>();
foreach (var folder in Directory.EnumerateDirectories(Path.Combine(data, "client", "mods")).Order(StringComparer.Ordinal))
{
    var (name, version) = (Path.GetFileName(folder).Split('@')[0], Path.GetFileName(folder).Split('@')[1]);
    Zip(folder, Path.Combine(www, "client", "mods", $"{name}-{version}.zip"), name + "/");
    modPackages.Add(new { name, source = "Zaltevo", version, url = $"{baseUrl}/client/mods/{name}-{version}.zip" });
}
foreach (var folder in Directory.EnumerateDirectories(Path.Combine(data, "thunderstore")).Order(StringComparer.Ordinal))
{
    var parts = Path.GetFileName(folder).Split('-');
    Zip(folder, Path.Combine(www, "thunderstore", "package", "download", parts[0], parts[1], parts[2], "package.zip"), "");
}
foreach (var dependency in File.ReadLines(Path.Combine(data, "client", "thunderstore-mods.txt")).Where(line => line.Trim().Length > 0))
{
    var parts = dependency.Trim().Split('-');
    modPackages.Add(new { name = parts[0] + "-" + parts[1], source = "Thunderstore", version = parts[2], url = $"{baseUrl}/thunderstore/package/download/{parts[0]}/{parts[1]}/{parts[2]}/" });
}
WriteJson(Path.Combine("client", "mods.json"), new { packages = modPackages });

// Archive distributions: one pack per layer folder, listed in layer order with the SHA-256 of the
// zip built here. The alpha manifest is handed out only with an access grant.
object Manifest(string channel, string query)
{
    var packages = new List<object>();
    foreach (var layer in layers.Where(layer => Directory.Exists(Path.Combine(data, "distributions", channel, layer))))
    {
        var zipPath = Path.Combine(www, "distributions", channel, layer + ".zip");
        if (!File.Exists(zipPath)) Zip(Path.Combine(data, "distributions", channel, layer), zipPath, "");
        using var stream = File.OpenRead(zipPath);
        packages.Add(new { id = layer, sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), url = $"{baseUrl}/distributions/{channel}/{layer}.zip{query}" });
    }
    return new { version = File.ReadAllText(Path.Combine(data, "distributions", channel, "version.txt")).Trim(), packages };
}
WriteJson(Path.Combine("distributions", "concours", "manifest.json"), Manifest("concours", ""));
Manifest("alpha", "");
WriteJson(Path.Combine("distributions", "alpha", "version.json"), new { version = File.ReadAllText(Path.Combine(data, "distributions", "alpha", "version.txt")).Trim() });

var sessions = new ConcurrentDictionary<string, DateTimeOffset>();
bool ValidSession(string? token) => token != null && sessions.TryGetValue(token, out var expiry) && DateTimeOffset.UtcNow < expiry;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{new Uri(baseUrl).Port}");
var app = builder.Build();

app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    // Thunderstore's download address ends with a slash.
    if (path.StartsWith("/thunderstore/package/download/", StringComparison.Ordinal) && path.EndsWith('/'))
        context.Request.Path = path + "package.zip";
    // Alpha packs need a session that the access handed out.
    if (path.StartsWith("/distributions/alpha/", StringComparison.Ordinal) && path.EndsWith(".zip", StringComparison.Ordinal) && !ValidSession(context.Request.Query["token"]))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    await next();
});

app.MapPost("/alpha/access", (AccessRequest request) =>
{
    var now = DateTimeOffset.UtcNow;
    string token;
    DateTimeOffset sessionExpiry;
    if (request.SessionToken is { } existing && ValidSession(existing))
        (token, sessionExpiry) = (existing, sessions[existing]);
    else if (alphaPassword is { Length: > 0 } && request.Password == alphaPassword)
        sessions[token = RandomNumberGenerator.GetHexString(32, lowercase: true)] = sessionExpiry = now.AddHours(12);
    else
        return Results.Unauthorized();
    return Results.Json(new { manifest = Manifest("alpha", "?token=" + token), expiresAt = now.AddMinutes(10), sessionToken = token, sessionExpiresAt = sessionExpiry }, json);
});

// Static files answer HEAD, byte ranges (206 with Content-Range), ETag and If-Range.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(www),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
    ContentTypeProvider = new FileExtensionContentTypeProvider()
});

app.Run();

internal sealed record AccessRequest(string? Password, string? SessionToken);
