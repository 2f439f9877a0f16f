/*
 * Checks the junction manager end to end in a throwaway temp folder: a link is made over one
 * directory and then over another, and it must resolve to the second and read its file through the
 * link. Once the link is deleted, the target and its contents must remain.
 */
namespace DubbingStudio.Tests;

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

        // The second call replaces the link made by the first, so the assertions below expect the
        // newer target.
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
