/*
 * Checks the manifest provider's signature and ETag handling, and the retry client's retry rules
 * and request headers, against a StubServer.
 */
namespace DubbingStudio.Tests;

public class HttpTests
{
    [Fact]
    public async Task Manifest_is_accepted_only_when_its_signature_verifies()
    {
        TestServices.Reset();
        using var stub = new StubServer();
        stub.AddFile("a.txt", "alpha");
        stub.SetManifest("1.0.0", new FileEntry { Path = "a.txt" });
        var services = TestServices.Build();
        var provider = services.GetRequiredService<IManifestProvider>();
        var config = new LauncherConfig { Platform = "win-x64" };

        var first = await provider.FetchManifestAsync(null, config);
        Assert.Equal("1.0.0", first.Manifest!.Version);
        Assert.NotEmpty(first.ETag!);
        // Sending back the ETag from the first fetch must give a not-modified result.
        Assert.True((await provider.FetchManifestAsync(first.ETag, config)).IsNotModified);

        var verifier = services.GetRequiredService<ISignatureVerifier>();
        // Changing a signed field after signing, here the first file's size, must make
        // verification fail.
        first.Manifest.Files[0].Size++;
        Assert.False(await verifier.VerifySignatureAsync(first.Manifest));

        Environment.SetEnvironmentVariable("DS_LAUNCHER_PUBKEY_PATH", null);
        var withoutKey = TestServices.Build().GetRequiredService<IManifestProvider>();
        // With DS_LAUNCHER_PUBKEY_PATH cleared, a freshly built provider must refuse to fetch.
        await Assert.ThrowsAsync<InvalidOperationException>(() => withoutKey.FetchManifestAsync(null, config));
    }

    [Fact]
    public async Task RetryHttpClient_retries_transient_errors_only_and_sends_the_headers_asked()
    {
        TestServices.Reset();
        using var stub = new StubServer();
        stub.AddFile("a.txt", "0123456789");
        var http = TestServices.Build().GetRequiredService<IHttpClient>();
        var statuses = new List<string>();

        stub.FailNext = 2;
        var bytes = await http.DownloadBytesAsync($"{stub.BaseUrl}/client/a.txt", 2, 5);
        Assert.Equal("2345", System.Text.Encoding.UTF8.GetString(bytes));
        // Two forced failures and one success make three requests; the range 2 to 5 is inclusive,
        // so the four bytes "2345" come back.
        Assert.Equal(3, stub.Requests.Count);
        Assert.Equal("bytes=2-5", stub.RequestHeaders.Last()["Range"]);

        stub.FailNext = 3;
        var failed = await http.GetAsync($"{stub.BaseUrl}/client/a.txt", progressCallback: statuses.Add);
        Assert.Equal(503, (int)failed.StatusCode);
        Assert.Equal(3, statuses.Count);

        var missing = await http.GetAsync($"{stub.BaseUrl}/client/none.txt", "abc");
        Assert.Equal(404, (int)missing.StatusCode);
        // The 404 is not retried: three requests came before, three in the failed call and one
        // here, which makes seven in all.
        Assert.Equal(7, stub.Requests.Count);
        Assert.Equal("\"abc\"", stub.RequestHeaders.Last()["If-None-Match"]);
    }
}
