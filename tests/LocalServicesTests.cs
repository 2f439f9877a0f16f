/*
 * Tests the local services one at a time, each built through the program's own service setup. They
 * cover package cleanup and config persistence in the local store, OneDrive path matching, the
 * file logger's flush on dispose, and config merging without a server config.
 */
namespace DubbingStudio.Tests;

public class LocalServicesTests
{
    [Fact]
    public async Task LocalStore_keeps_the_newest_packages_by_version_and_round_trips_its_config()
    {
        TestServices.Reset();
        var store = TestServices.Build().GetRequiredService<ILocalStore>();
        var packages = Path.Combine(TestServices.DataRoot, "packages");
        // Text order ("10.0" < "2.0" < "9.0") differs from version order here, so keeping two must
        // leave 10.0 and 9.0 rather than the two names last in text order.
        foreach (var version in new[] { "9.0", "10.0", "2.0" })
            Directory.CreateDirectory(Path.Combine(packages, version));

        await store.CleanupOldPackagesAsync(2);
        Assert.Equal(new[] { "10.0", "9.0" }, Directory.GetDirectories(packages).Select(Path.GetFileName).Order().ToArray());

        await store.SaveConfigAsync(new LauncherConfig { Channel = "beta", KeepPackages = 5 });
        var loaded = await store.LoadConfigAsync();
        Assert.Equal(("beta", 5), (loaded.Channel, loaded.KeepPackages));

        // A corrupt config file must not throw: loading falls back to defaults, whose channel is
        // stable.
        File.WriteAllText(Path.Combine(TestServices.DataRoot, "state", "config.json"), "{ not json");
        Assert.Equal("stable", (await store.LoadConfigAsync()).Channel);
    }

    [Fact]
    public void IsPathInOneDrive_matches_the_root_and_below_but_not_a_sibling_sharing_its_prefix()
    {
        var root = Directory.CreateTempSubdirectory("OneDrive").FullName;
        Environment.SetEnvironmentVariable("OneDrive", root);
        try
        {
            var guard = TestServices.Build().GetRequiredService<IOneDriveGuard>();
            Assert.True(guard.IsPathInOneDrive(root));
            Assert.True(guard.IsPathInOneDrive(Path.Combine(root, "Launcher")));
            // root + "2" starts with the root string but is a sibling folder, so a bare prefix
            // match would count it as inside.
            Assert.False(guard.IsPathInOneDrive(root + "2"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", null);
            Directory.Delete(root);
        }
    }

    [Fact]
    public void FileLogger_writes_the_entries_still_queued_when_disposed()
    {
        TestServices.Reset();
        var services = TestServices.Build();
        var message = $"last words {Guid.NewGuid()}";
        services.GetRequiredService<ILogger>().LogInfo(message);
        ((IDisposable)services).Dispose();
        Assert.Contains(message, File.ReadAllText(Path.Combine(TestServices.DataRoot, "Launcher.log")));
    }

    [Fact]
    public void MergeConfigs_without_a_server_config_resolves_the_auto_platform()
    {
        var services = TestServices.Build();
        var merged = services.GetRequiredService<IConfigProvider>().MergeConfigs(new LauncherConfig { Channel = "beta" }, null);
        Assert.Equal(services.GetRequiredService<IPlatformDetector>().DetectPlatform(), merged.Platform);
        Assert.NotEqual("auto", merged.Platform);
        Assert.Equal("beta", merged.Channel);
    }
}
