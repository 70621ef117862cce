/*
 * Gives each test its own copy of the built game folder, with both plug-ins, in a new temporary
 * directory. BepInEx/config is skipped, so every run starts without saved settings. WithAudioPack
 * can add audio files and a map to the copy. Start launches the game with dotnet, writes every
 * command to its standard input and closes it. Finish then collects all output and waits for the
 * process to end. The copies are deleted only when the test process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Tests;

/// <summary>A copy of the stand-in game with both plug-ins, run as its own process with commands on standard input.</summary>
sealed class GameRun
{
    /// <summary>
    /// The source folder comes from the assembly's "GameFolder" metadata; if that entry is absent,
    /// First throws and the type cannot be used.
    /// </summary>
    static readonly string Built = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value!;
    /// <summary>
    /// A folder per instance keeps runs that execute in parallel from sharing config or audio
    /// files.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("dice-kingdoms-").FullName;

    /// <summary>
    /// A concurrent bag is used because tests create instances in parallel; deleting only at exit
    /// keeps each folder, and its config file, readable after Run returns.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentBag<string> made = new();
    static GameRun() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { foreach (var f in made) Directory.Delete(f, true); };

    public GameRun()
    {
        made.Add(Folder);
        // Any file whose path contains BepInEx/config is left out.
        foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.Combine("BepInEx", "config"))))
        {
            var target = Path.Combine(Folder, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public string DisasterConfig => Config("io.github.garbetix.dicekingdoms.disastercontrol");
    public string Config(string id) => Path.Combine(Folder, "BepInEx", "config", id + ".cfg");
    public string AudioFolder => Path.Combine(Folder, "BepInEx", "plugins", "DiceKingdomsVillageAudioOverhaul");

    /// <summary>An audio pack that uses every section of the map: WAV, OGG and MP3 files and one broken file.</summary>
    public GameRun WithAudioPack()
    {
        var audio = Path.Combine(AudioFolder, "Audio");
        foreach (var (name, seconds) in new[] { ("menu/m3", 1.0), ("lobby", 3), ("start", .6), ("harvest/h2", 3), ("building", 3), ("planning", 3), ("combat", 3),
            ("victory", .6), ("defeat", .6), ("ui_click", .5), ("ui_hover", .5), ("building_place", .5), ("wood_collect", .5), ("farm_place", .5),
            ("unit_die", .5), ("unit_die_archer", .5), ("unit_die_wizard", .5), ("building_destroyed", .5) })
            Wav(Path.Combine(audio, name + ".wav"), seconds);
        // The OGG and MP3 tones are copied from the data folder beside the test binaries; the WAV
        // files are generated.
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (var name in new[] { "menu/m1.ogg", "harvest/h1.ogg", "coins_collect_01.ogg", "elixir_collect_02.ogg" }) File.Copy(Path.Combine(data, "tone.ogg"), Path.Combine(audio, name));
        File.Copy(Path.Combine(data, "tone.mp3"), Path.Combine(audio, "menu/m2.mp3"));
        // broken.ogg is not valid audio, and AudioPackDecodedAndBadFileKeepsStockAudio expects the
        // game to reject it.
        File.WriteAllBytes(Path.Combine(audio, "broken.ogg"), new byte[3000]);
        // The map contains a line comment, so the plug-in's reader must accept comments in JSON.
        File.WriteAllText(Path.Combine(AudioFolder, "audio-map.json"), """
            {
              // every section of the map
              "Music": { "harvest": ["harvest/h1.ogg", "harvest/h2.wav"] },
              "Sfx": { "coins_collect": ["coins_collect_01.ogg"], "elixir_collect": ["elixir_collect_02.ogg"], "wood_collect": ["wood_collect.wav"],
                       "farm_place": ["farm_place.wav"], "unit_die_archer": ["unit_die_archer.wav"], "unit_die_wizard": ["unit_die_wizard.wav"],
                       "building_destroyed": ["building_destroyed.wav"], "broken": ["broken.ogg"] },
              "ClipEvents": { "unit_death": "unit_die" },
              "ResourceEvents": { "Gold": "coins_collect", "Elixir": "elixir_collect", "Wood": "wood_collect" },
              "BuildingEvents": { "Farm": "farm_place" }
            }
            """);
        return this;
    }

    /// <summary>A silent 8 kHz, 16-bit mono WAV file.</summary>
    static void Wav(string path, double seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Two bytes per sample: 0.5 s gives 4000 samples and 8000 data bytes.
        int bytes = (int)(8000 * seconds) * 2;
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size is the 36 header bytes after it plus the data; format 1 is PCM, with one
        // channel.
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate 16000 = 8000 samples × 2 bytes, block align 2, 16 bits per sample.
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(bytes); w.Write(new byte[bytes]);
    }

    /// <summary>Runs the commands, one a line, in frames of a fixed step, and returns what the game printed.</summary>
    public string Run(params string[] commands) => Start(commands).Finish();

    public Process Start(string[] commands, bool realTime = false)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
        info.ArgumentList.Add(Path.Combine(Folder, "Dice-Kingdoms.dll"));
        // Without realTime the game advances a fixed 0.05 s per frame.
        if (!realTime) { info.ArgumentList.Add("--step"); info.ArgumentList.Add("0.05"); }
        var process = Process.Start(info)!;
        // All commands are written at once and standard input is then closed, so the game reads
        // end of input after the last one.
        foreach (var c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Close();
        return process;
    }
}

static class ProcessExtensions
{
    public static string Finish(this Process process)
    {
        // Both streams are read concurrently before waiting, so a full pipe cannot stall the game.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After two minutes the game and its child processes are killed.
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("The game did not quit."); }
        // Error output is appended after standard output, not interleaved with it.
        return output.Result + error.Result;
    }
}
