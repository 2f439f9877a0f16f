using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dubbing_Studio.Localization;

namespace DubbingStudio.Tests;

public class LocalizationManagerTests
{
    private static readonly string Languages = Path.Combine(AppContext.BaseDirectory, "Languages");

    [Fact]
    public void LoadUniversal_takes_the_online_JSON_then_the_local_file_then_the_embedded_en_US()
    {
        using var stub = new StubServer();
        Directory.CreateDirectory(Path.Combine(stub.DataDir, "locale"));
        File.WriteAllText(Path.Combine(stub.DataDir, "locale", "xx-ON.json"), """{"Greeting":"online"}""");
        Directory.CreateDirectory(Languages);
        File.WriteAllText(Path.Combine(Languages, "xx-LO.json"), """{"Greeting":"local"}""");
        File.WriteAllText(Path.Combine(Languages, "xx-XM.xml"), "<Language><Other>xml</Other></Language>");
        try
        {
            Assert.True(LocalizationManager.LoadUniversal("xx-ON"));
            Assert.Equal("online", LocalizationManager.T("Greeting"));
            Assert.True(LocalizationManager.LoadUniversal("xx-LO"));
            Assert.Equal("local", LocalizationManager.T("Greeting"));
            Assert.True(LocalizationManager.LoadUniversal("xx-XM"));
            Assert.Equal(("xml", "Greeting"), (LocalizationManager.T("Other"), LocalizationManager.T("Greeting")));
            Assert.False(LocalizationManager.LoadUniversal("xx-NO"));
            Assert.Equal("Retry", LocalizationManager.T("UI.RetryButton"));
            Assert.Equal(("fb", "No.Such"), (LocalizationManager.T("No.Such", "fb"), LocalizationManager.T("No.Such")));
        }
        finally
        {
            File.Delete(Path.Combine(Languages, "xx-LO.json"));
            File.Delete(Path.Combine(Languages, "xx-XM.xml"));
        }
    }

    [Fact]
    public void LoadFromFile_flattens_XML_into_dotted_keys_that_GetTranslationsForForm_strips()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "de-DE.xml");
        File.WriteAllText(file, "<Language Name=\"de-DE\"><Main><Title>Titel</Title><Menu><Exit>Ende</Exit></Menu></Main></Language>");
        LocalizationManager.LoadFromFile(file);
        Assert.Equal("Ende", LocalizationManager.T("Main.Menu.Exit"));
        var form = LocalizationManager.GetTranslationsForForm("Main.");
        Assert.Equal(("Titel", "Ende"), (form["Title"], form["Menu.Exit"]));
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    [Fact]
    public void GetUserAgreementLink_tries_the_exact_code_the_normalised_one_a_prefix_en_US_then_hash()
    {
        var cache = typeof(LocalizationManager).GetField("_userAgreementLinks", BindingFlags.NonPublic | BindingFlags.Static)!;
        var file = Path.Combine(Languages, "user_agreement_links.json");
        Directory.CreateDirectory(Languages);
        File.WriteAllText(file, """{"ru-BY":"by","ru-RU":"ru","de-DE":"de","en-US":"en"}""");
        try
        {
            cache.SetValue(null, null);
            var links = new[] { "ru-BY", "ru", "de", "fr-FR" }.Select(LocalizationManager.GetUserAgreementLink);
            Assert.Equal(new[] { "by", "ru", "de", "en" }, links.ToArray());
        }
        finally
        {
            File.Delete(file);
        }
        cache.SetValue(null, null);
        Assert.Equal("#", LocalizationManager.GetUserAgreementLink("fr-FR"));
    }
}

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
        var remote = new Manifest { Version = "2.0", Files = { Entry("same.txt", "same"), Entry("missing.txt", "new"), Entry("packaged.txt", "packaged"),
            Patched("small.bin", 60), Patched("big.bin", 61), Patched("edited.bin", 10), Patched("other-base.bin", 10) } };
        remote.Files[^1].PatchFrom = "0.9";
        var local = State("1.0", Entry("small.bin", old), Entry("big.bin", old), Entry("edited.bin", old), Entry("other-base.bin", old), Entry("dropped.txt", "x"));

        var plan = TestServices.Build().GetRequiredService<IUpdatePlanner>().BuildPlan(local, remote, new LauncherConfig(), "/staging");
        Assert.Equal(new[] { "missing.txt", "big.bin", "edited.bin", "other-base.bin" }, plan.FilesToDownload.Select(i => i.File.Path));
        Assert.All(plan.FilesToDownload, i => Assert.False(i.IsPatch));
        Assert.Equal(("small.bin", 60L), (plan.PatchesToApply.Single().File.Path, plan.PatchesToApply.Single().ExpectedSize));
        Assert.Equal(new[] { "dropped.txt" }, plan.FilesToDelete);
    }
}

public class JunctionManagerTests
{
    [Fact]
    public async Task Links_are_created_over_an_old_link_resolved_and_deleted_leaving_the_target()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var (link, oldTarget, target) = (Path.Combine(root, "app"), Path.Combine(root, "old"), Path.Combine(root, "new"));
        Directory.CreateDirectory(oldTarget);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "a.txt"), "a");
        var junctions = TestServices.Build().GetRequiredService<IJunctionManager>();

        await junctions.CreateJunctionAsync(link, oldTarget);
        await junctions.CreateJunctionAsync(link, target);
        Assert.True(junctions.IsJunction(link));
        Assert.False(junctions.IsJunction(target));
        Assert.Equal(target, junctions.GetJunctionTarget(link));
        Assert.Equal("a", File.ReadAllText(Path.Combine(link, "a.txt")));

        await junctions.DeleteJunctionAsync(link);
        Assert.False(Directory.Exists(link));
        Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        Directory.Delete(root, true);
    }
}
