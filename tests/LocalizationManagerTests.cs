/*
 * Tests the static LocalizationManager, whose loaded language and cached link table persist
 * between tests. It covers the lookup order for a language code (stub server, then the Languages
 * folder beside the test binary, then embedded en-US), XML flattening into dotted keys, and the
 * fallback chain of user agreement links. Files written into Languages are deleted in finally
 * blocks.
 */
using System.Reflection;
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
        // The online file sits in the stub's locale folder, reached through the
        // DS_LAUNCHER_BASE_URL the stub sets.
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
            // Loading the XML language replaces the earlier strings, so Greeting is no longer
            // found and T returns the key itself.
            Assert.Equal(("xml", "Greeting"), (LocalizationManager.T("Other"), LocalizationManager.T("Greeting")));
            // After a failed load, lookups fall back to embedded en-US, where UI.RetryButton is
            // Retry. A key missing everywhere yields the given fallback, or else the key.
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
        // Links are cached in a private static field, which is cleared by reflection before each
        // phase so the file written here, and later its absence, are actually read.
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
        // With the file deleted and the cache cleared, no code finds a link and the result is "#".
        Assert.Equal("#", LocalizationManager.GetUserAgreementLink("fr-FR"));
    }
}
