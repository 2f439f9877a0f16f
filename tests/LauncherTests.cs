/*
 * Drives the whole launcher against an in-process stub update server and records only the states
 * the UI is given. One test runs the launcher four times. The first run installs the release. The
 * second, unchanged run must revalidate with If-None-Match and fetch no client files. The third
 * updates one file through the API download route and drops another. The last runs after the stub
 * is stopped and must end in Error.
 */
using Dubbing_Studio.UI.ViewModels;

namespace DubbingStudio.Tests;

public class LauncherTests
{
    /// <summary>
    /// Stands in for the window: only SetState, ShowError and ShowSuccess leave a trace, so tests
    /// read the outcome from the last recorded state. ViewModel throws, so any launcher path that
    /// touches it fails the test.
    /// </summary>
    private sealed class RecordingUi : IUiController
    {
        public List<LauncherState> States { get; } = new();
        public LauncherViewModel ViewModel => throw new NotSupportedException();
        public void SetState(LauncherState state, string message = "", string detail = "") => States.Add(state);
        public void UpdateProgress(double progress, string currentFile = "", string speed = "", string eta = "") { }
        public void InitializeDownloadProgress(long totalBytes) { }
        public void UpdateClientVersion(string version, string source) { }
        public void ShowError(string message, string detail = "") => States.Add(LauncherState.Error);
        public void ShowSuccess(string message = "Готово!") => States.Add(LauncherState.Success);
        public void AddLogLine(string message) { }
#pragma warning disable CS0067
        public event EventHandler? RetryRequested, OpenLogRequested, ExitRequested;
#pragma warning restore CS0067
    }

    /// <summary>
    /// Builds fresh services on each call, so every run reads the data folder and environment as
    /// they stand at that moment.
    /// </summary>
    private static async Task<RecordingUi> RunLauncherAsync()
    {
        var services = TestServices.Build();
        var ui = new RecordingUi();
        var launcher = new Launcher(services.GetRequiredService<ILogger>(), services.GetRequiredService<ILocalStore>(),
            services.GetRequiredService<IConfigProvider>(), services.GetRequiredService<IManifestProvider>(),
            services.GetRequiredService<IUpdatePlanner>(), services.GetRequiredService<IDownloader>(),
            services.GetRequiredService<IApplier>(), ui, services.GetRequiredService<IOneDriveGuard>(),
            services.GetRequiredService<ISelfUpdateService>());
        await launcher.RunAsync();
        return ui;
    }

    [Fact]
    public async Task Run_installs_a_release_skips_it_when_unchanged_and_fetches_only_what_the_next_one_changes()
    {
        // Starts from an empty data folder holding only the short-retry config, so no earlier
        // test's install counts as local state.
        TestServices.Reset();
        var app = Path.Combine(TestServices.DataRoot, "app");
        string baseUrl;
        using (var stub = new StubServer())
        {
            baseUrl = stub.BaseUrl;
            stub.AddFile("a.txt", "alpha 1");
            stub.AddFile("sub/b.txt", "beta 1");
            stub.SetManifest("1.0.0", new FileEntry { Path = "a.txt" }, new FileEntry { Path = "sub/b.txt" });

            Assert.Equal(LauncherState.Success, (await RunLauncherAsync()).States.Last());
            Assert.Equal("alpha 1", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("beta 1", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
            var state = File.ReadAllText(Path.Combine(TestServices.DataRoot, "state", "local.manifest"));
            Assert.Contains("\"1.0.0\"", state);
            // The stored etag must be 16 uppercase hex digits, and the rerun below must send an
            // If-None-Match header.
            Assert.Matches("\"etag\": \"[0-9A-F]{16}\"", state);

            stub.Requests.Clear();
            stub.RequestHeaders.Clear();
            Assert.Equal(LauncherState.Success, (await RunLauncherAsync()).States.Last());
            Assert.Contains(stub.RequestHeaders, h => h.ContainsKey("If-None-Match"));
            Assert.DoesNotContain(stub.Requests, r => r.StartsWith("GET /client/"));

            stub.AddFile("a.txt", "alpha 2");
            stub.SetManifest("2.0.0", new FileEntry { Path = "a.txt" });
            // Switching the server config to api mode moves file fetches from /client/ to
            // /api/launcher/download.
            stub.SetConfig("""{"downloadMode":"api"}""");
            stub.Requests.Clear();
            Assert.Equal(LauncherState.Success, (await RunLauncherAsync()).States.Last());
            // Only a.txt changed, so exactly one file download is expected; sub/b.txt is absent
            // from the new manifest and must be removed from the app folder.
            var download = Assert.Single(stub.Requests, r => r.StartsWith("GET /client/") || r.StartsWith("GET /api/launcher/download"));
            Assert.Matches("^GET /api/launcher/download\\?channel=stable&platform=[a-z]+-[a-z0-9]+&path=a.txt$", download);
            Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.False(File.Exists(Path.Combine(app, "sub", "b.txt")));
        }

        // The stub is disposed and no longer listening, but its URL is set again so the launcher
        // targets a dead server and must end in Error. The variable is cleared afterwards so later
        // tests do not inherit it.
        Environment.SetEnvironmentVariable("DS_LAUNCHER_BASE_URL", baseUrl);
        try
        {
            Assert.Equal(LauncherState.Error, (await RunLauncherAsync()).States.Last());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DS_LAUNCHER_BASE_URL", null);
        }
    }
}
