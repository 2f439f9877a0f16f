/*
 * Hosts the stub update server in-process, writes releases and config into its own data folder,
 * and logs every request with its headers so tests can assert on traffic. The constructor
 * publishes the server URL and public key path through environment variables, and Dispose clears
 * them. Because that state is process-wide, the assembly attribute turns off test parallelization.
 */
extern alias stub;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Dubbing_Studio.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DubbingStudio.Tests;

/// <summary>
/// The stub update server in-process on a free loopback port with a fresh data folder; the
/// launcher is pointed at it through DS_LAUNCHER_BASE_URL and DS_LAUNCHER_PUBKEY_PATH.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public string DataDir { get; } = Directory.CreateTempSubdirectory("ds-stub-").FullName;
    public ConcurrentQueue<string> Requests { get; } = new();
    public ConcurrentQueue<Dictionary<string, string>> RequestHeaders { get; } = new();
    /// <summary>How many of the next requests are answered 503 Service Unavailable.</summary>
    public int FailNext { get; set; }

    public StubServer()
    {
        // Listening on port 0 lets the OS pick a free port; its number is read and the listener
        // released so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        _app = stub::UpdateServer.StubServer.Create(DataDir, BaseUrl);
        // Logs each request as "GET" plus path and query, whatever its method, along with its
        // headers. While FailNext is positive, the request is answered 503 without calling the
        // next handler and the count drops by one, so FailNext = 2 fails two requests.
        _app.Use(async (context, next) =>
        {
            Requests.Enqueue($"GET {context.Request.Path}{context.Request.QueryString}");
            RequestHeaders.Enqueue(context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()));
            if (FailNext > 0)
            {
                FailNext--;
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            await next();
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DS_LAUNCHER_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("DS_LAUNCHER_PUBKEY_PATH", Path.Combine(DataDir, "public_rsa.pem"));
    }

    public void AddFile(string path, string content) => AddFile(path, System.Text.Encoding.UTF8.GetBytes(content));

    public void AddFile(string path, byte[] content) => Write(Path.Combine("files", path), content);

    /// <summary>
    /// Manifests are written only to the stable channel, and each call replaces the previous one;
    /// entries carry only the fields the caller set.
    /// </summary>
    public void SetManifest(string version, params FileEntry[] files) =>
        Write(Path.Combine("channels", "stable", "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(new Manifest { Version = version, Files = files.ToList() }));

    public void SetConfig(string json) => Write("config.json", System.Text.Encoding.UTF8.GetBytes(json));

    private void Write(string relativePath, byte[] content)
    {
        var path = Path.Combine(DataDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DS_LAUNCHER_BASE_URL", null);
        Environment.SetEnvironmentVariable("DS_LAUNCHER_PUBKEY_PATH", null);
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(DataDir, true);
    }
}
