/*
 * Runs IDownloader, IPatchApplier and the download strategies against a StubServer, with services
 * from TestServices and files staged under "staging/t" in its data root. Item derives the expected
 * size and SHA-256 from the content the test wants to end with, so the assertions compare staged
 * bytes with that content. The cases cover plain, own-URL, resumed and gzip downloads, byte
 * counting, hash failure, a patch with fallback, and strategy choice.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DubbingStudio.Tests;

public class DownloaderTests
{
    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));
    /// <summary>
    /// Staging("") is the staging root handed to ExecuteDownloadPlanAsync; each item's StagingPath
    /// sits under it.
    /// </summary>
    static string Staging(string path) => Path.Combine(TestServices.DataRoot, "staging", "t", path);

    static DownloadItem Item(FileEntry file, byte[] content) => new DownloadItem
    {
        File = file, StagingPath = Staging(file.Path), ExpectedSize = content.Length, ExpectedSha256 = Sha(content)
    };

    static async Task<(IServiceProvider, LauncherConfig)> Start(string mode)
    {
        var services = TestServices.Build();
        var config = await services.GetRequiredService<ILocalStore>().LoadConfigAsync();
        config.DownloadMode = mode;
        return (services, config);
    }

    /// <summary>
    /// Report locks the list, so reports arriving from several threads at once are all kept.
    /// </summary>
    sealed class Sink : List<DownloadProgress>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) { lock (this) Add(value); }
    }

    static Task Run(IServiceProvider services, LauncherConfig config, DownloadPlan plan, Sink? progress = null) =>
        services.GetRequiredService<IDownloader>().ExecuteDownloadPlanAsync(plan, config, Staging(""), progress);

    [Fact]
    public async Task Plan_downloads_files_resumes_a_partial_one_gunzips_reports_bytes_and_fails_on_a_wrong_hash()
    {
        TestServices.Reset();
        using var stub = new StubServer();
        var (services, config) = await Start("api");

        var plain = Encoding.UTF8.GetBytes("plain file");
        var nested = Encoding.UTF8.GetBytes("nested file with its own url");
        stub.AddFile("a.txt", plain);
        stub.AddFile("sub/b.txt", nested);

        // Only a download resumed from the partial file gives the expected bytes: the server's
        // copy has another first half.
        var big = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        var served = (byte[])big.Clone();
        Array.Fill(served, (byte)0, 0, 150_000);
        stub.AddFile("big.bin", served);
        Directory.CreateDirectory(Staging(""));
        // The partial copy sits at the staging path plus ".partial" and holds the real first
        // 150,000 bytes.
        File.WriteAllBytes(Staging("big.bin") + ".partial", big[..150_000]);

        var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("compressed text ", 500)));
        var gz = new MemoryStream();
        using (var gzip = new GZipStream(gz, CompressionLevel.Optimal, true)) gzip.Write(text);
        // The server sends the gzip bytes, while the item expects the size and hash of the
        // decompressed text; CompressedSize carries the gzip length.
        stub.AddFile("c.txt", gz.ToArray());

        var plan = new DownloadPlan();
        plan.FilesToDownload.Add(Item(new FileEntry { Path = "a.txt" }, plain));
        plan.FilesToDownload.Add(Item(new FileEntry { Path = "sub/b.txt", Url = stub.BaseUrl + "/client/sub/b.txt" }, nested));
        plan.FilesToDownload.Add(Item(new FileEntry { Path = "big.bin" }, big));
        plan.FilesToDownload.Add(Item(new FileEntry { Path = "c.txt", Compressed = true, Compression = "gzip", CompressedSize = gz.Length }, text));
        plan.TotalDownloadSize = plan.FilesToDownload.Sum(i => i.ExpectedSize);
        var progress = new Sink();
        await Run(services, config, plan, progress);

        // Counted bytes are those actually fetched: 10 for a.txt, 28 for sub/b.txt, only the
        // missing 150,000 of big.bin, and the compressed length of c.txt rather than its 8,000
        // text bytes.
        Assert.Equal(plain.Length + nested.Length + 150_000 + gz.Length, progress.Max(p => p.DownloadedBytes));
        Assert.Equal(plain, File.ReadAllBytes(Staging("a.txt")));
        Assert.Equal(nested, File.ReadAllBytes(Staging("sub/b.txt")));
        Assert.Equal(big, File.ReadAllBytes(Staging("big.bin")));
        Assert.Equal(text, File.ReadAllBytes(Staging("c.txt")));
        // a.txt has no URL of its own, so in api mode it has to come through the download endpoint
        // with its path in the query.
        Assert.Contains(stub.Requests, r => r.StartsWith("GET /api/launcher/download?") && r.Contains("path=a.txt"));

        var wrong = Item(new FileEntry { Path = "a.txt" }, plain);
        wrong.StagingPath = Staging("bad.txt");
        wrong.ExpectedSha256 = new string('0', 64);
        // The content is right but the expected hash is not; the run must throw and leave neither
        // the staged file nor its .partial behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(services, config, new DownloadPlan { FilesToDownload = { wrong } }));
        Assert.False(File.Exists(wrong.StagingPath) || File.Exists(wrong.StagingPath + ".partial"));
    }

    [Fact]
    public async Task Patch_applies_and_a_patch_with_a_wrong_checksum_falls_back_to_the_full_file()
    {
        TestServices.Reset();
        using var stub = new StubServer();
        var (services, config) = await Start("media");
        var (oldData, newData, patch) = (Data("patch_old.bin"), Data("patch_new.bin"), Data("patch.bsdiff"));
        stub.AddFile("app.patch", patch);
        stub.AddFile("app.bin", newData);
        // The old file the patch is applied to, kept outside the staging folder.
        var local = Path.Combine(TestServices.DataRoot, "old.bin");
        File.WriteAllBytes(local, oldData);

        DownloadItem PatchItem(string patchSha) => new DownloadItem
        {
            File = new FileEntry
            {
                Path = "app.bin", Size = newData.Length, Sha256 = Sha(newData),
                PatchUrl = stub.BaseUrl + "/client/app.patch", PatchSha256 = patchSha, PatchSize = patch.Length
            },
            LocalPath = local, StagingPath = Staging("app.bin"), IsPatch = true
        };

        Assert.True(await services.GetRequiredService<IPatchApplier>().ApplyPatchAsync(PatchItem(Sha(patch)), config));
        Assert.Equal(newData, File.ReadAllBytes(Staging("app.bin")));
        // Deleted so the next check proves that the fallback wrote the file again.
        File.Delete(Staging("app.bin"));

        await Run(services, config, new DownloadPlan { PatchesToApply = { PatchItem(new string('0', 64)) } });
        Assert.Equal(newData, File.ReadAllBytes(Staging("app.bin")));
        Assert.Contains("GET /client/app.bin", stub.Requests);
    }

    [Fact]
    public void Downloader_picks_the_strategy_of_the_mode_and_presigned_for_an_entry_with_its_own_url()
    {
        // First returns the first strategy whose CanHandle accepts, so each pick also shows that
        // no earlier strategy claims the entry. Without a URL each mode maps to the strategy of
        // the same name; with a URL every mode picks presigned.
        var strategies = TestServices.Build().GetRequiredService<IEnumerable<IDownloadStrategy>>();
        string Pick(string mode, string? url) =>
            strategies.First(s => s.CanHandle(new FileEntry { Path = "f", Url = url }, new LauncherConfig { DownloadMode = mode })).Name;

        Assert.Equal(new[] { "api", "media", "cdn" }, new[] { "api", "media", "cdn" }.Select(m => Pick(m, null)));
        Assert.All(new[] { "api", "media", "cdn" }, m => Assert.Equal("presigned", Pick(m, "https://x/f")));
    }
}
