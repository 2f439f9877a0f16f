/*
 * Covers the applier building a versioned package and switching the app link to it, the process
 * inspector's wait, the self-update's version gate and restore, and the relocator with
 * old-launcher cleanup. Each test builds its own services from TestServices, and the self-update
 * and relocation tests delete their real files in finally blocks.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DubbingStudio.Tests;

public class InstallTests
{
    private static FileEntry[] Entries(params string[] paths) => paths.Select(p => new FileEntry { Path = p }).ToArray();

    private static string Stage(ILocalStore store, params (string Path, string Text)[] files)
    {
        var staging = store.GetStagingPath();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(staging, path))!);
            File.WriteAllText(Path.Combine(staging, path), text);
        }
        return staging;
    }

    [Fact]
    public async Task Apply_builds_the_new_package_from_staging_and_the_current_app_and_switches_to_it()
    {
        TestServices.Reset();
        var services = TestServices.Build();
        var store = services.GetRequiredService<ILocalStore>();
        var applier = services.GetRequiredService<IApplier>();
        await store.EnsureDirectoriesAsync();
        var app = store.GetAppPath();

        await applier.ApplyUpdateAsync(new Manifest { Version = "1.0", Files = Entries("a.txt", "sub/b.txt").ToList() },
            Stage(store, ("a.txt", "a1"), ("sub/b.txt", "b1")), "\"e1\"");
        // Only a.txt is staged for 2.0, so sub/b.txt must be taken from the current 1.0 package.
        var staging = Stage(store, ("a.txt", "a2"));
        await applier.ApplyUpdateAsync(new Manifest { Version = "2.0", Files = Entries("a.txt", "sub/b.txt").ToList() }, staging, "\"e2\"");

        // The app path is a link that must resolve to the 2.0 package, while the 1.0 package keeps
        // its own copy of b.txt.
        Assert.Equal(store.GetPackagesPath("2.0"), Directory.ResolveLinkTarget(app, true)!.FullName);
        Assert.Equal(("a2", "b1"), (File.ReadAllText(Path.Combine(app, "a.txt")), File.ReadAllText(Path.Combine(app, "sub", "b.txt"))));
        Assert.Equal("b1", File.ReadAllText(Path.Combine(store.GetPackagesPath("1.0"), "sub", "b.txt")));
        var state = await store.LoadLocalStateAsync();
        Assert.Equal(("2.0", "\"e2\""), (state.Manifest.Version, state.ETag));
        Assert.False(Directory.Exists(staging));

        // c.txt is neither staged nor in the current app, so the apply must throw and the saved
        // state must stay at 2.0.
        await Assert.ThrowsAsync<FileNotFoundException>(() => applier.ApplyUpdateAsync(
            new Manifest { Version = "3.0", Files = Entries("a.txt", "c.txt").ToList() }, Stage(store), "\"e3\""));
        Assert.Equal("2.0", (await store.LoadLocalStateAsync()).Manifest.Version);
    }

    [Fact]
    public async Task ProcessInspector_sees_a_running_process_and_waits_for_its_end_or_the_timeout()
    {
        var inspector = TestServices.Build().GetRequiredService<IProcessInspector>();
        // Uses the sleep command, so the test needs a system that has it; the process lives about
        // two seconds.
        using var sleep = Process.Start("sleep", "2");

        Assert.True(await inspector.IsClientRunningAsync("sleep"));
        // A 200 ms timeout must return without error while the process still runs; the 20 s wait
        // then outlasts it.
        await inspector.WaitForClientToCloseAsync("sleep", TimeSpan.FromMilliseconds(200));
        Assert.False(sleep.HasExited);
        await inspector.WaitForClientToCloseAsync("sleep", TimeSpan.FromSeconds(20));
        Assert.True(sleep.HasExited);
    }

    [Fact]
    public async Task SelfUpdate_swaps_only_for_a_newer_minimum_and_puts_the_launcher_back_when_the_start_fails()
    {
        TestServices.Reset();
        // The exe sits where SelfUpdateService looks for it: the base directory, under its fixed
        // name.
        var exe = Path.Combine(AppContext.BaseDirectory, "Dubbing Studio.exe");
        File.WriteAllText(exe, "old launcher");
        File.WriteAllText(exe + ".old", "left by the last update");
        try
        {
            using var stub = new StubServer();
            Directory.CreateDirectory(Path.Combine(stub.DataDir, "launcher"));
            File.WriteAllBytes(Path.Combine(stub.DataDir, "launcher", "Dubbing Studio.exe"), "new launcher"u8.ToArray());
            var selfUpdate = TestServices.Build().GetRequiredService<ISelfUpdateService>();

            stub.SetConfig("{\"minLauncherVersion\":\"1.0\"}");
            // A minimum of 1.0 gives false and no launcher download, yet the leftover .old is
            // gone, because its deletion runs before the version check.
            Assert.False(await selfUpdate.CheckAndUpdateAsync());
            Assert.False(File.Exists(exe + ".old"));
            Assert.DoesNotContain(stub.Requests, r => r.StartsWith("GET /api/launcher/self"));

            stub.SetConfig("{\"minLauncherVersion\":\"99.0\"}");
            // 99.0 forces the download, but starting a text file fails, so the restore puts the
            // old launcher back and removes both .new and .old.
            Assert.False(await selfUpdate.CheckAndUpdateAsync());
            // Auto-detection is expected to give the lowercase OS and architecture, for example
            // linux-x64 for a 64-bit x86 process.
            var platform = $"linux-{RuntimeInformation.ProcessArchitecture}".ToLowerInvariant();
            Assert.Contains($"GET /api/launcher/self?platform={platform}", stub.Requests);
            Assert.Equal("old launcher", File.ReadAllText(exe));
            Assert.False(File.Exists(exe + ".new") || File.Exists(exe + ".old"));
        }
        finally
        {
            File.Delete(exe);
        }
    }

    [Fact]
    public async Task Move_copies_the_launcher_and_cleanup_old_removes_only_the_old_launcher_and_its_data()
    {
        var old = Directory.CreateTempSubdirectory("ds-old-").FullName;
        var target = Path.Combine(Directory.CreateTempSubdirectory("ds-new-").FullName, "Launcher");
        try
        {
            File.WriteAllText(Path.Combine(old, "Dubbing Studio.exe"), "launcher");
            Directory.CreateDirectory(Path.Combine(old, "Dubbing Studio Files", "app"));
            File.WriteAllText(Path.Combine(old, "Dubbing Studio Files", "app", "a.txt"), "a");
            File.WriteAllText(Path.Combine(old, "notes.txt"), "mine");

            var relocator = TestServices.Build().GetRequiredService<ISelfRelocator>();
            // Process.Start of the text file throws and RelocateAndRelaunchAsync has no catch, but
            // the copy has already been made.
            await Assert.ThrowsAnyAsync<Exception>(() => relocator.RelocateAndRelaunchAsync(old, target, "Dubbing Studio.exe"));
            Assert.Equal("launcher", File.ReadAllText(Path.Combine(target, "Dubbing Studio.exe")));

            // Cleanup must remove the launcher and its data folder but leave other files in the
            // old folder.
            TestServices.CallProgram("CleanupOldLauncher", old);
            Assert.False(File.Exists(Path.Combine(old, "Dubbing Studio.exe")));
            Assert.False(Directory.Exists(Path.Combine(old, "Dubbing Studio Files")));
            Assert.True(File.Exists(Path.Combine(old, "notes.txt")));
        }
        finally
        {
            Directory.Delete(old, true);
            Directory.Delete(Path.GetDirectoryName(target)!, true);
        }
    }
}
