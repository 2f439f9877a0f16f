// Stand-in for the launcher's update server: serves the config, the signed channel manifest, the
// client files (with Range), the locale files and the launcher's own exe from a data folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dubbing_Studio.Models;

namespace UpdateServer;

public static class StubServer
{
    public static WebApplication Create(string dataDir, string url)
    {
        dataDir = Path.GetFullPath(dataDir);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dataDir });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var key = LoadOrCreateKey(dataDir);

        app.MapGet("/api/launcher/config", () => FileOr404(Path.Combine(dataDir, "config.json"), "application/json"));

        app.MapGet("/api/launcher/manifest", (HttpContext context, string? channel) =>
        {
            var manifestPath = Path.Combine(dataDir, "channels", channel ?? "stable", "manifest.json");
            if (!File.Exists(manifestPath))
                return Results.NotFound();

            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath))!;
            foreach (var entry in manifest.Files)
            {
                var filePath = Path.Combine(dataDir, "files", entry.Path);
                if (!File.Exists(filePath))
                    continue;
                if (entry.Size == 0)
                    entry.Size = new FileInfo(filePath).Length;
                if (string.IsNullOrEmpty(entry.Sha256))
                    entry.Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(filePath)));
            }

            var canonical = JsonSerializer.Serialize(new Manifest
            {
                Version = manifest.Version,
                Files = manifest.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()
            });
            manifest.Signature = Convert.ToBase64String(
                key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            var body = JsonSerializer.Serialize(manifest);
            var etag = $"\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16]}\"";
            if (context.Request.Headers.IfNoneMatch.Contains(etag))
                return Results.StatusCode(StatusCodes.Status304NotModified);

            context.Response.Headers.ETag = etag;
            return Results.Text(body, "application/json");
        });

        app.MapGet("/client/{**path}", (string path) => FileOr404(Path.Combine(dataDir, "files", path)));
        app.MapGet("/api/launcher/download", (string path) => FileOr404(Path.Combine(dataDir, "files", path)));
        app.MapGet("/locale/{code}.json", (string code) => FileOr404(Path.Combine(dataDir, "locale", code + ".json"), "application/json"));
        app.MapGet("/api/launcher/self", () => FileOr404(Path.Combine(dataDir, "launcher", "Dubbing Studio.exe")));

        return app;
    }

    private static IResult FileOr404(string path, string contentType = "application/octet-stream")
    {
        return File.Exists(path)
            ? Results.File(path, contentType, enableRangeProcessing: true)
            : Results.NotFound();
    }

    /// <summary>
    /// The key is made on the first start and kept in the data folder; its public half is written
    /// beside it for DS_LAUNCHER_PUBKEY_PATH.
    /// </summary>
    private static RSA LoadOrCreateKey(string dataDir)
    {
        var privatePath = Path.Combine(dataDir, "private_rsa.pem");
        var key = RSA.Create(2048);
        if (File.Exists(privatePath))
            key.ImportFromPem(File.ReadAllText(privatePath));
        else
            File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dataDir, "public_rsa.pem"), key.ExportSubjectPublicKeyInfoPem());
        return key;
    }
}
