/*
 * Start the game through GameRun with scripted console commands and check its captured output for
 * each mod's load messages. For Disaster Control the tests also check the config file it writes,
 * and how its settings tab behaves when the game binary can't be read.
 */
using System.IO;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void DisasterControlLoadsHealthyAndKeepsConfig()
    {
        var game = new GameRun();
        // The Preset value set here is read back from the mod's config file once the run ends, so
        // the setting has to be saved, not only held in memory.
        var output = game.Run("set Rules.Preset Chaos", "quit");
        Assert.Contains("Disaster Control 0.9.1; default Vanilla; native seeded disaster execution retained.", output);
        Assert.DoesNotContain("Required hooks unavailable", output);
        Assert.Contains("Preset = Chaos", File.ReadAllText(game.Config("io.github.garbetix.dicekingdoms.disastercontrol")));
    }

    [Fact]
    public void DisasterControlWithoutFingerprintBlocksRules()
    {
        var game = new GameRun();
        string output;
        // Held without sharing, the fingerprint file can't be read.
        using (File.Open(Path.Combine(game.Folder, "GameAssembly.dll"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            output = game.Run("lobby solo", "settings", "tab Disaster Control", "click Preset", "show", "quit");
        Assert.Contains("Required hooks unavailable. Modified rules are blocked.", output);
        // With hooks unavailable, clicking Preset is expected to offer only Vanilla, and no
        // modified preset such as Balanced may appear.
        Assert.Contains("Click [Vanilla]", output);
        Assert.DoesNotContain("[Balanced]", output);
    }

    [Fact]
    public void VillageAudioHooksEveryMethod()
    {
        var output = new GameRun().Run("quit");
        foreach (var hook in new[] { "Music.get_Track", "Music.Transition", "Music.OnEnable", "Music.OnDisable", "MainMenu.Awake", "MainMenu.OnEnable", "MainMenu.OnDisable",
            "AudioSources.Play", "ResourceStorageInterface.Increment", "ResourceParticle.OnEnd", "BuildingPlacer.Place", "BuildingBulkPlacer.Place",
            "UnitVisual.OnDie", "BuildingVisual.SetHealth", "BuildingVisual.OnDisable", "AllocatedSource.set_Pitch" })
            Assert.Contains("Hooked " + hook, output);
        Assert.Contains("Village Audio Overhaul 1.1.0: resource/type-specific native SFX routing; disasters preserve calm music.", output);
    }
}
