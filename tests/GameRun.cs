using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Tests;

/// <summary>A copy of the stand-in game with both plug-ins, run as its own process with commands on standard input.</summary>
sealed class GameRun
{
    static readonly string Built = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value!;
    public readonly string Folder = Directory.CreateTempSubdirectory("dice-kingdoms-").FullName;

    public GameRun()
    {
        foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.Combine("BepInEx", "config"))))
        {
            var target = Path.Combine(Folder, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public string Config(string id) => Path.Combine(Folder, "BepInEx", "config", id + ".cfg");
    public string AudioFolder => Path.Combine(Folder, "BepInEx", "plugins", "DiceKingdomsVillageAudioOverhaul");

    /// <summary>Runs the commands, one a line, in frames of a fixed step, and returns what the game printed.</summary>
    public string Run(params string[] commands) => Start(commands).Finish();

    public Process Start(string[] commands, bool realTime = false)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
        info.ArgumentList.Add(Path.Combine(Folder, "Dice-Kingdoms.dll"));
        if (!realTime) { info.ArgumentList.Add("--step"); info.ArgumentList.Add("0.05"); }
        var process = Process.Start(info)!;
        foreach (var c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Close();
        return process;
    }
}

static class ProcessExtensions
{
    public static string Finish(this Process process)
    {
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("The game did not quit."); }
        return output.Result + error.Result;
    }
}
