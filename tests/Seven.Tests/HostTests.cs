/*
 * Runs the built example host as its own dotnet process in a throwaway folder and feeds it console
 * commands on standard input. It then checks both the log it printed and the config file it left
 * behind. Run is also called from the HUD tests, which drive the same host the same way.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Seven.Tests;

/// <summary>The start, run as a player runs it: its own process, commands on standard input.</summary>
public class HostTests
{
    /// <summary>Runs the start in a fresh folder, optionally with a config file already there, and returns what it printed.</summary>
    internal static string Run(string folder, string input)
    {
        // The test binaries sit in a folder such as bin/Debug/net10.0, so the parent folder's name
        // is the build configuration, which is used again to find the host built the same way.
        var config = new DirectoryInfo(System.AppContext.BaseDirectory).Parent.Name;
        var host = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../../example/bin", config, "net10.0/SevenHost.dll"));
        var start = new ProcessStartInfo("dotnet", "\"" + host + "\"") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing standard input ends the stream after the last command.
        process.StandardInput.Close();
        // Both streams are read asynchronously before the wait, so a full output pipe cannot stall
        // the child while the test waits for it. The two logs come back one after the other, not
        // interleaved.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // The host gets at most two minutes; one that never exits fails here.
        Assert.True(process.WaitForExit(120000));
        return output.Result + errors.Result;
    }

    [Fact]
    public void LoadWritesTheConfigAndMigratesTheOldVoiceLineChance()
    {
        var folder = Directory.CreateTempSubdirectory("seven-host-").FullName;
        var cfg = Path.Combine(folder, "BepInEx", "config", "com.brilavik.seven.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // The old value of 0.1 must come back as 0.2, and the keys the file lacks must be written
        // with their defaults.
        File.WriteAllText(cfg, "[Presentation]\nVoiceLineChance = 0.1\n");
        var log = Run(folder, "show\nquit\n");
        Assert.Contains("Seven prototype registered. Version 1.0.55.", log);
        Assert.DoesNotContain("[Error", log);
        Assert.Contains("[DeadlockConnectionMenu/ConnectDeadlock/Text] Connect Deadlock", log);
        var written = File.ReadAllText(cfg);
        Assert.Contains("VoiceLineChance = 0.2", written);
        Assert.Contains("SoundVolume = 0.35", written);
        Assert.Contains("EnabledSurvivors = BrilavikSevenBody", written);
        Directory.Delete(folder, true);
    }
}
