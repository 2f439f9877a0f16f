using System.Reflection;

namespace DubbingStudio.Tests;

/// <summary>
/// The services as the program builds them (Program.SetupServices), over the data folder beside
/// the test assembly.
/// </summary>
public static class TestServices
{
    public static string DataRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Dubbing Studio Files");

    private static readonly List<IDisposable> Built = new();

    public static IServiceProvider Build()
    {
        var services = (IServiceProvider)CallProgram("SetupServices")!;
        Built.Add((IDisposable)services);
        return services;
    }

    public static object? CallProgram(string method, params object[] args) =>
        typeof(Dubbing_Studio.Services.Downloader).Assembly.GetType("Dubbing_Studio.Program")!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// A fresh data folder whose config keeps retries short, so failing paths stay quick.
    /// </summary>
    public static void Reset()
    {
        // Earlier tests' loggers flush and stop their timers, so none writes into the folder
        // while it is deleted.
        Built.ForEach(services => services.Dispose());
        Built.Clear();
        if (Directory.Exists(DataRoot))
            Directory.Delete(DataRoot, true);
        Directory.CreateDirectory(Path.Combine(DataRoot, "state"));
        File.WriteAllText(Path.Combine(DataRoot, "state", "config.json"),
            """{"connectionTimeoutSec":5,"readWriteTimeoutSec":5,"retry":{"maxRetries":2,"baseDelayMs":10,"maxDelayMs":40}}""");
    }
}
