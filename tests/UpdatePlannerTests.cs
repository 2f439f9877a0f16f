/*
 * Checks the update planner on version comparison and on plan building, using entries whose size
 * and uppercase SHA-256 come from their text. The plan test lays out an app folder and a 1.0
 * package folder so that each remote file hits one case. The cases are already current, missing,
 * present in the package, cheaply patchable, too costly to patch, locally edited, or patched from
 * another base.
 */
using System.Security.Cryptography;
using System.Text;

namespace DubbingStudio.Tests;

public class UpdatePlannerTests
{
    private static FileEntry Entry(string path, string content) =>
        new() { Path = path, Size = content.Length, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))) };

    private static LocalState State(string version, params FileEntry[] files) => new() { Manifest = new Manifest { Version = version, Files = files.ToList() } };

    [Fact]
    public void ShouldUpdate_compares_normalised_versions()
    {
        var planner = TestServices.Build().GetRequiredService<IUpdatePlanner>();
        var remote = new Manifest { Version = "1.2.0.0+abc" };
        Assert.False(planner.ShouldUpdate(State("1.2"), remote));
        Assert.True(planner.ShouldUpdate(State("1.3"), remote));
        Assert.True(planner.ShouldUpdate(null!, remote));
    }

    [Fact]
    public void BuildPlan_skips_current_files_downloads_missing_ones_patches_under_the_threshold_and_lists_dropped_files()
    {
        TestServices.Reset();
        var app = Path.Combine(TestServices.DataRoot, "app");
        var package = Path.Combine(TestServices.DataRoot, "packages", "1.0", "app");
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(package);
        var old = new string('o', 100);
        foreach (var (name, content) in new[] { ("same.txt", "same"), ("small.bin", old), ("big.bin", old), ("edited.bin", old + "!"), ("other-base.bin", old) })
            File.WriteAllText(Path.Combine(app, name), content);
        File.WriteAllText(Path.Combine(package, "packaged.txt"), "packaged");

        FileEntry Patched(string path, long patchSize)
        {
            var entry = Entry(path, new string('n', 100));
            (entry.PatchFrom, entry.PatchUrl, entry.PatchSha256, entry.PatchSize) = ("1.0", "p/" + path, new string('A', 64), patchSize);
            return entry;
        }
        // Each patched entry targets 100 bytes of new content. small.bin's 60-byte patch is
        // planned as a patch, while big.bin's 61-byte patch becomes a full download, so the cutoff
        // falls between 60 and 61 bytes for a 100-byte file.
        var remote = new Manifest { Version = "2.0", Files = { Entry("same.txt", "same"), Entry("missing.txt", "new"), Entry("packaged.txt", "packaged"),
            Patched("small.bin", 60), Patched("big.bin", 61), Patched("edited.bin", 10), Patched("other-base.bin", 10) } };
        remote.Files[^1].PatchFrom = "0.9";
        // edited.bin on disk no longer matches its recorded hash, and other-base.bin's patch
        // starts from 0.9 rather than local 1.0, so both are downloaded whole. packaged.txt,
        // present in the 1.0 package, appears in neither list. dropped.txt exists only locally and
        // must be deleted.
        var local = State("1.0", Entry("small.bin", old), Entry("big.bin", old), Entry("edited.bin", old), Entry("other-base.bin", old), Entry("dropped.txt", "x"));

        var plan = TestServices.Build().GetRequiredService<IUpdatePlanner>().BuildPlan(local, remote, new LauncherConfig(), "/staging");
        Assert.Equal(new[] { "missing.txt", "big.bin", "edited.bin", "other-base.bin" }, plan.FilesToDownload.Select(i => i.File.Path));
        Assert.All(plan.FilesToDownload, i => Assert.False(i.IsPatch));
        Assert.Equal(("small.bin", 60L), (plan.PatchesToApply.Single().File.Path, plan.PatchesToApply.Single().ExpectedSize));
        Assert.Equal(new[] { "dropped.txt" }, plan.FilesToDelete);
    }
}
