namespace ForgeReplay.Tests;

// Starts the host example once per test run (the loader's path into Plugin.Load) and runs its script commands,
// so the job tests drive the plug-in as the README's start command does.
internal static class HostRun
{
    static bool _started;

    internal static string Folder { get; } = Path.Combine(Path.GetTempPath(), "forge-replay-tests-" + Environment.ProcessId);

    internal static string ReplayFolder => Path.Combine(Folder, "replay");

    internal static string[] Recordings() =>
        Directory.Exists(ReplayFolder) ? Directory.GetFiles(ReplayFolder, "*.frpl") : [];

    // The newest recording of a level, by the start time its name begins with.
    internal static string Newest(string level) =>
        Directory.GetFiles(ReplayFolder, "*_" + level + ".frpl").Max(StringComparer.Ordinal)!;

    // Runs the lines and returns what the host printed; a failing command fails the test.
    internal static string Script(params string[] lines)
    {
        var printed = new StringWriter();
        var console = Console.Out;
        Console.SetOut(printed);
        try
        {
            if (!_started) { _started = true; Host.Program.Start(Folder); }
            foreach (var line in lines) { printed.WriteLine("> " + line); Host.Program.Run(line); }
        }
        finally { Console.SetOut(console); }
        return printed.ToString();
    }
}
